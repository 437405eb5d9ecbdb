// Example of the Belvevik.UI controls, drawn into a PNG: Controls.exe PROGRESS_VALUE FILE
using Belvevik.UI;

internal static class Program
{
    static void Main(string[] args)
    {
        // RenderPreview sizes its bitmap from the client size, so the PNG is 440 by 190 pixels.
        using var form = new Form { Text = "Belvevik.UI", ClientSize = new Size(440, 190), BackColor = Brand.Background };
        // Shows a primary, a plain and a disabled button, and a progress bar whose Value comes
        // from the first argument.
        form.Controls.AddRange([
            new BrandButton { Text = "Jugar", Primary = true, Bounds = new Rectangle(20, 20, 190, 44) },
            new BrandButton { Text = "Reparar", Bounds = new Rectangle(230, 20, 190, 44) },
            new BrandButton { Text = "Actualizando…", Enabled = false, Bounds = new Rectangle(20, 84, 190, 44) },
            new BrandProgress { Value = int.Parse(args[0]), Bounds = new Rectangle(20, 150, 400, 12) }]);
        // Writes the PNG to the second argument's path and returns without a message loop.
        Brand.RenderPreview(form, args[1]);
    }
}
