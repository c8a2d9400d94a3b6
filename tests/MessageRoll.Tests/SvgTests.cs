/*
 * Checks ImageSvg.Encode's size rules, SvgColorNormalizer's colour rewrites and the header
 * SaveAsIco writes, using a 100x50 half-transparent red SVG.
 */
using SkiaSharp;
using SvgConvert;

namespace MessageRoll.Tests;

public class SvgTests
{
    private const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"50\" viewBox=\"0 0 100 50\"><rect width=\"100\" height=\"50\" fill=\"#FF000080\"/></svg>";

    /// <summary>
    /// Returns the size written back into param together with the decoded bitmap's real size.
    /// </summary>
    private static (int, int, int, int) Encode(int width, int height, bool aspect)
    {
        var param = new ImageSvg.ConvParam { width = width, height = height, aspect = aspect };
        using var data = ImageSvg.Encode(Svg, param);
        using var bitmap = SKBitmap.Decode(data);
        return (param.width, param.height, bitmap.Width, bitmap.Height);
    }

    [Fact]
    public void Encode_SizeRules()
    {
        // -1 keeps the SVG's size; with aspect, a 300x300 box holds 300x150, and without it the
        // image is stretched.
        Assert.Equal((100, 50, 100, 50), Encode(-1, -1, true));
        Assert.Equal((300, 150, 300, 150), Encode(300, 300, true));
        Assert.Equal((300, 300, 300, 300), Encode(300, 300, false));
    }

    [Fact]
    public void NormalizeColors_OpaqueBecomesHex_OtherwiseRgba()
    {
        Assert.Equal("fill=\"#00FF00\"", SvgColorNormalizer.NormalizeColors("fill=\"#00ff00ff\""));
        // Eight-digit colours with alpha 00 become rgba; three-digit colours stay as they are.
        Assert.Equal("fill=\"rgba(255,0,0,0)\"", SvgColorNormalizer.NormalizeColors("fill=\"#FF000000\""));
        Assert.Equal("fill=\"#123\"", SvgColorNormalizer.NormalizeColors("fill=\"#123\""));
    }

    [Fact]
    public void SaveAsIco_WritesOneEntryHeaderBeforeThePng()
    {
        string file = Path.GetTempFileName();
        using (var bitmap = new SKBitmap(300, 16))
        { ImageSvg.SaveAsIco(bitmap, file); }
        byte[] ico = File.ReadAllBytes(file);
        File.Delete(file);
        // ICO header: reserved 0, type 1, one image, width byte 0 because 300 is over 255, height
        // 16.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 0, 16 }, ico[..8]);
        // Bytes 14 and 18 hold the image size and its offset, 22 = 6-byte header plus one 16-byte
        // entry.
        Assert.Equal(ico.Length - 22, BitConverter.ToInt32(ico, 14));
        Assert.Equal(22, BitConverter.ToInt32(ico, 18));
        // The image data is a PNG, starting with its signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, ico[22..26]);
    }
}
