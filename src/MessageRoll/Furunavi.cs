/*
 * Reads a gift ranking site: it loads the list of ranking categories, keeps the user's chosen
 * categories, and turns each chosen category's ranking page into product lines with photo, city,
 * rating and price. CategoryList fills s_vCategory. Access picks the first category when none is
 * chosen, splits the roll limit across the chosen ones and fetches each through RequestAsync and
 * Analyze. The chosen categories are saved and loaded as XML, and Backup followed by isUpdate
 * tells whether the selection changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using ControlLibrary;

namespace MessageRoll
{
    public class Furunavi : IAccess<Furunavi.Data>
    {
        //--------------------------------------------------------------
        // 変数
        //--------------------------------------------------------------
        // 基本的なURL
        private const string HOME = "https://furunavi.jp";

        //// ランキング取得先
        private const string FurunaviURL = HOME + "/ranking_category.aspx?categoryid=2";
        /// <summary>
        /// One ranked product; any field the parser did not find stays null.
        /// </summary>
        public class Data
        {
            public string? Rank;
            public string? Product;
            public string? City;
            public string? Price;
            public string? URL;
            public string? StarCount;
            public System.Windows.Media.Imaging.BitmapSource? Photo;
        }
        public class Category
        {
            public string? Title;
            public string? URL;
        }
        /// <summary>
        /// Filled by CategoryList; s_vSelect holds the chosen categories that are saved, and
        /// s_vBackup is the snapshot isUpdate compares against.
        /// </summary>
        public static List<Category> s_vCategory { get; private set; } = [];
        public static List<Category> s_vSelect { get; private set; } = [];
        private static List<Category> s_vBackup = [];

        //-----------------------------------------------------
        // カテゴリー取得
        //-----------------------------------------------------
        public static async Task CategoryList()
        {
            // Cleared before the fetch, so a failed request leaves the list empty or holding only
            // the categories parsed before the failure.
            s_vCategory.Clear();
            try
            {
                // HTML取得
                var strHTML = await Libs.Http.GetStringAsync(FurunaviURL);

                // The category links sit between the element with id "ranking_category" and the
                // next "</ul>".
                if (!Libs.GetText(out string? strRank, strHTML, "id=\"ranking_category\"", "</ul>")) return;

                string[] texts = strRank.Split(["</li>"], StringSplitOptions.None);
                foreach (string s in texts)
                {
                    Category c = new();
                    // An item needs both a link and a title; the link is relative and Access
                    // prefixes it with HOME.
                    if (Libs.GetText(out c.URL, s, "<a href=\"", "\">") &&
                        Libs.GetText(out c.Title, s, "</i>", "</a>"))
                    {
                        s_vCategory.Add(c);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        //-----------------------------------------------------
        // 選択確認
        //-----------------------------------------------------
        public static bool isSelect(Category c)
        {
            // Categories are matched by Title only, so a category with the same title but another
            // URL still counts as selected.
            var n = s_vSelect.FindIndex(n => n.Title == c.Title);
            return 0 <= n;
        }
        //-----------------------------------------------------
        // 待避
        //-----------------------------------------------------
        public static void Backup()
        {
            // The new list holds the same Category objects as s_vSelect, not copies of them.
            s_vBackup = new(s_vSelect);
        }
        //-----------------------------------------------------
        // 変更確認
        //-----------------------------------------------------
        public static bool isUpdate()
        {
            // A changed count means a change; otherwise any snapshot title no longer selected
            // means a change.
            if (s_vBackup.Count != s_vSelect.Count) return true;
            foreach (var cate in s_vBackup)
            {
                if (!isSelect(cate)) return true;
            }
            return false;
        }
        //--------------------------------------------------------------
        // データーアクセス
        //--------------------------------------------------------------
        public virtual async Task<List<Data>?> Access(MainWindow main)
        {
            // 未選択
            if (s_vSelect.Count == 0)
            {
                // CategoryList found none (e.g. its fetch failed), so there is nothing to request.
                if (s_vCategory.Count == 0) return null;
                // The added category stays in s_vSelect, so it also counts as chosen in isSelect
                // and is written by WriteXml.
                s_vSelect.Add(s_vCategory.First());
            }

            // 取得件数
            List<Data> vData = [];
            // An empty selection gets the first category, which needs CategoryList to have found
            // one, as checked above. The limit is split evenly: MaxRolls 20 over 3
            // categories gives 6 each, 18 in all. MaxRolls 2 over 3 gives 1 each, so the total can
            // exceed MaxRolls.
            int maxCount = Math.Max(1, Properties.Settings.Default.MaxRolls / s_vSelect.Count);

            // カテゴリー
            foreach (Category cate in s_vSelect)
            {
                // 取得
                var ls = await RequestAsync(HOME + cate.URL!, maxCount, main);
                // A category whose fetch fails is skipped; if all fail the result is an empty
                // list, not null.
                if (ls != null)
                {
                    foreach (var l in ls)
                    {
                        vData.Add(l);
                    }
                }
            }
            return vData;
        }
        //--------------------------------------------------------------
        // FURUNAVI-お取り寄せグルメランキングにアクセス
        //--------------------------------------------------------------
        private async Task<List<Data>?> RequestAsync(string url, int maxCount, MainWindow main)
        {
            // ストリーム情報の取得
            List<Data> vData = [];
            try
            {
                // HTML取得
                var strHTML = await Libs.Http.GetStringAsync(url);
                // Null means the page was empty, the ranking section was missing, the user
                // cancelled, or the request threw.
                if (string.IsNullOrEmpty(strHTML)) return null;

                // 解析
                if (!await Analyze(vData, strHTML, maxCount, main)) return null;
                return vData;
            }
            catch (Exception ex)
            {
            }
            return null;
        }
        //--------------------------------------------------------------
        // 分析処理
        //--------------------------------------------------------------
        static string[] s_DataKey = {
            "class=\"product-image\"",
            "class=\"product-municipal\"",
            "class=\"product-reputation",
            "class=\"product-price\""};
        /// <summary>
        /// Fills vData from one ranking page and stops once maxCount products are collected; each
        /// product needs a downloaded photo to be kept.
        /// </summary>
        private async Task<bool> Analyze(
            List<Data> vData,   // 返却情報
            string strData,     // 取得情報
            int maxCount,      // 取得件数
            MainWindow main
            )
        {
            //< li class="rund1">
            //  < figure class="product-image">< a href = './product/index.aspx?categoryid=2&dispcount=1&dispcategory=1&searchkeyrecord=na'>
            //  < img src = '../product/cms/item195153/top.jpg' alt = '' />
            //  </ a ></ figure >
            //  < div class="product">
            //  < div class= "product-body" >
            //  < h3 class="product-title">< a href = '../product/detail.aspx?fcd=54_003_369881' > オーガ ニック 純 雪ひ り の つ ゆ (198本 入) (22cm)</a></h3>
            //  <p class="product-municipal">< a href = './product/index.aspx?fcd=54&text=%20%E6%B7%B1%E5%B7%9D%E5%B8%82' > 旭 川市 </ a > </ p >
            //  < p class="product-reputation reputation-3.6"><a href = '../product/review/from_section/fcd=54/index.aspx' > 3.6(174) </ a ></ p >
            //  < p class="product-price"> 2895円 < span > (税 込) </ span > </ p >
            //  </ div >
            //  < div class= "product-footer" >
            //  < span class="mail">< img src = '../common/images/store_product/searchresult_listtype_mail_on.gif' alt = '' /></ span >
            //  < span class="tel">< img src = '../common/images/store_product/searchresult_listtype_tel_on.gif' alt = '' /></ span >
            //  < span class="super">< img src = '../common/images/store_product/searchresult_listtype_premium_on.gif' alt = '' /></ span >
            //  </ div >
            //  </ div >
            //  </ li >

            // 特定部分の切り出し
            if (!Libs.GetText(out string? strHTML, strData, "class=\"list-product ranking", "class=\"block-button\"")) return false;

            // テキスト切り出し
            int rank = 1;
            // Each piece cut at "</li>" is one ranked product.
            string[] texts = strHTML.Split(["</li>"], StringSplitOptions.None);
            foreach (string s in texts)
            {
                // 中止指示確認
                if (main.isCancel) return false;

                // Pieces are cut at "/p>", so per the sample markup the first piece holds the
                // image, the title and the city paragraph, and the rating and price follow in
                // their own pieces.
                string[] element = s.Split(["/p>"], StringSplitOptions.None);
                Data data = new();

                // Index into s_DataKey of the field expected next; a piece without that field is
                // passed over.
                int no = 0;
                foreach (string e in element)
                {
                    // 中止指示確認
                    if (main.isCancel) return false;

                    // 項目識別
                    int n = e.IndexOf(s_DataKey[no]);
                    if (0 <= n)
                    {
                        n += s_DataKey[no].Length;
                        switch (no)
                        {
                            // Case 0 handles both the image key and the city key in one piece, so
                            // no goes from 0 to 2 and case 1 is never needed.
                            case 0:
                                // URL
                                Libs.GetText(out string? url, e, "<a href='", "'");

                                // 画像
                                if (Libs.GetText(out string? photo, e[n..], "<img src='", "'"))
                                {
                                    // A failed or missing image leaves Photo null, which drops the
                                    // whole product below.
                                    data.Photo = await DownloadImage.Get(photo, main.Dispatcher);
                                }

                                // 品名
                                Libs.GetText(out string? prod, e[n..], "title='", "'");
                                int cut = 60;
                                // Titles over 60 characters are cut to 60 and given "...", so a
                                // 75-character title becomes 63 characters.
                                data.Product = cut < prod.Length ? prod[..cut] + "..." : prod;
                                // The link is the first single-quoted href in the whole piece, not
                                // in the text after the image key.
                                data.URL = HOME + url;
                                ++no;
                                n = e.IndexOf(s_DataKey[no]);
                                if (0 < n)
                                {
                                    n += s_DataKey[no].Length;
                                    // Skips six characters past the city class marker, then takes
                                    // the text between the next ">" and "<".
                                    Libs.GetText(out data.City, e[(n + 6)..], ">", "<");
                                }
                                ++no;
                                break;
                            case 2:
                                {
                                    // The rating comes from the class suffix, such as "3.6" in
                                    // "reputation-3.6"; a dash in it is turned into a dot.
                                    Libs.GetText(out string? value, e[n..], "reputation-", "\">");
                                    value = value.Replace('-', '.');
                                    n += e[n..].IndexOf("href='");
                                    Libs.GetText(out string? count, e[n..], ">", "<");
                                    // The first character picks the number of stars: "3.6" with
                                    // count text "3.6(174)" gives "★★★ 3.6 3.6(174)".
                                    switch (value.Substring(0, 1))
                                    {
                                        case "1":
                                            data.StarCount = "★ " + value + " " + count;
                                            break;
                                        case "2":
                                            data.StarCount = "★★ " + value + " " + count;
                                            break;
                                        case "3":
                                            data.StarCount = "★★★ " + value + " " + count;
                                            break;
                                        case "4":
                                            data.StarCount = "★★★★ " + value + " " + count;
                                            break;
                                        case "5":
                                            data.StarCount = "★★★★★ " + value + " " + count;
                                            break;
                                        // Any other first character, such as "0", shows an empty
                                        // star and 0 with the count text.
                                        default:
                                            data.StarCount = "☆ 0 " + count;
                                            break;
                                    }
                                }
                                ++no;
                                break;
                            case 3:
                                // The price is the text between the next ">" and "<", such as "
                                // 2895円 " in the sample.
                                Libs.GetText(out data.Price, e[n..], ">", "<");
                                ++no;
                                break;
                        }
                        // Once all four keys are handled, the rest of the product's pieces are
                        // ignored.
                        if (s_DataKey.Count() <= no) break;
                    }
                }
                // 終了
                if (data.Photo != null)
                {
                    // The first ten kept products get a filled star mark and later ones a circle;
                    // rank counts only kept products.
                    data.Rank = (rank <= 10) ? "★" : "●";
                    ++rank;
                    vData.Add(data);
                    // Leaves as soon as the per-category limit is reached, so later products are
                    // not parsed and their photos are not downloaded.
                    if (maxCount <= vData.Count) return true;
                }
            }
            // A page whose ranking section yields no usable products still succeeds with an empty
            // list.
            return true;
        }
        //-------------------------------------------------------
        // 保存
        //-------------------------------------------------------
        public static void WriteXml(XmlWriter writer)
        {
            // 開始
            writer.WriteStartElement("Furunavi");

            // 閉終
            foreach (Category c in s_vSelect)
            {
                // One Select element per chosen category, holding its Title and URL.
                writer.WriteStartElement("Select");
                writer.WriteElementString("Title", c.Title);
                writer.WriteElementString("URL", c.URL);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        //-------------------------------------------------------
        // 読み込み
        //-------------------------------------------------------
        public static void ReadXml(XmlReader reader)
        {
            // The selection is cleared first, so a file with no Select entries leaves nothing
            // chosen.
            s_vSelect.Clear();
            while (reader.Read())
            {
                // 正常終了
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Furunavi")
                {
                    break;
                }

                // データー
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // 取得
                    Category c = new();

                    // Any element met in the outer loop starts a new category; its Title and URL
                    // are read until the closing Select tag.
                    while (reader.Read())
                    {
                        // 取得
                        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Select")
                        {
                            // The category is added only when its closing Select tag is reached; a
                            // missing Title or URL stays null.
                            s_vSelect.Add(c);
                            break;
                        }

                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.Name)
                            {
                                case "Title":
                                    c.Title = Libs.CheckValue(reader.ReadString(), string.Empty);
                                    break;

                                case "URL":
                                    c.URL = Libs.CheckValue(reader.ReadString(), string.Empty);
                                    break;
                            }
                        }
                    }
                }
            }
        }
    }
}
