/*
 * Tests the feed scrapers against hand-written page fragments served through Pages, where any
 * unlisted address answers 404. Each test checks what a scraper extracts from a fragment and how
 * it reports missing pages or empty matches. Several results are read back from static members,
 * which depends on the tests running one at a time.
 */
namespace MessageRoll.Tests;

public class FeedTests
{
    [Fact]
    public async Task StockdataAddAndDel_KnownUnknownAndDuplicateCodes()
    {
        // Only these two quote pages exist; any other code, such as ^DJI, hits a 404.
        Pages.Serve(new()
        {
            ["https://finance.yahoo.co.jp/quote/998407"] = "<title>日経平均株価【998407.O】：指数情報 - Yahoo!ファイナンス</title>",
            ["https://finance.yahoo.co.jp/quote/000000"] = "<title>エラー - Yahoo!ファイナンス</title>",
        });
        var stock = new Stockdata();

        // Add returns 1 for a new code and takes the name from the title text before 【.
        Assert.Equal(1, await stock.Add("998407"));
        Assert.Equal("日経平均株価", stock.StockList[0].strName);
        Assert.True(Stockdata.Update);
        // Adding a code already in the list gives -2, and the list is left unchanged.
        Assert.Equal(-2, await stock.Add("998407"));
        // A page that exists but is an error page gives -1, just like a 404.
        Assert.Equal(-1, await stock.Add("000000"));
        Assert.Equal(-1, await stock.Add("^DJI"));
        Assert.Single(stock.StockList);
        // The search flag must be cleared again once the lookups end.
        Assert.False(Stock.isSearch);
        // Deleting an unknown code gives -1; a listed one gives its index, here 0.
        Assert.Equal(-1, stock.Del("000000"));
        Assert.Equal(0, stock.Del("998407"));
        Assert.Empty(stock.StockList);
    }

    [Fact]
    public async Task StockRequest_ReadsTheQuoteOutsideALookup()
    {
        Pages.Serve(new()
        {
            ["https://finance.yahoo.co.jp/quote/7203.T"] = "<title>トヨタ自動車(株)【7203】：株価 - Yahoo!ファイナンス</title>"
                + "<script>{\"price\":\"2,900\",\"priceChange\":\"+15\",\"priceChangeRate\":\"+0.52\"}</script>",
            ["https://finance.yahoo.co.jp/quote/6758.T"] = "<title>ソニーグループ(株)【6758】</title>",
        });

        // The name comes from the title, and the price fields from the JSON inside the script.
        var data = await Stock.RequestAsync(new Stock.Data { strCode = "7203.T" });
        Assert.Equal(("トヨタ自動車(株)", "2,900", "+15", "+0.52"), (data!.strName, data.price, data.change, data.changeRate));
        // a page without a price gives no quote
        Assert.Null(await Stock.RequestAsync(new Stock.Data { strCode = "6758.T" }));
    }

    [Fact]
    public async Task CookpadSearch_TrueOnlyWhenRecipesAreFound()
    {
        // The food is escaped the same way so that the served keys match the requested addresses.
        string Url(string food) => "https://cookpad.com/jp/search/" + Uri.EscapeDataString(food);
        Pages.Serve(new()
        {
            [Url("じゃがいも")] = "<ul><li><a href=\"/jp/recipes/123\"><img src=\"https://img/1.jpg\" alt=\"肉じゃが\"></a></li></ul>",
            [Url("石")] = "<ul><li>見つかりませんでした</li></ul>",
        });

        Assert.True(await Cookpad.Search("じゃがいも"));
        Assert.False(await Cookpad.Search("石"));
        // A food with no served page counts as not found.
        Assert.False(await Cookpad.Search("砂"));
    }

