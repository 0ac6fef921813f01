using System;
using System.Globalization;
using System.Windows.Media;

namespace BelvoFen;

/// <summary>
/// The user's accent colour as "#RRGGBB" and the contrast arithmetic (WCAG relative luminance)
/// that keeps text, borders and selection fills derived from it readable on every theme.
/// </summary>
internal static class AccentColors
{
    /// <summary>Accepts "#" and six hex digits in either case, surrounding spaces ignored.</summary>
    internal static bool TryParse(string value, out Color color)
    {
        color = default;
        string text = (value ?? "").Trim();
        if (text.Length != 7 || text[0] != '#' || !int.TryParse(text.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb)) return false;
        color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }

    internal static Color Parse(string value) => TryParse(value, out var color) ? color : throw new FormatException("强调色需为 #RRGGBB：" + value);

    internal static string Hex(Color color) => "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");

    /// <summary>The stored form of a value, or null when it is missing or not a colour (null means "follow the theme").</summary>
    internal static string Normalize(string value) => TryParse(value, out var color) ? Hex(color) : null;

    static double Luminance(Color color)
    {
        Func<byte, double> channel = value => { double v = value / 255.0; return v <= .04045 ? v / 12.92 : Math.Pow((v + .055) / 1.055, 2.4); };
        return .2126 * channel(color.R) + .7152 * channel(color.G) + .0722 * channel(color.B);
    }

    /// <summary>From 1 for equal colours to 21 for black on white.</summary>
    internal static double Contrast(Color first, Color second)
    {
        double a = Luminance(first), b = Luminance(second);
        return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);
    }

    /// <summary>Black or white, whichever reads better on the colour; one of them always reaches 4.5:1.</summary>
    internal static Color Ink(Color background) => Contrast(Colors.White, background) >= Contrast(Colors.Black, background) ? Colors.White : Colors.Black;

    static Color Mix(Color from, Color to, double amount) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * amount), (byte)Math.Round(from.G + (to.G - from.G) * amount), (byte)Math.Round(from.B + (to.B - from.B) * amount));

    /// <summary>
    /// The accent moved towards black or white (whichever stands out on the background) just far
    /// enough to reach the ratio, so it keeps as much of its hue as the background allows.
    /// </summary>
    internal static Color Outline(Color accent, Color background, double ratio)
    {
        if (Contrast(accent, background) >= ratio) return accent;
        Color target = Ink(background);
        double low = 0, high = 1;
        for (int step = 0; step < 16; step++) { double middle = (low + high) / 2; if (Contrast(Mix(accent, target, middle), background) >= ratio) high = middle; else low = middle; }
        return Mix(accent, target, high);
    }

    /// <summary>
    /// A selection fill: the surface tinted with the accent, stronger on dark surfaces, and
    /// weakened until both text colours still read at 4.5:1 on it.
    /// </summary>
    internal static Color Soft(Color surface, Color accent, Color text, Color secondary, bool dark)
    {
        for (double amount = dark ? .28 : .16; amount > 0; amount -= .02)
        {
            Color tint = Mix(surface, accent, amount);
            if (Contrast(text, tint) >= 4.5 && Contrast(secondary, tint) >= 4.5) return tint;
        }
        return surface;
    }
}
