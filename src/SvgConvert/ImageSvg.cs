/*
 * Renders SVG text to raster images with Svg.Skia and SkiaSharp, writes them to files, and
 * produces WPF BitmapSource objects for display. Encode does the core work: it rewrites
 * eight-digit hex colours, picks the output size from ConvParam and the SVG's bounds, draws onto a
 * transparent bitmap and returns encoded bytes. TextConvert and the SVG overload of ToBitmapSource
 * call Encode. TextConvert then writes the bytes directly, re-decodes them for the ICO writer, or
 * hands the pixels to WPF encoders. Apart from SaveAsIco, the public methods catch exceptions and
 * report failure as false or null.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using SkiaSharp;
using Svg.Skia;

namespace SvgConvert;

public static class ImageSvg
{
    // 出力形式
    public enum Format
    {
        PNG,
        WEBP,
        JPG,
        ICO,
        BMP,
        GIF,
        UNKNOWN
    }

    // 変換パラメータ
    public class ConvParam
    {
        public Format imgType;

        public string Extension => imgType switch
        {
            Format.PNG => ".png",
            Format.WEBP => ".webp",
            Format.JPG => ".jpg",
            Format.ICO => ".ico",
            Format.BMP => ".bmp",
            Format.GIF => ".gif",
            _ => ".xxx"
        };

        /// <summary>
        /// A width or height of zero or less makes Encode use the SVG's own bounds instead. Encode
        /// writes the final pixel size back into these fields.
        /// </summary>
        public int width = -1;
        public int height = -1;
        /// <summary>
        /// When aspect is set and both sizes are given, the box is a maximum and the picture keeps
        /// its proportions inside it. Otherwise the picture is stretched to exactly width by
        /// height.
        /// </summary>
        public bool aspect = true;
        public int quality = 100;
    }

    // サイズ指定の有無
    public static bool SizeValidity(Stream svgStream)
    {
        try
        {
            var root = XDocument.Load(svgStream)?.Root;
            if (root == null)
                return false;

            bool hasWidth = root.Attribute("width") != null;
            bool hasHeight = root.Attribute("height") != null;
            bool hasViewBox = root.Attribute("viewBox") != null;
            // Returns true when the root has width, height or viewBox. Unreadable XML or a missing
            // root gives false. The stream's position is left where XDocument.Load ends.
            return hasWidth || hasHeight || hasViewBox;
        }
        catch
        {
            return false;
        }
    }

    // SVGテキストを画像データに変換
    public static SKData? Encode(string svgText, ConvParam param)
    {
        try
        {
            // Only eight-digit hex colours (#RRGGBBAA) trigger the rewrite into six-digit or
            // rgba() form.
            if (Regex.IsMatch(svgText, @"#[0-9A-Fa-f]{8}\b"))
                svgText = SvgColorNormalizer.NormalizeColors(svgText);

            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(svgText));
            var svg = new SKSvg();
            svg.Load(stream);

            var rect = svg.Model.CullRect;
            // If either size is missing, the picture's cull rectangle gives the size, truncated,
            // so bounds of 120.7 by 80.3 become 120 by 80.
            if (param.width <= 0 || param.height <= 0)
            {
                param.width = (int)rect.Width;
                param.height = (int)rect.Height;
            }
            else if (param.aspect)
            {
                // The smaller ratio fits the whole picture in the box: bounds of 200x100 into a
                // 300x300 box give scale min(1.5, 3) = 1.5 and a 300x150 result.
                float scale = Math.Min(param.width / rect.Width, param.height / rect.Height);
                param.width = (int)(rect.Width * scale);
                param.height = (int)(rect.Height * scale);
            }

            using var bitmap = new SKBitmap(param.width, param.height, false);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(param.width / rect.Width, param.height / rect.Height);
            canvas.DrawPicture(svg.Picture);
            canvas.Flush();

            using var image = SKImage.FromBitmap(bitmap);
            if (image == null)
                return null;

            // Only JPG and WEBP get their own codec. PNG, ICO, BMP, GIF and UNKNOWN all come out
            // as PNG bytes, which TextConvert decodes again for ICO, BMP and GIF.
            var format = param.imgType switch
            {
                Format.JPG => SKEncodedImageFormat.Jpeg,
                Format.WEBP => SKEncodedImageFormat.Webp,
                _ => SKEncodedImageFormat.Png
            };
            return image.Encode(format, param.quality);
        }
        catch
        {
            return null;
        }
    }

    // SVGテキストを画像ファイルに保存
    public static bool TextConvert(string svgText, string imgPath, ConvParam param)
    {
        try
        {
            using var data = Encode(svgText, param);
            if (data == null)
                return false;

            switch (param.imgType)
            {
                case Format.PNG:
                case Format.WEBP:
                case Format.JPG:
                    using (var fs = File.Create(imgPath))
                        data.SaveTo(fs);
                    break;

                case Format.ICO:
                    using (var icon = SKBitmap.Decode(data))
                        SaveAsIco(icon, imgPath);
                    break;

                case Format.BMP:
                case Format.GIF:
                    using (var bitmap = SKBitmap.Decode(data))
                    {
                        // The pixels are copied into an array, so the source stays valid after the
                        // bitmap is disposed. Decode gives premultiplied alpha, hence Pbgra32.
                        var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96,
                            PixelFormats.Pbgra32, null, bitmap.GetPixelSpan().ToArray(), bitmap.RowBytes);
                        if (param.imgType == Format.GIF)
                            SaveEncoded(source, imgPath, new GifBitmapEncoder());
                        if (param.imgType == Format.BMP)
                            SaveEncoded(source, imgPath, new BmpBitmapEncoder());
                    }
                    break;

                default:
                    return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    // PNGを埋め込んだアイコンファイル
    public static void SaveAsIco(SKBitmap bitmap, string path)
    {
        // The file holds a 6-byte header and one 16-byte directory entry, which is why the data
        // offset written below is 22. The PNG bytes follow with no other framing.
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        byte[] bytes = png.ToArray();

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        fs.WriteByte(0);    // 予約
        fs.WriteByte(0);
        fs.WriteByte(1);    // 種別：アイコン
        fs.WriteByte(0);
        fs.WriteByte(1);    // 画像数
        fs.WriteByte(0);

        // The ICO entry stores each size in one byte, where 0 means 256, so sizes of 256 or more
        // are written as 0.
        fs.WriteByte((byte)(bitmap.Width >= 256 ? 0 : bitmap.Width));
        fs.WriteByte((byte)(bitmap.Height >= 256 ? 0 : bitmap.Height));
        fs.WriteByte(0);    // 色数
        fs.WriteByte(0);    // 予約
        fs.Write(BitConverter.GetBytes((ushort)1));     // プレーン数
        fs.Write(BitConverter.GetBytes((ushort)32));    // ビット数
        fs.Write(BitConverter.GetBytes(bytes.Length));  // データサイズ
        fs.Write(BitConverter.GetBytes(22));            // データ位置
        fs.Write(bytes);
    }

    // SVGファイルから表示用画像
    public static BitmapSource? ToBitmapSource(string svgFile, ConvParam param)
    {
        try
        {
            using var data = Encode(File.ReadAllText(svgFile), param);
            if (data == null)
                return null;

            // A null from Decode makes bitmap.Width throw, and the catch turns that into a null
            // result.
            using var bitmap = SKBitmap.Decode(data);
            return BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96,
                PixelFormats.Pbgra32, null, bitmap.GetPixelSpan().ToArray(), bitmap.RowBytes);
        }
        catch
        {
            return null;
        }
    }

    // 画像ファイルから表示用画像
    public static BitmapSource? ToBitmapSource(string file)
    {
        try
        {
            // Any format SkiaSharp can decode is accepted. An unreadable file or a null decode
            // ends in the catch and returns null.
            using var bitmap = SKBitmap.Decode(File.ReadAllBytes(file));
            return BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96,
                PixelFormats.Pbgra32, null, bitmap.GetPixelSpan().ToArray(), bitmap.RowBytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a single-frame image with the given WPF encoder and replaces any existing file.
    /// TextConvert passes a new encoder on each call.
    /// </summary>
    internal static void SaveEncoded(BitmapSource source, string path, BitmapEncoder encoder)
    {
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var fs = new FileStream(path, FileMode.Create);
        encoder.Save(fs);
    }
}
