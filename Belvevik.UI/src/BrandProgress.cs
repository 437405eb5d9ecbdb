/*
 * Shows a 0–100 value as a horizontal bar, with gold filling a proportional share of the width.
 */
using System.ComponentModel;

namespace Belvevik.UI;

public sealed class BrandProgress : Control
{
    private int progress;

    [DefaultValue(0)]
    public int Value
    {
        get => progress;
        set
        {
            // Out-of-range input is clamped, so 150 becomes 100 and -5 becomes 0.
            progress = Math.Clamp(value, 0, 100);
            AccessibleDescription = $"{progress}%";
            Invalidate();
        }
    }

    public BrandProgress()
    {
        DoubleBuffered = true;
        AccessibleRole = AccessibleRole.ProgressBar;
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var background = new SolidBrush(Color.FromArgb(53, 45, 33));
        e.Graphics.FillRectangle(background, ClientRectangle);
        using var fill = new SolidBrush(Brand.Gold);
        // For a width of 200 and a value of 37, the fill is 200 * 37 / 100f = 74 pixels.
        e.Graphics.FillRectangle(fill, 0, 0, Width * progress / 100f, Height);
    }
}
