using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Belvevik.UI;

/// <summary>Colours, art and drawing shared by the controls and the installer.</summary>
public static class Brand
{
    public static readonly Color Background = Color.FromArgb(11, 10, 8);
    public static readonly Color Surface = Color.FromArgb(30, 26, 20);
    public static readonly Color Text = Color.FromArgb(244, 236, 220);
    public static readonly Color Muted = Color.FromArgb(158, 146, 126);
    public static readonly Color Gold = Color.FromArgb(222, 174, 80);
    public static readonly Color Line = Color.FromArgb(74, 63, 47);

    public static GraphicsPath Round(RectangleF bounds, float radius)
    {
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    // No art ships with the code: both are blank placeholders embedded from art/.
    public static Image Artwork()
    {
        using var stream = typeof(Brand).Assembly.GetManifestResourceStream("Artwork.png")!;
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    public static Icon AppIcon()
    {
        using var stream = typeof(Brand).Assembly.GetManifestResourceStream("AppIcon.ico")!;
        return new Icon(stream);
    }

    /// <summary>Fills bounds with the image at its own aspect, cropping what overflows evenly on both sides.</summary>
    public static void Cover(Graphics graphics, Image image, RectangleF bounds)
    {
        var scale = Math.Max(bounds.Width / image.Width, bounds.Height / image.Height);
        var width = bounds.Width / scale;
        var height = bounds.Height / scale;
        graphics.DrawImage(image, bounds, new RectangleF((image.Width - width) / 2, (image.Height - height) / 2, width, height), GraphicsUnit.Pixel);
    }

    /// <summary>The brand mark: a gold diamond outline around a filled one.</summary>
    public static void Mark(Graphics graphics, RectangleF bounds)
    {
        var center = new PointF(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        PointF[] Diamond(float inset) => [new(center.X, bounds.Top + inset), new(bounds.Right - inset, center.Y), new(center.X, bounds.Bottom - inset), new(bounds.Left + inset, center.Y)];
        using var pen = new Pen(Gold, 2f);
        graphics.DrawPolygon(pen, Diamond(1f));
        using var fill = new SolidBrush(Gold);
        graphics.FillPolygon(fill, Diamond(bounds.Width / 3));
    }

    /// <summary>Sizes are pixels of the 96-DPI drawing space; "\n" breaks lines.</summary>
    public static void Title(Graphics graphics, string text, float size, Color color, RectangleF bounds) =>
        Draw(graphics, text, new Font(FontFamily.GenericSerif, size, FontStyle.Bold, GraphicsUnit.Pixel), color, bounds);

    public static void Body(Graphics graphics, string text, float size, Color color, RectangleF bounds) =>
        Draw(graphics, text, new Font("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel), color, bounds);

    private static void Draw(Graphics graphics, string text, Font font, Color color, RectangleF bounds)
    {
        using (font)
        using (var brush = new SolidBrush(color))
            graphics.DrawString(text, font, brush, bounds);
    }

    /// <summary>The control's DeviceDpi; Mono's Windows Forms has none and draws at the screen's DPI.</summary>
    public static int Dpi(Control control)
    {
        if (Type.GetType("Mono.Runtime") is null) return DeviceDpi(control);
        using var graphics = control.CreateGraphics();
        return (int)graphics.DpiX;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DeviceDpi(Control control) => control.DeviceDpi;

    /// <summary>Asks DWM for a dark title bar; without DWM, as under Mono, the title bar stays as it is.</summary>
    public static void DarkTitleBar(Form form)
    {
        var dark = 1;
        try { DwmSetWindowAttribute(form.Handle, DarkModeAttribute, ref dark, sizeof(int)); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    private const int DarkModeAttribute = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>Draws the form at its client size into a PNG without starting a message loop.</summary>
    public static void RenderPreview(Form form, string path)
    {
        // Showing creates the child handles; the form's ShowWithoutActivation keeps the focus where it is.
        form.Show();
        using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        // Mono draws the form without its controls, so each is drawn over it, the front one last.
        foreach (var control in form.Controls.Cast<Control>().Reverse().Where(c => c.Visible)) control.DrawToBitmap(bitmap, control.Bounds);
        bitmap.Save(path, ImageFormat.Png);
    }
}
