using System.Drawing.Drawing2D;

namespace DropToPhone;

/// <summary>Draws the tray icon in code: a disc in the brand's teal.</summary>
internal static class TrayIconFactory
{
    public static Icon Create()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(Color.FromArgb(0x0f, 0x76, 0x6e)))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.FillEllipse(brush, 1, 1, 30, 30);
        }
        // The handle lives as long as the program, which makes the one tray icon once.
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
