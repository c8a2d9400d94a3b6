using ControlLibrary;
using MessageRoll.Properties;
using System.Net;
using System.Windows.Media.Imaging;

namespace MessageRoll;

/// <summary>
/// コーディネート（WEAR のトレンド）
/// </summary>
public class Clothes : IAccess<Clothes.Data>
{
    private const string HOME = "https://wear.jp";

    /// <summary>
    /// Coordinate の番号順のカテゴリ
    /// </summary>
    public static readonly string[] Category = ["men", "women", "kids"];
    public static readonly string[] CategoryName = ["メンズ", "ウィメンズ", "キッズ"];

    public class Trend
    {
        public string Title { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
    }

    public class Data
    {
        public string? Title;
        public string? URL;
        public BitmapImage? Photo;
    }

    /// <summary>
    /// カテゴリのトレンド一覧（WearTrend にはその URL を保存）
    /// </summary>
    public static List<Trend> s_vTrend { get; private set; } = [];

    private static string CategoryUrl(int coordinate) => $"{HOME}/{Category[Math.Clamp(coordinate, 0, Category.Length - 1)]}-coordinate/";

    private static string FullUrl(string url) => url.StartsWith("http") ? url : HOME + url;

    /// <summary>
    /// カテゴリのトップページからトレンドの一覧を読む
    /// </summary>
    public static async Task TrendList(int coordinate)
    {
        s_vTrend.Clear();
        try
        {
            string html = await Libs.Http.GetStringAsync(CategoryUrl(coordinate));
            if (!Libs.GetText(out string list, html, "class=\"trend", "</ul>")) return;
            foreach (string li in list.Split("</li>"))
            {
                int a = li.IndexOf("<a href=\"");
                if (a < 0) continue;
                if (Libs.GetText(out string url, li[a..], "<a href=\"", "\"") && Libs.GetText(out string title, li[a..], ">", "</a>"))
                    s_vTrend.Add(new Trend { Title = WebUtility.HtmlDecode(Tabelog.RemoveTags(title).Trim()), URL = url });
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 選んだトレンド（無ければカテゴリのトップ）のコーディネートを WebView2 で読む
    /// </summary>
    public virtual async Task<List<Data>> Access(MainWindow main)
    {
        List<Data> vData = [];
        string trend = Settings.Default.WearTrend;
        string html = await main.GetPageHtml(string.IsNullOrEmpty(trend) ? CategoryUrl(Settings.Default.Coordinate) : FullUrl(trend));
        foreach (string li in html.Split("</li>"))
        {
            if (main.isCancel) return null;
            // コーディネートへのリンクと写真のある項目
            int c = li.IndexOf("/coordinate/");
            int h = c < 0 ? -1 : li.LastIndexOf("href=\"", c);
            if (h < 0 || !Libs.GetText(out string link, li[h..], "href=\"", "\"")) continue;
            if (!Libs.GetText(out string src, li, "<img src=\"", "\"")) continue;
            Libs.GetText(out string alt, li, "alt=\"", "\"");
            var photo = await DownloadImage.Get(src, main.Dispatcher);
            if (photo == null) continue;
            vData.Add(new Data { Title = WebUtility.HtmlDecode(alt), URL = FullUrl(link), Photo = photo });
            if (Settings.Default.MaxRolls <= vData.Count) break;
        }
        return vData;
    }
}
