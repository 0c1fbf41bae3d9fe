/*
 * Icon is a TextBlock that draws glyphs from the Segoe MDL2 Assets font; Glyph, Size and Brush
 * only forward to Text, FontSize and Foreground.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanCollab.Desktop.Controls;

/// <summary>
/// 图标字形（Segoe MDL2 Assets）。Glyph 可以是字形字符本身，也可以是十六进制码位（如 "F02F"）。
/// </summary>
public class Icon : TextBlock
{
    public Icon()
    {
        FontFamily = new FontFamily("Segoe MDL2 Assets");
    }

    public string Glyph
    {
        get => Text;
        // A 4–5 character string that parses as hex becomes that code point, so a word like "Face"
        // also converts. Anything else is kept as given, and null becomes "". The getter returns
        // the converted character, not the hex.
        set => Text = value != null && value.Length is >= 4 and <= 5
                      && int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var cp)
            ? char.ConvertFromUtf32(cp)
            : value ?? "";
    }

    public double Size
    {
        get => FontSize;
        set => FontSize = value;
    }

    public Brush Brush
    {
        get => Foreground;
        set => Foreground = value;
    }
}
