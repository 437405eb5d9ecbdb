/*
 * Draws a fully owner-painted flat button: a rounded, vertically graded fill, a one-pixel border
 * and centred text. Mouse enter and leave flip the hover flag and invalidate, so OnPaint redraws
 * with hover colours. Primary swaps to the gold palette, and a disabled button overrides both with
 * dark fills.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace Belvevik.UI;

public sealed class BrandButton : Button
{
    private bool hovered;

    [DefaultValue(false)]
    public bool Primary { get; set; }

    public BrandButton()
    {
        // UserPaint hands all drawing to OnPaint, and the two buffering flags keep the repaint
        // from flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        BackColor = Brand.Surface;
        ForeColor = Brand.Text;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        // The corner radius follows display scaling: if Brand.Dpi gives 144, the scale is 1.5 and
        // the radius is 12.
        var scale = Brand.Dpi(this) / 96f;
        // The 1-pixel inset and the 3-pixel shrink keep the stroked border inside the client area.
        using var path = Brand.Round(new RectangleF(1f, 1f, Width - 3, Height - 3), 8 * scale);
        var top = Primary ? Brand.Gold : hovered ? Color.FromArgb(45, 37, 26) : Brand.Surface;
        var bottom = Primary ? Color.FromArgb(198, 151, 64) : Color.FromArgb(23, 20, 15);
        // The disabled colours replace both the Primary and the hover choice.
        if (!Enabled)
        {
            top = Color.FromArgb(38, 33, 26);
            bottom = Color.FromArgb(30, 26, 21);
        }

        using var fill = new LinearGradientBrush(ClientRectangle, top, bottom, 90f);
        graphics.FillPath(fill, path);
        using var border = new Pen(Focused ? Brand.Gold : Primary ? Color.FromArgb(233, 190, 96) : Brand.Line);
        graphics.DrawPath(border, path);
        var color = Enabled ? Primary ? Color.FromArgb(35, 25, 9) : Brand.Text : Brand.Muted;
        // NoPrefix shows an ampersand in Text literally instead of underlining the next letter.
        TextRenderer.DrawText(graphics, Text, Font, ClientRectangle, color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
