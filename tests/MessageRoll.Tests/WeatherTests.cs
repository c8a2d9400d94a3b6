/*
 * Serves a miniature tenki.jp site for one point and checks that Weather.LoadData fills every item
 * kind Weather.Items can return. Site builds the area, point, ten-day, hourly, heat, pollen,
 * pollen map and laundry-index pages from small helpers. A second test removes the point's heat
 * page and serves an off-season notice in its place.
 */
namespace MessageRoll.Tests;

public class WeatherTests
{
    private const string Point = "5/26/5110/23100/";
    private const string City = "https://tenki.jp/forecast/" + Point;

    /// <summary>
    /// Joins count cells, each built from its index 0..count-1.
    /// </summary>
    private static string Repeat(int count, Func<int, string> cell) => string.Concat(Enumerable.Range(0, count).Select(cell));

    /// <summary>
    /// The first past cells carry the past class; the temperatures run 0 to 23.
    /// </summary>
    private static string HourTable(string id, int past) =>
        $"<table id=\"{id}\"><tr class=\"weather\">"
        + Repeat(24, i => i < past ? "<td class=\"past\"><img src=\"w.png\"><p class=\"past\">晴れ</p></td>" : "<td><img src=\"w.png\"><p>曇り</p></td>")
        + "</tr><tr class=\"temperature\">" + Repeat(24, i => $"<td><span>{i}</span></td>") + "</tr></table>";

    /// <summary>
    /// One day's index box and weather box as they appear on an index page.
    /// </summary>
    private static string Today(string index) =>
        $"<div class=\"indexes-icon-box\"><img src=\"i.png\"><span class=\"indexes-telop-0\">{index}</span></div>"
        + "<div class=\"weather-icon-box\"><img src=\"w.png\"><p class=\"weather-telop\">晴れ</p><span class=\"high-temp\">15</span>"
        + "<span class=\"low-temp\">5</span><span class=\"precip\">10%</span><p class=\"indexes-telop-1\">よく乾く</p></div>";

    /// <summary>
    /// One day's pollen section, with the level in the image's alt text.
    /// </summary>
    private static string PollenDay(string day) =>
        $"<section class=\"{day}\">&nbsp;12月13日<span></span><img loading=\"lazy\" src=\"p.png\" alt=\"少ない\">"
        + "<div class=\"weather-icon-box\"><img loading=\"lazy\" src=\"w.png\" alt=\"晴れ\"></div><p class=\"weather-telop\">晴れ</p>"
        + "<span class=\"high-temp\">15</span><span class=\"low-temp\">5</span><span class=\"precip\">10</span></section>";

