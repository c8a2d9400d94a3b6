/*
 * Fetches quotes for the registered stock codes by downloading each quote page and reading the
 * name from its title and the price figures from text embedded in the page. Unless StockBrief is
 * set, a day chart image is also downloaded, converted from SVG to PNG when needed, and rescaled
 * to the screen's pixel density. Access walks the selected entries of vStock in order, skips codes
 * that fail, and stops on cancel or at MaxRolls. When isSearch is set, RequestAsync stops after
 * the name, so registration only confirms the code.
 */
using ControlLibrary;
using MessageRoll.Properties;
using SvgConvert;
using System.Net;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MessageRoll;

/// <summary>
/// 株価（Yahooファイナンスの銘柄ページ）
/// </summary>
public class Stock : IAccess<Stock.Data>
{
    private const string QuoteURL = "https://finance.yahoo.co.jp/quote/";
    /// <summary>
    /// The chart is requested at 200x100, the same base size that Access scales by ImgSize.
    /// </summary>
    private const string ChartURL = "https://finance.yahoo.co.jp/chart-image-proxy/ex/v1/common/chart/image?chartSize=200x100&timeFrame=1d&code=";

    public class Data : ViewModelBase
    {
        public string strCode { get; set; } = string.Empty;
        public string strName { get; set; } = string.Empty;
        /// <summary>
        /// SetProperty raises a change notification; new entries start selected.
        /// </summary>
        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }
        private bool _selected = true;
        public string? price;
        public string? change;
        public string? changeRate;
        public string? link;
        public BitmapSource? image;
    }

    /// <summary>
    /// 登録銘柄（StockCode.txt）
    /// </summary>
    public static List<Data> vStock { get; private set; } = [];

    /// <summary>
    /// 登録時の検索中（コードの確認と名前だけ取得する）
    /// </summary>
    public static bool isSearch { get; set; } = false;

    /// <summary>
    /// 銘柄ページから名前と株価を data に入れる。不明なコードは null
    /// </summary>
    public static async Task<Data?> RequestAsync(Data data)
    {
        try
        {
            // The code is escaped so any characters in it stay within the URL path.
            string url = QuoteURL + Uri.EscapeDataString(data.strCode);
            string html = await Libs.Http.GetStringAsync(url);
            // 題名「名前【コード】：…」
            if (!Libs.GetText(out string title, html, "<title>", "</title>")) return null;
            int n = title.IndexOf('【');
            // Rejects a title with no bracket or one that starts with it; for "ABC【1234】…" the
            // name is "ABC".
            if (n <= 0) return null;
            data.strName = WebUtility.HtmlDecode(title[..n]).Trim();
            data.link = url;
            if (isSearch) return data;

            // Without a price the result is null; the change and change-rate fields are optional.
            if (!Libs.GetText(out string price, html, "\"price\":\"", "\"")) return null;
            data.price = price;
            Libs.GetText(out data.change, html, "\"priceChange\":\"", "\"");
            Libs.GetText(out data.changeRate, html, "\"priceChangeRate\":\"", "\"");
            return data;
        }
        catch (Exception)
        {
            // Any network or parsing failure is reported as null.
            return null;
        }
    }

    /// <summary>
    /// チャート画像（SVG は ConvParam の大きさで描く）。失敗は null
    /// </summary>
    public static async Task<BitmapSource?> GetImageGraph(string url, ImageSvg.ConvParam param)
    {
        try
        {
            byte[] data = await Libs.Http.GetByteArrayAsync(url);
            // Only the first 512 bytes are checked for "<svg" to decide whether the data needs
            // converting.
            if (0 <= Encoding.UTF8.GetString(data, 0, Math.Min(512, data.Length)).IndexOf("<svg", StringComparison.Ordinal))
            {
                using var png = ImageSvg.Encode(Encoding.UTF8.GetString(data), param);
                if (png == null) return null;
                data = png.ToArray();
            }
            return DownloadImage.FromData(data);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 画面の拡大率に合わせた画素数の画像にする（表示の大きさは同じ）
    /// </summary>
    public static BitmapSource? CreateImage(BitmapSource? image, double resolution)
    {
        if (image == null || resolution <= 0) return image;
        var scaled = new FormatConvertedBitmap(new TransformedBitmap(image, new ScaleTransform(resolution, resolution)), PixelFormats.Pbgra32, null, 0);
        int stride = scaled.PixelWidth * 4;
        var pixels = new byte[stride * scaled.PixelHeight];
        scaled.CopyPixels(pixels, stride, 0);
        // Setting the DPI to 96 × resolution keeps the display size: at 1.5 a 200x100 image
        // becomes 300x150 pixels at 144 DPI, still 200x100 units on screen.
        var bmp = BitmapSource.Create(scaled.PixelWidth, scaled.PixelHeight, 96 * resolution, 96 * resolution, PixelFormats.Pbgra32, null, pixels, stride);
        // Freezing makes the bitmap read-only so it can be used from other threads.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// 選択銘柄の株価（StockBrief でなければチャート付き）、MaxRolls まで
    /// </summary>
    public virtual async Task<List<Data>> Access(MainWindow main)
    {
        List<Data> vData = [];
        // ToList takes a snapshot of the selected entries before the awaits.
        foreach (var s in vStock.Where(s => s.Selected).ToList())
        {
            if (main.isCancel) return null;
            var data = await RequestAsync(new Data { strCode = s.strCode, strName = s.strName });
            // Codes that fail to load are skipped rather than ending the list.
            if (data == null) continue;
            if (!Settings.Default.StockBrief)
            {
                // The SVG is drawn at the base size times ImgSize; at 1.5 that is 300x150.
                var cParam = new ImageSvg.ConvParam() { width = (int)(200 * Settings.Default.ImgSize), height = (int)(100 * Settings.Default.ImgSize) };
                data.image = CreateImage(await GetImageGraph(ChartURL + Uri.EscapeDataString(data.strCode), cParam), main.Resolution);
            }
            vData.Add(data);
            // Stops once MaxRolls entries have been collected.
            if (Settings.Default.MaxRolls <= vData.Count) break;
        }
        return vData;
    }
}
