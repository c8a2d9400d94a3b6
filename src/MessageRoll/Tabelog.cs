/*
 * Builds a table of prefecture and sub-area pages from the Tabelog top page, then turns the user's
 * selected entries into display items, each with a name, text, link and photo. LocalList fills the
 * shared LocalTable and falls back to the 47 fixed prefectures when parsing fails. Access walks
 * that table, and for each entry that isSelect finds in Select it fetches one page, until MaxRolls
 * items are collected. Each page is parsed first as a top-three layout per category (Analyze with
 * Convert), using the bit mask in TabelogType, and otherwise as a plain ranked list (Standard).
 * Backup and isUpdate compare the selection and mask with a saved copy, and WriteXml and ReadXml
 * persist them.
 */
using ControlLibrary;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;
using XmlReader = System.Xml.XmlReader;
using XmlWriter = System.Xml.XmlWriter;
using Canvas = System.Windows.Controls.Canvas;

namespace MessageRoll
{
    /// <summary>
    /// 食べログレビューワー
    /// </summary>
    public class Tabelog : IAccess<Tabelog.Data>
    {
        #region 変数宣言

        /// <summary>URL（食べログランキング）</summary>
        private const string URL = @"https://tabelog.com";

        /// <summary>地方ページ</summary>
        static private Local[] s_vDefault = new Local[]
        {
            new() { szCode = @"hokkaido", szName = @"北海道", type = 1 },
            new() { szCode = @"aomori", szName = @"青森県", type = 2 },
            new() { szCode = @"iwate", szName = @"岩手県", type = 3 },
            new() { szCode = @"miyagi", szName = @"宮城県", type = 4 },
            new() { szCode = @"akita", szName = @"秋田県", type = 5 },
            new() { szCode = @"yamagata", szName = @"山形県", type = 6 },
            new() { szCode = @"fukushima", szName = @"福島県", type = 7 },
            new() { szCode = @"ibaraki", szName = @"茨城県", type = 8 },
            new() { szCode = @"tochigi", szName = @"栃木県", type = 9 },
            new() { szCode = @"gunma", szName = @"群馬県", type = 10 },
            new() { szCode = @"saitama", szName = @"埼玉県", type = 11 },
            new() { szCode = @"chiba", szName = @"千葉県", type = 12 },
            new() { szCode = @"tokyo", szName = @"東京都", type = 13 },
            new() { szCode = @"kanagawa", szName = @"神奈川県", type = 14 },
            new() { szCode = @"niigata", szName = @"新潟県", type = 15 },
            new() { szCode = @"toyama", szName = @"富山県", type = 16 },
            new() { szCode = @"ishikawa", szName = @"石川県", type = 17 },
            new() { szCode = @"fukui", szName = @"福井県", type = 18 },
            new() { szCode = @"yamanashi", szName = @"山梨県", type = 19 },
            new() { szCode = @"nagano", szName = @"長野県", type = 20 },
            new() { szCode = @"gifu", szName = @"岐阜県", type = 21 },
            new() { szCode = @"shizuoka", szName = @"静岡県", type = 22 },
            new() { szCode = @"aichi", szName = @"愛知県", type = 23 },
            new() { szCode = @"mie", szName = @"三重県", type = 24 },
            new() { szCode = @"shiga", szName = @"滋賀県", type = 25 },
            new() { szCode = @"kyoto", szName = @"京都府", type = 26 },
            new() { szCode = @"osaka", szName = @"大阪府", type = 27 },
            new() { szCode = @"hyogo", szName = @"兵庫県", type = 28 },
            new() { szCode = @"nara", szName = @"奈良県", type = 29 },
            new() { szCode = @"wakayama", szName = @"和歌山県", type = 30 },
            new() { szCode = @"tottori", szName = @"鳥取県", type = 31 },
            new() { szCode = @"shimane", szName = @"島根県", type = 32 },
            new() { szCode = @"okayama", szName = @"岡山県", type = 33 },
            new() { szCode = @"hiroshima", szName = @"広島県", type = 34 },
            new() { szCode = @"yamaguchi", szName = @"山口県", type = 35 },
            new() { szCode = @"tokushima", szName = @"徳島県", type = 36 },
            new() { szCode = @"kagawa", szName = @"香川県", type = 37 },
            new() { szCode = @"ehime", szName = @"愛媛県", type = 38 },
            new() { szCode = @"kochi", szName = @"高知県", type = 39 },
            new() { szCode = @"fukuoka", szName = @"福岡県", type = 40 },
            new() { szCode = @"saga", szName = @"佐賀県", type = 41 },
            new() { szCode = @"nagasaki", szName = @"長崎県", type = 42 },
            new() { szCode = @"kumamoto", szName = @"熊本県", type = 43 },
            new() { szCode = @"oita", szName = @"大分県", type = 44 },
            new() { szCode = @"miyazaki", szName = @"宮崎県", type = 45 },
            new() { szCode = @"kagoshima", szName = @"鹿児島県", type = 46 },
            new() { szCode = @"okinawa", szName = @"沖縄県", type = 47 }
        };

