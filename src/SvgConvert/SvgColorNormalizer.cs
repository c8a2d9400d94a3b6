/*
 * Rewrites #RRGGBBAA hex colours in SVG text into forms without the alpha digits.
 */
using System;
using System.Text.RegularExpressions;

namespace SvgConvert;

public static class SvgColorNormalizer
{
    public static string NormalizeColors(string svg)
        => ColorRegex.Replace(svg, match =>
        {
	        var hex = match.Groups[1].Value;
            var red = Convert.ToByte(hex.Substring(0, 2), 16);
            var green = Convert.ToByte(hex.Substring(2, 2), 16);
            var blue = Convert.ToByte(hex.Substring(4, 2), 16);
            var opacity = Convert.ToByte(hex.Substring(6, 2), 16);
            if (opacity == 255)
               return $"#{red:X2}{green:X2}{blue:X2}";
            // An opacity of FF keeps a six-digit hex. Otherwise alpha becomes a fraction: 80 gives
            // 128/255 and rgba(...,0.502).
            var alpha = opacity / 255.0;
            return $"rgba({red},{green},{blue},{alpha:0.###})";
        });

    /// <summary>
    /// \b stops a match inside a longer hex run.
    /// </summary>
    static readonly Regex ColorRegex = new(@"#([0-9a-fA-F]{8})" + @"\b", RegexOptions.Compiled);
}
