/*
 * Fixed RGB colours and a font factory shared by the window's controls. The backgrounds Bg, Bg2,
 * Panel and Panel2 grow lighter in that order, for example from (10, 16, 26) to (27, 41, 62).
 */
using System.Drawing;

internal static class Theme
{
    public static readonly Color Bg = Color.FromArgb(10, 16, 26);
    public static readonly Color Bg2 = Color.FromArgb(14, 22, 35);
    public static readonly Color Panel = Color.FromArgb(20, 31, 48);
    public static readonly Color Panel2 = Color.FromArgb(27, 41, 62);
    public static readonly Color Text = Color.FromArgb(230, 238, 248);
    public static readonly Color Muted = Color.FromArgb(132, 149, 172);
    public static readonly Color Head = Color.FromArgb(176, 192, 214);
    public static readonly Color Blue = Color.FromArgb(92, 167, 255);
    public static readonly Color Green = Color.FromArgb(72, 212, 140);
    public static readonly Color Orange = Color.FromArgb(255, 178, 84);
    public static readonly Color Red = Color.FromArgb(255, 101, 125);
    public static readonly Color Dark = Color.FromArgb(18, 28, 44);
    public static readonly Color DarkLine = Color.FromArgb(36, 52, 76);
    public static readonly Color Line = Color.FromArgb(44, 62, 90);

    /// <summary>
    /// Each call creates a new Font object, so controls never share a single instance through this
    /// method.
    /// </summary>
    public static Font Ui(float size, FontStyle style)
    {
        return new Font("Segoe UI", size, style);
    }
}