    [Fact]
    public async Task ClothesTrendList_ReadsTheCategoryTrends()
    {
        Pages.Serve(new()
        {
            ["https://wear.jp/women-coordinate/"] = "<ul class=\"trend-list\"><li><a href=\"/women-coordinate/?tag_ids=1\">#古着</a></li>"
                + "<li>リンクなし</li><li><a href=\"/women-coordinate/?tag_ids=2\"><span>#韓国</span></a></li></ul>",
        });

        // Category 1 reads the women's page; the item without a link is skipped, and the text
        // inside a span is still read.
        await Clothes.TrendList(1);
        Assert.Equal(["#古着", "#韓国"], Clothes.s_vTrend.Select(t => t.Title));
        Assert.Equal("/women-coordinate/?tag_ids=1", Clothes.s_vTrend[0].URL);
    }

    [Fact]
    public async Task TabelogLocalList_DefaultsOnFailure_ThenAddsHeadingAndSubAreas()
    {
        // With nothing served, every request fails, and LocalList falls back to 47 default
        // entries.
        Pages.Serve(new());
        await Tabelog.LocalList();
        Assert.Equal(47, Tabelog.LocalTable.Count);

        Pages.Serve(new()
        {
            ["https://tabelog.com/"] = "<div class=\"rsttop-area-search__pref-container\"><div>"
                + "<a href=\"https://tabelog.com/tokyo/\">東京</a><a href=\"https://tabelog.com/tokyo/rank/\">ランキング</a>"
                + "<a href=\"https://tabelog.com/tokyo/A1301/\">銀座</a></div><div class=\"rsttop-area-search__morelink\">",
        });
        await Tabelog.LocalList();
        // Tokyo's entries carry type 13; the test takes them from the whole table.
        var tokyo = Tabelog.LocalTable.Where(l => 13 == l.type).ToList();
        // The prefecture heading is added with number 0.
        Assert.Contains(tokyo, l => "--- 東京都 ---" == l.szName && 0 == l.no);
        var ginza = Assert.Single(tokyo, l => "銀座" == l.szName);
        // The first path segment becomes the code, and the rest of the path becomes the sub-area.
        Assert.Equal(("tokyo", "A1301/", 3), (ginza.szCode, ginza.szCity, ginza.no));
        // The ranking link under the same prefecture is not treated as a sub-area.
        Assert.DoesNotContain(tokyo, l => "ランキング" == l.szName);
    }

    [Fact]
    public async Task CategoryLists_OfFurunaviAndRurubu()
    {
        Pages.Serve(new()
        {
            ["https://furunavi.jp/ranking_category.aspx?categoryid=2"] = "<ul id=\"ranking_category\"><li><a href=\"/ranking_category.aspx?categoryid=3\"><i></i>肉</a></li>"
                + "<li>なし</li></ul>",
            ["https://rurubu.jp/andmore"] = "<nav class=\"g-gnav\"><ul><li><a href=\"https://rurubu.jp/andmore/gourmet\"><span class=\"g-gnav-item__label\">グルメ&amp;カフェ</span></a></li></ul></nav>",
            ["https://rurubu.jp/andmore/gourmet"] = "<ul class=\"p-tag-group--article-list\"><li><a href=\"https://rurubu.jp/andmore/search?tag=1\" class=\"c-keyword-tag__link\">ラーメン</a></li></ul>",
        });

        await Furunavi.CategoryList();
        // The item without a link adds nothing, so only one category remains.
        var meat = Assert.Single(Furunavi.s_vCategory);
        Assert.Equal(("肉", "/ranking_category.aspx?categoryid=3"), (meat.Title, meat.URL));

        await Rurubu.CategoryList();
        var gourmet = Assert.Single(Rurubu.s_vCategory);
        // The HTML entity in the label is decoded.
        Assert.Equal("グルメ&カフェ", gourmet.Title);
        // Following the category's URL loads its tag list.
        await Rurubu.GroupList(gourmet.URL);
        Assert.Equal("ラーメン", Assert.Single(Rurubu.s_vGroup).Title);
    }
}
