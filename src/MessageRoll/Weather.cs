/*
 * Wraps one shared static WeatherData and turns its forecast, heat, pollen and index data into
 * rows for the roll. LoadData sets the point, marks it for loading and forces a full load. Access
 * then checks the data without forcing a reload, and walks the comma-separated WeatherIndex
 * setting. For each name it calls Items, which returns (title, text, image) entries, and it
 * downloads each image into a Data row. Because s_data is static, every Weather instance shares
 * one point and one set of loaded data.
 */
using ControlLibrary;
using MessageRoll.Properties;
using System.Windows.Media.Imaging;
using WeatherTrend;

namespace MessageRoll;

/// <summary>
/// 天気（WeatherTrend の WeatherData ひとつで地点の予報を読む）
/// </summary>
public class Weather : IAccess<Weather.Data>
{
    public const string Info14Day = "１４日間予報";
    public const string Info1Hour = "１時間天気";
    public const string Info3Hour = "３時間天気";
    public const string InfoHeat = "熱中症情報";
    public const string InfoPollen = "花粉情報";

    /// <summary>
    /// Static and shared: changing the point through LoadData changes what every Access call reads.
    /// </summary>
    private static readonly WeatherData s_data = new();

    public class Data
    {
        public string? Title;
        public string? Text;
        public string? Link;
        public BitmapImage? Photo;
    }

    /// <summary>
    /// 使用中の地点コードと、その先頭２段（地方/府県/）
    /// </summary>
    public static string CityCode => s_data.CityCode;
    /// <summary>
    /// Derived from the current CityCode; the tests expect "5/26/5110/23100/" to give "5/26/".
    /// </summary>
    public static string AreaCode => s_data.AreaCode(s_data.CityCode);

    /// <summary>
    /// 選べる項目：１４日間、時間ごと、熱中症、花粉と、地点ページの指数
    /// </summary>
    public static List<string> IndexList => [Info14Day, Info1Hour, Info3Hour, InfoHeat, InfoPollen, .. s_data.Info.vGroup.Select(g => g.key)];

    /// <summary>
    /// 地点を設定してすべて読み込む
    /// </summary>
    public static async Task LoadData(string pointCode)
    {
        // The code must be set before the load flag and CheckData(true), so the forced load reads
        // the new point.
        s_data.SetCityCode(pointCode);
        s_data.SetLoadFlag();
        await s_data.CheckData(true);
    }

    /// <summary>
    /// 項目名ごとの（題, 文, 画像）
    /// </summary>
    internal static async Task<List<(string title, string text, string? image)>> Items(string name)
    {
        List<(string, string, string?)> list = [];
        var local = s_data.Local;
        switch (name)
        {
            case Info14Day:
                // Days with an empty description are skipped, so the count can be below the number
                // of days loaded.
                foreach (var day in local.vDays.Where(d => !string.IsNullOrEmpty(d.descri)))
                    list.Add((name, day.descri, day.imageUrl));
                break;
            case Info1Hour:
            case Info3Hour:
                // Both hour kinds come from the first day only; disabled hours are dropped, so 24
                // cells with two past ones give 22 entries.
                foreach (var hour in (Info1Hour == name ? local.vDays[0].v1Hours : local.vDays[0].v3Hours).Where(h => !h.disable))
                    list.Add((name, hour.descri, hour.imageUrl));
                break;
            case InfoHeat:
                var heat = s_data.HeatStroke;
                // A heat error becomes the only entry, with no image, and no per-day entries
                // follow it.
                if (!string.IsNullOrEmpty(heat.ErrorMsg)) { list.Add((name, heat.ErrorMsg, null)); break; }
                // Heat day i is paired with forecast day i, so the loop stops at the shorter of
                // the two lists.
                for (int i = 0; i < heat.vDays.Count && i < local.vDays.Count; i++)
                {
                    if (!string.IsNullOrEmpty(heat.vDays[i].status.name))
                        list.Add((name, heat.TalkingData(s_data.City, local.vDays[i], heat.vDays[i]), heat.vDays[i].image));
                }
                break;
            case InfoPollen:
                var pollen = s_data.Pollen;
                if (!string.IsNullOrEmpty(pollen.ErrorMsg)) { list.Add((name, pollen.ErrorMsg, null)); break; }
                foreach (var day in pollen.Info.v7Days)
                    list.Add((pollen.Info.Title, day.voice, day.polleUrl));
                break;
            default:
                // Any other name is an index group, loaded on demand; a failed load leaves the
                // list empty.
                if (!await s_data.LoadInfoData(name)) break;
                var info = s_data.Info.Find(name)!;
                foreach (var day in info.vInfo)
                {
                    // Clothes data gives one line per entry; otherwise the index and its note take
                    // two lines.
                    string index = day.clothes == null ? $"{day.index}\n{day.infom}" : string.Join("\n", day.clothes.Select(c => $"{c.index} {c.infom}"));
                    // The mark image is preferred, and the plain image is used only when there is
                    // no mark.
                    list.Add((info.title, $"{day.date:M月d日(ddd)} {index}\n{day.forecast} {day.hideg}℃/{day.lodeg}℃ {day.rain}", day.markUrl ?? day.imageUrl));
                }
                break;
        }
        return list;
    }

    /// <summary>
    /// WeatherIndex の項目ごとに、MaxRolls まで
    /// </summary>
    public virtual async Task<List<Data>> Access(MainWindow main)
    {
        await s_data.CheckData(false);
        List<Data> vData = [];
        // Every row links to the same point page.
        string link = WeatherTrend.App.URLSTR2 + CityCode;
        foreach (string name in Settings.Default.WeatherIndex.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var (title, text, image) in await Items(name))
            {
                // A cancel returns null rather than the rows gathered so far.
                if (main.isCancel) return null;
                // Entries without an image get no download and a null Photo.
                var photo = string.IsNullOrEmpty(image) ? null : await DownloadImage.Get(image, main.Dispatcher);
                vData.Add(new Data { Title = title, Text = text, Link = link, Photo = photo });
                // The limit counts rows across all names, and it is checked only after a row is
                // added. With MaxRolls 3, the third row ends the walk; with MaxRolls 0, the first
                // row still comes back.
                if (Settings.Default.MaxRolls <= vData.Count) return vData;
            }
        }
        return vData;
    }
}