        /// <summary>地方ページテーブル</summary>
        static private List<Local> s_vLocal = new();

        /// <summary>選択中のリスト</summary>
        static private List<Local> s_vSelect = new();

        /// <summary>種類のリスト</summary>
        static private string[] s_vBlock = new string[]
        {
            "レストラン",
            "ランチ",
            "居酒屋",
            "焼肉"
        };

        /// <summary>
        /// 種別チェック（初期値）
        /// </summary>
        public static int TabelogType { get; set; } = -1;

        /// <summary>
        /// 種別チェック（保存）
        /// </summary>
        static private int s_BackType = 0;

        /// <summary>
        /// 最新表示バックアップ
        /// </summary>
        private static List<Local> s_vBackup = new();

        public static int Tabelog1 = 0x_2000;

        public static int Tabelog2 = 0;

        #endregion

        #region タブレット用（テーブル）

        /// <summary>
        /// 国リストテーブル
        /// </summary>
        public static Local[] Default => s_vDefault;

        /// <summary>
        /// 国リストテーブル
        /// </summary>
        public static List<Local> LocalTable => s_vLocal;

        /// <summary>
        /// 選択リスト
        /// </summary>
        public static List<Local> Select => s_vSelect;

        /// <summary>
        /// 国ページを入手
        /// </summary>
        public static async Task LocalList()
        {
            //-------------------------------------
            // 初期値を登録。（食べログのカテゴリ）
            //-------------------------------------
            var ls = new List<Local>(s_vDefault);

            //-------------------------------------
            // 国ページを入手して、国リストにセット
            //-------------------------------------
            try
            {
                // The text between the two markers holds the area links. It is cut into blocks at
                // each closing div, and each block is cut at each "/a>" so that one link is read
                // from each fragment. Within a block, the first link decides the prefecture and
                // the links after it become its sub-areas.
                var result = await Libs.Http.GetStringAsync(URL);

                // If either marker is missing, the defaults are used as on a failed fetch.
                if (Libs.GetText(out var text, result, @"rsttop-area-search__pref-container", @"rsttop-area-search__morelink"))
                {
                    string code = string.Empty;
                    int type;

                    // Blocks are independent: nothing read in one block carries into the next,
                    // because the per-block state is reset below.
                    string[] dts = text.Split(new string[] { @"</div>" }, StringSplitOptions.None);

                    foreach (var da in dts)
                    {
                        // count numbers the links read in this block. code and type are cleared so
                        // that sub-area links never take a prefecture found in an earlier block.
                        int count = 0;
                        string name = string.Empty;
                        code = string.Empty;
                        string city = string.Empty;
                        type = 0;

                        string[] cds = da.Split(new string[] { @"/a>" }, StringSplitOptions.None);

                        foreach (var cd in cds)
                        {
                            // The text from href=" to the next '<' holds the address, a quote
                            // followed by '>', and the link text. Fragments without that pair are
                            // skipped and do not advance count.
                            if (Libs.GetText(out string str, cd, @"href=""", @"<"))
                            {
                                int pos = str.IndexOf(@""">");

                                if (0 <= pos)
                                {
                                    // name is the link text after the quote and '>'. str is cut
                                    // back to the bare address.
                                    name = str.Substring(pos + 2);
                                    str = str.Substring(0, pos);

                                    //--------------------------------
                                    // 詳細ページローカルのアドレス取得
                                    // http://tabelog.com/***

                                    count++;

                                    // From the third link on, a block whose prefecture is known
                                    // yields sub-area entries numbered by link position (3, 4,
                                    // ...), and that number also fixes their sort order. The
                                    // second link reaches neither branch and is skipped.
                                    if ((2 < count) && (0 < type))
                                    {
                                        pos = URL.Length + code.Length + 2;

                                        s_vLocal.Add(new Local { szCode = code, szCity = str.Substring(pos), szName = name, type = type, no = count });
                                    }
                                    else
                                    {
                                        //------------------------------
                                        // 地方ページローカルのアドレス取得

                                        if (count == 1 && URL.Length < str.Length && Libs.GetText(out var code2, str, @"https://tabelog.com/", @"/"))
                                        {
                                            // Only codes that appear in the fixed prefecture table
                                            // are accepted, so the heading takes its display name
                                            // and type from that table. An unknown code leaves
                                            // type at 0, and the block's later links are then
                                            // dropped.
                                            var result2 = ls.Find((v) => v.szCode.Equals(code2));

                                            if (result2 != null)
                                            {
                                                // The prefecture's code and type are kept for this
                                                // block's later links. A heading entry with no 0 and
                                                // an empty city is added; Access fetches the
                                                // prefecture top page for entries like this.
                                                code = result2.szCode;

                                                type = result2.type;
                                                // 見出し
                                                s_vLocal.Add(new Local { szCode = result2.szCode, szCity = string.Empty, szName = @"--- " + result2.szName + @" ---", type = result2.type, no = 0 });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // In the fallback, every entry has no 0 and no city assigned, so each one acts
                    // as a prefecture heading.
                    s_vLocal = new List<Local>(s_vDefault);
                }

                //-------------------------------------
                // 並び替え
                //-------------------------------------
                s_vLocal.Sort((a, b) =>
                {
                    // Entries sort by type, which is the prefecture order 1 to 47, and then by no.
                    // Each heading (no 0) therefore precedes its sub-areas, which keep their page
                    // order. In the fixed fallback every type differs and no is always 0.
                    if (a.type != b.type)
                    {
                        return a.type.CompareTo(b.type);
                    }

                    return a.no.CompareTo(b.no);
                });
            }
            catch (Exception)
            {
                //---------------------
                // 国ページ解析失敗処理
                //---------------------
                s_vLocal = new List<Local>(s_vDefault);
            }
        }

        /// <summary>
        /// 選択中か？
        /// </summary>
        /// <param name="s">選択地方</param>
        /// <returns>contain : True、 not contain : False</returns>
        public static bool isSelect(Local s)
        {
            // Matching uses the code plus the kind of entry. Two headings (no 0) match on code
            // alone, two sub-areas match only if the city also agrees, and a heading never matches
            // a sub-area. Any no above zero counts the same, so selections restored by ReadXml (no
            // 1) still match table entries numbered 3 and up. An empty selection never matches.
            return 0 <= s_vSelect.FindIndex(n => (n.szCode == s.szCode) && ((0 == n.no && 0 == s.no) || (n.no != 0 && s.no != 0 && n.szCity.Equals(s.szCity))));
        }

        /// <summary>
        /// 保存処理
        /// （最新レビュー呼出時キャンセルされたら復元処理する登録）
        /// </summary>
        public static void Backup()
        {
            //-------------------------------------
            // チェック項目バックアップ
            //-------------------------------------
            s_BackType = TabelogType;

            //-------------------------------------
            // 選択地方バックアップ
            //-------------------------------------
            s_vBackup = new List<Local>(s_vSelect);
        }

        /// <summary>
        /// 最新表示の復元用チェック
        /// （保存時と種別・選択地方が異なるか）
        /// </summary>
        public static bool isUpdate()
        {
            // A different count or a different category mask counts as a change without checking
            // any entries.
            if (s_vBackup.Count != s_vSelect.Count || s_BackType != TabelogType)
            {
                return true;
            }

            // Otherwise, every saved entry must still match something in the current selection
            // under the isSelect rule.
            foreach (var b in s_vBackup)
            {
                if (!isSelect(b))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region ローラー取得用

        /// <summary>
        /// 選択地方のランキングを取り出す
        /// </summary>
        /// <param name="main">メインウインドウポインタ</param>
        /// <returns>非同期処理ワーク</returns>
        public virtual async Task<List<Data>> Access(MainWindow main)
        {
            // The loop walks the table, not the selection, so results arrive in table sort order,
            // and a selected entry that is absent from the table is never fetched.
            List<Data> vData = new();
            bool stop = false;

            foreach (var m in s_vLocal)
            {
                if (isSelect(m))
                {
                    string path = 0 == m.no ? @"https://tabelog.com/" + m.szCode + @"/" : $@"{URL}/{m.szCode}/{m.szCity}";
                    List<Data>? dt = await RequestAsync(path, m.szName, main);

                    // null means the fetch or both parsers failed; that entry adds nothing and the
                    // walk goes on.
                    if (dt != null)
                    {
                        foreach (var n in dt)
                        {
                            vData.Add(n);
                            // The cap applies across all pages. Once vData holds MaxRolls items
                            // both loops end, and the remaining items of the current page are
                            // dropped.
                            stop = Properties.Settings.Default.MaxRolls <= vData.Count;

                            if (stop)
                            {
                                break;
                            }
                        }
                    }
                }

                if (stop)
                {
                    break;
                }
            }

            return vData;
        }

        /// <summary>
        /// 表示最新のデータを取得
        /// </summary>
        /// <param name="url">受信先</param>
        /// <param name="name">項目先頭スペース区切りの接続情報</param>
        /// <returns>通信取得ページ</returns>
        private async Task<List<Data>?> RequestAsync(string url, string name, MainWindow main)
        {
            // Returns null when the page is empty, when both parsers fail, or when any exception
            // is thrown while fetching or parsing. Otherwise it returns the items from the parser
            // that succeeded, which may be none.
            List<Data> vData = new();

            try
            {
                var result = await Libs.Http.GetStringAsync(url);

                if (string.IsNullOrEmpty(result))
                {
                    return null;
                }

                // The top-3 layout is tried first, then the ranked-list layout without the
                // top-3 entries read before it failed.
                if (!await Analyze(vData, name, result, main))
                {
                    vData.Clear();
                    if (!await Standard(vData, name, result, main))
                    {
                        //------------------------
                        // 国ページ解析失敗処理
                        //------------------------
                        return null;
                    }
                }

                return vData;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// 解析方式
        /// </summary>
        /// <param name="vData">格納位置</param>
        /// <param name="strName">名称</param>
        /// <param name="strData">参照元</param>
        /// <param name="main">メインウインドウポインタ</param>
        /// <returns>非同期処理ワーク</returns>
        private async Task<bool> Analyze(List<Data> vData, string strName, string strData, MainWindow main)
        {
            // TabelogType is a bit mask over the four s_vBlock categories, and bit i set means
            // category i is read. Its default of -1 has every bit set, so all four are read.
            // Example: 5 (binary 101) reads the first and third categories.
            int nType = TabelogType;

            // Each pass consumes the next top-three list marker even when its bit is clear, so the
            // i-th marker on the page belongs to category i. If any of the four markers is
            // missing, the whole layout is rejected.
            for (int i = 0; i < 4; i++)
            {
                if (main.isCancel)
                {
                    // A cancel reports failure. Standard then sees the same flag and fails too, so
                    // the page yields null.
                    return false;
                }

                //-------------------------------------
                // ３件の詳細等、取得
                //-------------------------------------
                int pos = strData.IndexOf(@"class=""areatop-top3__rst-list clearfix""");
                // 39 is the length of the marker just searched, so the next search starts after
                // it. A page without the marker is not this layout.
                if (pos < 0)
                {
                    return false;
                }
                strData = strData.Substring(pos + 39);

                //-------------------------------------
                // ３件分の写真付(Rank-1)
                //-------------------------------------
                if ((nType & (1 << i)) != 0)
                {
                    // Each of the three items is the text from the item marker up to its "</li>".
                    // A missing item rejects the whole layout, while a Convert failure drops only
                    // that one item.
                    if (!Libs.GetText(out var text, strData, @"class=""areatop-top3__rst-item""", "</li>"))
                    {
                        return false;
                    }

                    pos = strData.IndexOf(@"class=""areatop-top3__rst-item""");
                    // 30 is the length of the item marker, so the next search for it starts past
                    // the item just read.
                    strData = strData.Substring(pos + 30);

                    // The rank prefix goes into szInfo first, and Convert appends to it. szName
                    // pairs the area name with category i.
                    Data dt1 = new()
                    {
                        szInfo = @"１位：",
                        szName = strName + @"　" + s_vBlock[i]
                    };

                    if (await Convert(dt1, text, main))
                    {
                        vData.Add(dt1);
                    }

                    // 2/3記事の分割
                    if (!Libs.GetText(out text, strData, @"class=""areatop-top3__rst-item""", "</li>"))
                    {
                        return false;
                    }

                    pos = strData.IndexOf(@"class=""areatop-top3__rst-item""");
                    strData = strData.Substring(pos + 30);

                    Data dt2 = new()
                    {
                        szInfo = @"２位：",
                        szName = strName + @"　" + s_vBlock[i]
                    };

                    if (await Convert(dt2, text, main))
                    {
                        vData.Add(dt2);
                    }

                    if (!Libs.GetText(out text, strData, @"class=""areatop-top3__rst-item""", "</li>"))
                    {
                        return false;
                    }

                    pos = strData.IndexOf(@"class=""areatop-top3__rst-item""");
                    strData = strData.Substring(pos + 30);

                    Data dt3 = new()
                    {
                        szInfo = @"３位：",
                        szName = strName + @"　" + s_vBlock[i]
                    };

                    if (await Convert(dt3, text, main))
                    {
                        vData.Add(dt3);
                    }
                }
            }

            // Returns true even if every Convert call failed, so in that case an empty list is
            // returned and Standard is never tried.
            return true;
        }

        /// <summary>
        /// 解析方式
        /// </summary>
        /// <param name="vData">格納位置</param>
        /// <param name="strName">名称</param>
        /// <param name="strData">参照元</param>
        /// <param name="main">メインウインドウポインタ</param>
        /// <returns>非同期処理ワーク</returns>
        private async Task<bool> Standard(List<Data> vData, string strName, string strData, MainWindow main)
        {
            // Each piece after a split on the name wrapper is searched on its own for rating,
            // genre, link and image. Pieces that lack any required field are skipped.
            string[] vs = strData.Split(new string[] { @"list-rst__rst-name-wrap" }, StringSplitOptions.None);
            int count = 0;

            foreach (var dt in vs)
            {
                // A cancel makes RequestAsync return null, and any items gathered so far are
                // discarded.
                if (main.isCancel)
                {
                    return false;
                }

                // The rating is required. The text between the marker and "</span>" is used as it
                // is.
                if (Libs.GetText(out string text, dt, @"list-rst__rating-val"">", "</span>"))
                {
                    string score = text;
                    string article, page;

                    // The genre text is required. Markup is stripped, and the optional PR title is
                    // appended on a second line.
                    if (Libs.GetText(out text, dt, @"list-rst__area-genre cpy-area-genre"">", "</div"))
                    {
                        string strArticle = RemoveTags(text.Trim());

                        if (Libs.GetText(out text, dt, @"list-rst__pr-title cpy-pr-title"">", "</p"))
                        {
                            strArticle += "\n" + RemoveTags(text.Trim());
                        }

                        if (Libs.GetText(out text, dt, @"href=""", "</a>"))
                        {
                            // As in LocalList, the href text splits at the quote followed by '>'
                            // into the address (page) and the link text (article).
                            int pos = text.IndexOf(@""">");

                            if (0 <= pos)
                            {
                                page = text.Substring(0, pos);
                                article = text.Substring(pos + 2);

                                // The image address is required, and its download is awaited
                                // before the item is added.
                                if (Libs.GetText(out var icon, dt, @"data-original=""", @""""))
                                {
                                    // szName holds only the area name, without a category. szInfo
                                    // holds the link text, the genre lines and the score on
                                    // separate lines.
                                    Data d1 = new Data()
                                    {
                                        szName = strName,
                                        szInfo = $"{article}\n{strArticle}\n点数：{score}",
                                        Photo = await DownloadImage.Get(icon, main.Dispatcher),
                                        page = page
                                    };

                                    vData.Add(d1);
                                    count++;

                                    // At most three items are taken from one page in this layout.
                                    if (3 <= count)
                                    {
                                        // ３件
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Returns true even when nothing matched, so an empty result is not treated as a
            // failure.
            return true;
        }

        /// <summary>
        /// 文字分離
        /// </summary>
        /// <param name="data">出力</param>
        /// <param name="strData">参照元</param>
        /// <param name="main">メインウインドウポインタ</param>
        /// <returns>非同期処理ワーク</returns>
        private async Task<bool> Convert(Data data, string strData, MainWindow main)
        {
            //-------------------------------------
            // リンクページ取得
            //-------------------------------------
            if (!Libs.GetText(out var text, strData, @"href=""", @""""))
            {
                return false;
            }

            // Every field is searched from the start of the item text, in the order link, image,
            // name, genre, second genre, rating. The first missing field returns false and Analyze
            // does not add the item, though page and Photo may already be set on it.
            data.page = text;

            //-------------------------------------
            // 写真取得
            //-------------------------------------
            if (!Libs.GetText(out text, strData, @"img src=""", @""""))
            {
                return false;
            }

            // The photo is downloaded before the text fields are checked, so an item rejected
            // later still costs a download.
            data.Photo = await DownloadImage.Get(text, main.Dispatcher);

            //-------------------------------------
            // 名前取得
            //-------------------------------------
            if (!Libs.GetText(out var name, strData, @"class=""areatop-top3__rst-name"">", "</h3>"))
            {
                return false;
            }

            //-------------------------------------
            // 記事取得
            //-------------------------------------
            if (!Libs.GetText(out var article, strData, @"class=""areatop-top3__area-catg"">", "</span>"))
            {
                return false;
            }

            // The text runs up to the first "</span>", so removing "<span>" openings leaves the
            // plain genre text.
            article = article.Replace("<span>", "").Trim();

            //-------------------------------------
            // 記事２取得
            //-------------------------------------
            string key = @"class=""areatop-top3__area-catg-between"">";
            int pos = strData.IndexOf(key);
            // If the key is missing, pos is -1 and target starts at key.Length - 1, which is still
            // a valid offset. The pos check then rejects the item, so no exception occurs.
            string target = strData.Substring(pos + key.Length);

            if (pos < 0 || !Libs.GetText(out var article2, target, "<span>", "</span>"))
            {
                return false;
            }

            article2 = article2.Trim();

            //-------------------------------------
            // 点数取得
            //-------------------------------------
            if (!Libs.GetText(out var num, strData, @"areatop-top3__rating-val"">", "</b>"))
            {
                return false;
            }

            // += keeps the rank prefix set by Analyze. Example: "１位：" followed by the name, then
            // the genre ◆ second genre, then the score line.
            data.szInfo += $"{name}\n{article} ◆{article2}\n点数：{num}";

            return true;
        }

        /// <summary>
        /// 件数チェック
        /// </summary>
        /// <param name="win">自身のアドレス</param>
        /// <param name="local">マスターの件数</param>
        /// <param name="type">チェック項目</param>
        /// <returns>True：最大表示数より下、False：最大表示数を超える</returns>
        public static bool CheckCount(Window win, int local, int type)
        {
            //-------------------------------------
            // (トップページ表示)地方数×表示数
            // (体験レビュー　表示)表示数のみ
            //-------------------------------------
            int ncount = local;
            // ntype counts the set bits among the four category bits, so a type of -1 counts 4 and
            // a type of 0 counts 0.
            int ntype = 0;

            for (int i = 0; i < 4; i++)
            {
                if ((type & (1 << i)) != 0)
                {
                    ntype++;
                }
            }

            // Example: 3 areas and type 5 (two bits) give 6 rows. With MaxRolls at 5, dif is 1 and
            // the user is asked. Yes raises MaxRolls to 6 and returns true; No returns false. A
            // type of 0 gives 0 rows and always passes.
            ncount *= ntype;

            if (ncount <= Properties.Settings.Default.MaxRolls)
            {
                return true;
            }

            int dif = ncount - Properties.Settings.Default.MaxRolls;
            if (MessageBoxResult.Yes == MsgBox.Show(win, $"表示数が {dif}不足しています。追加しますか？", win.Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation))
            {
                //-------------------------------------
                // デフォルト変更
                //-------------------------------------
                Properties.Settings.Default.MaxRolls = ncount;

                // The new maximum is assigned here but not saved.
                return true;
            }

            return false;
        }

        #endregion

        #region ファイル入出力

        /// <summary>
        /// 保存処理
        /// </summary>
        /// <param name="writer">ストリーム</param>
        public static void WriteXml(XmlWriter writer)
        {
            //-------------------------------------
            // ローラー内容
            //-------------------------------------
            writer.WriteStartElement("Tabelog");

            // Written as a decimal number; ReadXml reads it back into TabelogType.
            writer.WriteElementString("TabelogType", $"{TabelogType}");

            //-------------------------------------
            // 選択中の地方
            //-------------------------------------
            foreach (var m in s_vSelect)
            {
                // Only code and city are stored. ReadXml rebuilds no as 0 for an empty city and 1
                // otherwise, which is enough for isSelect to tell a heading from a sub-area.
                writer.WriteStartElement(@"Select");

                writer.WriteElementString("Code", m.szCode);
                writer.WriteElementString("City", m.szCity);

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// 復元処理
        /// </summary>
        /// <param name="reader">ストリーム</param>
        public static void ReadXml(XmlReader reader)
        {
            // The selection is replaced, not merged. TabelogType keeps its current value when its
            // element is absent.
            s_vSelect.Clear();

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Tabelog")
                {
                    break;
                }

                // The loop ends at the closing Tabelog tag, so reading stays inside this block.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if ("TabelogType" == reader.Name)
                    {
                        TabelogType = Libs.CheckValue(reader.ReadString(), TabelogType);
                    }
                    // 検索地方の取得 2024/05/16
                    else
                    {
                        // Every element other than TabelogType is taken as a selection block, and
                        // its children are read up to the next closing Select tag.
                        Local localSave = new();

                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Select")
                            {
                                // A missing or empty City makes the entry a heading (no 0);
                                // anything else makes it a sub-area (no 1).
                                localSave.no = string.IsNullOrEmpty(localSave.szCity) ? 0 : 1;

                                s_vSelect.Add(localSave);
                                break;
                            }

                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                switch (reader.Name)
                                {
                                    // Code and City may appear in either order, and any other
                                    // child elements are ignored.
                                    case "Code": localSave.szCode = Libs.CheckValue(reader.ReadString(), string.Empty); break;
                                    case "City": localSave.szCity = Libs.CheckValue(reader.ReadString(), string.Empty); break;
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region 下位ルーチン

        /// <summary>
        /// XMLからタグを除外する
        /// </summary>
        /// <param name="str">元の文字列</param>
        /// <returns>正規表現処理した結果</returns>
        internal static string RemoveTags(string str)
        {
            // Text without '<' is returned unchanged, without running the regex.
            if (str.IndexOf('<') < 0)
            {
                return str;
            }

            // This removes everything from each '<' to the next '>'. Entities such as &amp; are
            // left unchanged.
            return Regex.Replace(str, @"<[^>]*>", "");
        }

        #endregion

        #region 構造体

        /// <summary>
        /// 表示リスト
        /// </summary>
        public class Data
        {
            /// <summary>
            /// Area name, with the category appended in the top-three layout.
            /// </summary>
            public string? szName;              // タイトル
            /// <summary>
            /// Rank prefix plus name, genre and score, or link text, genre and score, separated by
            /// line breaks.
            /// </summary>
            public string? szInfo;              // 文書記事
            /// <summary>
            /// Restaurant page address taken from the href.
            /// </summary>
            public string? page;                // リンクページ
            /// <summary>
            /// Image downloaded through DownloadImage; Analyze and Standard wait for it before
            /// adding the item.
            /// </summary>
            public BitmapImage? Photo;          // 写真
        }

        /// <summary>
        /// 地方リスト
        /// </summary>
        public class Local
        {
            /// <summary>
            /// Prefecture code as it appears in the site path, matched against the fixed table.
            /// </summary>
            public string szCode;                   // 地方コード
            /// <summary>
            /// Sub-area path after the code. It is empty for headings and unset in fixed fallback
            /// entries. isSelect compares it for sub-areas.
            /// </summary>
            public string szCity;                   // 地方市区町名
            public string szName;                   // 名称
            /// <summary>
            /// Sort key from 1 to 47, taken from the fixed table; 0 while a block's prefecture is
            /// unknown.
            /// </summary>
            public int    type     = 0;             // 種別（都道府県位置）
            /// <summary>
            /// 0 for a prefecture heading. For a sub-area it is the link position in its block (3
            /// and up), or 1 after ReadXml.
            /// </summary>
            public int    no       = 0;             // 地方サブID
        }

        #endregion
    }
}