    /// <summary>
    /// Keys are exact addresses; a request for any other page gets 404.
    /// </summary>
    private static Dictionary<string, string> Site() => new()
    {
        ["https://tenki.jp/forecast/5/26/"] = "<title>愛知県の天気 - tenki.jp</title><div class=\"forecast-comment\">晴れ。<br></div>"
            + "<h3 class=\"forecast-point-city-name\">西部</h3><ul><li><a href=\"/forecast/5/26/5110/23100/\">名古屋市</a></li></ul>",
        [City] = "<h2>名古屋市の天気</h2><h3>指数情報</h3><ul><li><a href=\"/indexes/cloth_dried/\"><span>洗濯</span></a></li></ul><i class=\"icon-menu-indexes\"></i>",
        [City + "10days.html"] = "<h2>名古屋市の天気</h2>" + Repeat(2, i => "<div class=\"forecast10days-actab\"><p class=\"days\">12月13日</p><img src=\"d.png\" alt=\"晴れ\">"
            + "<p class=\"high-temp\">15&deg;</p><p class=\"low-temp\">5&deg;</p><div class=\"prob-precip\">10%</div><div class=\"precip\">0mm</div>"
            + "<p class=\"accuracy\"><span>A</span></p>"),
        [City + "1hour.html"] = "<h2>名古屋市の天気</h2>" + HourTable("forecast-point-1h-today", 2)
            + HourTable("forecast-point-1h-tomorrow", 0) + HourTable("forecast-point-1h-dayaftertomorrow", 0),
        ["https://tenki.jp/heatstroke/" + Point] = "<time datetime=\"2026-12-13T10:00:00+09:00\"></time>"
            + "<div class=\"wbgt-graph-entry\"><script>temperatureData = [20,21]</script><img src=\"hanrei.png\"></div>"
            + "<table><tr class=\"wbgt-rank\"><td class=\"rank-3\">厳重警戒</td><td class=\"rank-2 past\">警戒</td></tr></table>"
            + "<table><tr class=\"wbgt-index\"><td><img src=\"t.png\"><span class=\"max-wbgt-value\">今日の最高：31℃以上</span><span class=\"rank-4\">危険</span></td></tr></table>"
            + "<table><tr class=\"heatstroke-header\"><td><img src=\"w.png\"><span class=\"telop-2\">25℃</span><span class=\"rank-2\">警戒</span></td></tr></table>",
        ["https://tenki.jp/pollen/" + Point] = "<div class=\"section-wrap\"><h2>名古屋市の花粉情報 <time>12月13日 10:00発表</time></div>"
            + PollenDay("today-weather") + PollenDay("tomorrow-weather"),
        ["https://tenki.jp/pollen/mesh/5/26/"] = "<script>pollen_mesh_image_entries = 'https://img/1.png';'https://img/2.png';</script>",
        ["https://tenki.jp/pollen/mesh/5/26/cypress.html"] = "<script>pollen_mesh_image_entries = 'https://img/3.png';</script>",
        ["https://tenki.jp/indexes/cloth_dried/" + Point] = "<h2>名古屋市の洗濯指数</h2><time datetime=\"2026-12-13T10:00:00+09:00\"></time>"
            + $"<section class=\"today-weather\">{Today("洗濯日和")}</section><section class=\"tomorrow-weather\">{Today("乾く")}</section>"
            + "<table class=\"forecast-point-week\"><tr><td class=\"citydate\">日付</td></tr><tr><th>指数</th>"
            + Repeat(8, i => $"<td><img src=\"i{i}.png\"><span class=\"indexes-telop-0\">週{i}</span><span class=\"indexes-telop-1 grey\">乾く</span></td>")
            + "</tr></table>",
    };

    [Fact]
    public async Task LoadData_FillsDaysHoursHeatPollenAndIndexes()
    {
        Pages.Serve(Site());
        await Weather.LoadData(Point);

        Assert.Equal(Point, Weather.CityCode);
        Assert.Equal("5/26/", Weather.AreaCode);
        // The group key comes from the index link on the point page.
        Assert.Contains("洗濯", Weather.IndexList);

        var days = await Weather.Items(Weather.Info14Day);
        // Two ten-day blocks give two day entries.
        Assert.Equal(2, days.Count);
        Assert.Contains("晴れ", days[0].text);

        // the two past hours are left out
        var hours = await Weather.Items(Weather.Info1Hour);
        Assert.Equal(22, hours.Count);
        // With two past cells dropped, the first entry is reported as 3時.
        Assert.Contains("3時は、曇り", hours[0].text);

        var heat = await Weather.Items(Weather.InfoHeat);
        // Two heat rank cells give two entries, the first with the day's maximum rank.
        Assert.Equal(2, heat.Count);
        Assert.Contains("WBGT判定は、危険", heat[0].text);
        Assert.Contains("WBGT判定は、警戒", heat[1].text);

        var pollen = await Weather.Items(Weather.InfoPollen);
        // Seven pollen entries come back although the page has only two day sections.
        Assert.Equal(7, pollen.Count);
        Assert.Contains("少ない", pollen[0].text);

        var index = await Weather.Items("洗濯");
        // Today and tomorrow plus eight week cells make 10, so entry 9 is week 7.
        Assert.Equal(10, index.Count);
        Assert.Contains("洗濯日和", index[0].text);
        Assert.Contains("週7", index[9].text);
    }

    [Fact]
    public async Task LoadData_OffSeasonHeatGivesTheNotice()
    {
        var site = Site();
        // Without the point's page, the general heat page with the off-season box is read instead.
        site.Remove("https://tenki.jp/heatstroke/" + Point);
        site["https://tenki.jp/heatstroke/"] = "<div class=\"off-season-box\"><img alt=\"\">熱中症情報は<br>5月から</div>";
        Pages.Serve(site);
        await Weather.LoadData(Point);

        var heat = await Weather.Items(Weather.InfoHeat);
        // The <br> becomes a line break, and the notice is the single entry.
        Assert.Equal("熱中症情報は\n5月から", Assert.Single(heat).text);
    }
}
