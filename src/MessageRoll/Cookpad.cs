using ControlLibrary;
using MessageRoll.Properties;
using System.Net;
using System.Windows.Media.Imaging;
using System.Xml;

namespace MessageRoll;

/// <summary>
/// レシピ（クックパッドの食材検索）
/// </summary>
public class Cookpad : IAccess<Cookpad.Data>
{
    private const string HOME = "https://cookpad.com";

    /// <summary>
    /// 選んだ食材
    /// </summary>
    public static List<string> s_vSelect { get; private set; } = [];

    public class Data
    {
        public string? Food;
        public string? Title;
        public string? URL;
        public BitmapImage? Photo;
    }

    private static string SearchUrl(string food) => $"{HOME}/jp/search/{Uri.EscapeDataString(food)}";

    /// <summary>
    /// 検索結果のレシピ（題, リンク, 写真）を max 件まで
    /// </summary>
    private static List<(string title, string url, string photo)> Analyze(string html, int max)
    {
        List<(string, string, string)> list = [];
        foreach (string li in html.Split("</li>"))
        {
            int r = li.IndexOf("/recipes/");
            int h = r < 0 ? -1 : li.LastIndexOf("href=\"", r);
            if (h < 0 || !Libs.GetText(out string url, li[h..], "href=\"", "\"")) continue;
            if (!Libs.GetText(out string photo, li, "<img src=\"", "\"") || !Libs.GetText(out string title, li, "alt=\"", "\"")) continue;
            list.Add((WebUtility.HtmlDecode(title), url.StartsWith("http") ? url : HOME + url, photo));
            if (max <= list.Count) break;
        }
        return list;
    }

    /// <summary>
    /// その食材のレシピが見つかれば true
    /// </summary>
    public static async Task<bool> Search(string food)
    {
        try
        {
            return 0 < Analyze(await Libs.Http.GetStringAsync(SearchUrl(food)), 1).Count;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 選んだ食材のレシピ（MaxRolls を食材で分ける）
    /// </summary>
    public virtual async Task<List<Data>> Access(MainWindow main)
    {
        List<Data> vData = [];
        if (0 == s_vSelect.Count) return vData;
        int maxCount = Math.Max(1, Settings.Default.MaxRolls / s_vSelect.Count);
        foreach (string food in s_vSelect.ToList())
        {
            try
            {
                foreach (var (title, url, photo) in Analyze(await Libs.Http.GetStringAsync(SearchUrl(food)), maxCount))
                {
                    if (main.isCancel) return null;
                    vData.Add(new Data { Food = food, Title = title, URL = url, Photo = await DownloadImage.Get(photo, main.Dispatcher) });
                }
            }
            catch (Exception)
            {
            }
        }
        return vData;
    }

    public static void WriteXml(XmlWriter writer)
    {
        writer.WriteStartElement("Cookpad");
        foreach (string food in s_vSelect)
        {
            writer.WriteElementString("Food", food);
        }
        writer.WriteEndElement();
    }

    public static void ReadXml(XmlReader reader)
    {
        // 選択は読み込んだ内容に置き換える
        s_vSelect.Clear();
        // 空の <Cookpad /> には終了タグが無い
        if (reader.IsEmptyElement) return;
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Cookpad")
            {
                break;
            }
            if (reader.NodeType == XmlNodeType.Element && "Food" == reader.Name)
            {
                string food = reader.ReadString();
                if (!string.IsNullOrEmpty(food)) s_vSelect.Add(food);
            }
        }
    }
}
