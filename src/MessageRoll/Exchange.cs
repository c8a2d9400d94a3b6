/*
 * Turns currency rates read from a finance page into roll lines, each converting an amount between
 * the selected currency and one other currency, plus chart-image entries for certain pairs. Access
 * fetches the page through RequestAsync, and Analyze and Split then write each currency's rate and
 * link into the static currency table. Access walks that table from a per-instance position,
 * formats one line per currency with a rate and calls ChartDisp after each one. The static
 * settings are saved and loaded as XML. Backup followed by isUpdate tells whether those settings
 * changed since the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using ControlLibrary;
using SvgConvert;
using System.Windows.Media.Imaging;
using System.Globalization;
using MessageRoll.Properties;

namespace MessageRoll
{
    /// <summary>
    /// All settings and the currency table are static, so every instance and window shares them;
    /// only the rotation position _nIndex belongs to an instance.
    /// </summary>
    public class Exchange : IAccess<Exchange.Data>
    {
        //-------------------------------------------------------
        // セッティング
        //-------------------------------------------------------
        public static string ExchChart { get; set; } = "5m";
        /// <summary>
        /// Must equal a szKey in the currency table: Check falls back to the first entry otherwise,
        /// and Access returns null while it matches none.
        /// </summary>
        public static string ExchangeName { get; set; } = "JPY";
        /// <summary>
        /// The amount converted on each line; it is in the selected currency when Inverse is set,
        /// otherwise in each compared currency.
        /// </summary>
        public static double Money { get; set; } = 1f;
        public static bool Inverse { get; set; } = false;

        /// <summary>
        /// Serves both as a row of the static currency table and as an output line or chart entry
        /// returned by Access.
        /// </summary>
        public class Data
        {
            /// <summary>
            /// Matched against the currency code found on the page in Split.
            /// </summary>
            public string? key;
            public string? szKey;
            public string? szName;
            public string? szValue;
            public string? link;
            /// <summary>
            /// Culture whose currency format ("C") is used when an amount is shown in this
            /// currency.
            /// </summary>
            public int lcid;
            /// <summary>
            /// Rate read from the page; 0 means the page gave no rate, and such rows are skipped by
            /// Access.
            /// </summary>
            public double value;
            public BitmapSource? image;
        }
        /// <summary>
        /// Snapshot of the four settings, written by Backup and compared by isUpdate.
        /// </summary>
        private static double backMoney = 0;
        private static bool backInverse = false;
        private static string backExchChart = string.Empty;
        private static string backExchangeName = string.Empty;
        public static bool isUpdate()
        {
            // Before the first Backup the snapshot holds 0, false and empty strings, so this
            // returns true with the default settings.
            return backMoney != Money || backInverse != Inverse || backExchChart != ExchChart || backExchangeName != ExchangeName;
        }
        public static void Backup()
        {
            backMoney = Money;
            backInverse = Inverse;
            backExchChart = ExchChart;
            backExchangeName = ExchangeName;
        }
     
        /// <summary>
        /// A display name for a chart period, and the time code sent with the chart image request.
        /// </summary>
        public class Chart
        {
            public string? szName;
            public string? szTime;
        }
        /// <summary>
        /// The first entry has an empty time code, which ChartDisp treats as showing no chart.
        /// </summary>
        private static Chart[] s_exCharts = [
           new Chart { szName = "表示しない", szTime = "" },
           new Chart { szName = "１分足", szTime = "1m" },
           new Chart { szName = "５分足", szTime = "5m" },
           new Chart { szName = "１５分足", szTime = "15m" },
           new Chart { szName = "３０分足", szTime = "30m" },
           new Chart { szName = "１時間足", szTime = "60m" },
           new Chart { szName = "日足", szTime = "1d" },
           new Chart { szName = "週足", szTime = "1w" },
           new Chart { szName = "月足", szTime = "1M" }
        ];
        /// <summary>
        /// Order here is the rotation order of Access. Split writes rates and links into these
        /// shared rows, and entry 0 gets a fixed rate of 1.
        /// </summary>
        private static Data[] s_exNames = [
            new Data {key = "jp", szKey= "JPY", lcid = 1041, szName = $"日本・円" },        
            new Data {key = "us", szKey= "USD", lcid = 1033, szName = $"アメリカ・ドル" },
            new Data {key = "eu", szKey= "EUR", lcid = 1031, szName = $"欧州・ユーロ" },
            new Data {key = "br", szKey= "BRL", lcid = 1046, szName = $"ブラジル・レアル" },
            new Data {key = "au", szKey= "AUD", lcid = 3081, szName = $"オーストラリア・ドル" },
            new Data {key = "cn", szKey= "CNY", lcid = 2052, szName = $"中国・元" },
            new Data {key = "gb", szKey= "GBP", lcid = 2057, szName = $"イギリス・ポンド" },
            new Data {key = "kr", szKey= "KRW", lcid = 1042, szName = $"韓国・ウォン" },
            new Data {key = "nz", szKey= "NZD", lcid = 5129, szName = $"ニュージーランド・ドル" },
            new Data {key = "sg", szKey= "SGD", lcid = 4100, szName = $"シンガポール・ドル" },
            new Data {key = "th", szKey= "THB", lcid = 1054, szName = $"タイ・バーツ" },
            new Data {key = "tw", szKey= "TWD", lcid = 1028, szName = $"台湾・ドル" },
            new Data {key = "za", szKey= "ZAR", lcid = 7177, szName = $"南アフリカ・ランド" },
            new Data {key = "ca", szKey= "CAD", lcid = 4105, szName = $"カナダ・ドル" },
            new Data {key = "tr", szKey= "TRY", lcid = 1055, szName = $"トルコ・リラ" },
            new Data {key = "hk", szKey= "HKD", lcid = 3076, szName = $"香港・ドル" },
            new Data {key = "ch", szKey= "CHF", lcid = 2055, szName = $"スイス・フラン" },
            new Data {key = "my", szKey= "MYR", lcid = 1086, szName = $"マレーシア・リンギット" },
            new Data {key = "mx", szKey= "MXN", lcid = 2058, szName = $"メキシコ・ペソ" },
            new Data {key = "ph", szKey= "PHP", lcid = 13321, szName = $"フィリピン・ペソ" },
            new Data {key = "in", szKey= "INR", lcid = 1101, szName = $"インド・ルピー" },
            new Data {key = "id", szKey= "IDR", lcid = 1057, szName = $"インドネシア・ルピア" },
            new Data {key = "ru", szKey= "RUB", lcid = 1049, szName = $"ロシア・ルーブル" },
            new Data {key = "se", szKey= "SEK", lcid = 1053, szName = $"スウェーデン・クローナ" },
            new Data {key = "no", szKey= "NOK", lcid = 1044, szName = $"ノルウェー・クローネ" },
            new Data {key = "dk", szKey= "DKK", lcid = 1030, szName = $"デンマーク・クローネ" },
            new Data {key = "ae", szKey= "AED", lcid = 14337, szName = $"UAE・ディルハム" },
            new Data {key = "cl", szKey= "CLP", lcid = 13322, szName = $"チリ・ペソ" },
            new Data {key = "ve", szKey= "VEF", lcid = 8202, szName = $"ベネズエラ　ボリバル・ソベラノ" },
            new Data {key = "kw", szKey= "KWD", lcid = 13313, szName = $"クウェート・ディナール" },
            new Data {key = "sa", szKey= "SAR", lcid = 1025, szName = $"サウジアラビア・リヤル" },
            new Data {key = "ro", szKey= "RON", lcid = 1048, szName = $"ルーマニア・レウ" },
            new Data {key = "py", szKey= "PYG", lcid = 15370, szName = $"パラグアイ・グァラニ" },
            new Data {key = "eg", szKey= "EGP", lcid = 3073, szName = $"エジプト・ポンド" },
            new Data {key = "co", szKey= "COP", lcid = 9226, szName = $"コロンビア・ペソ" },
            new Data {key = "jd", szKey= "JOD", lcid = 11265, szName = $"ヨルダン・ディナール" },
            new Data {key = "pe", szKey= "PEN", lcid = 10250, szName = $"ペルー・ソル" },
            new Data {key = "lb", szKey= "LBP", lcid = 12289, szName = $"レバノン・ポンド" },
            ];

        /// <summary>
        /// Both properties return the arrays themselves, so a caller's change to an element alters
        /// the shared table.
        /// </summary>
        public static Chart[] Charts { get { return s_exCharts; } }
        public static Data[] Names { get { return s_exNames; } }
        //---------------------------------------------------
        // 変動リセット
        //---------------------------------------------------
        public static void Reset()
        {
            // ループ
            foreach (var main in App.WindowData)
            {
                // 為替
                var ex = main.MessageData!.Find(n => n.Item1 == RollType.Exchange).Item2 as Exchange;
                // Windows without an Exchange entry are skipped; for the others the next Access
                // starts again at the first currency.
                if (ex != null)
                {
                    ex._nIndex = 0;
                }
            }
        }
        //---------------------------------------------------
        // データーアクセス
        //---------------------------------------------------
        private int _nIndex = 0;
        /// <summary>
        /// Emits at most one lap of the table, capped by Settings.Default.MaxRolls, wrapping from
        /// the last currency to the first. Returns null on a failed fetch, an unknown ExchangeName,
        /// a selected currency the page gave no rate for, or cancel.
        /// </summary>
        public virtual async Task<List<Data>?> Access(MainWindow main)
        {
            // 上限値
            int nMax = s_exNames.Count();

            // ヤフー・ファイナンス
            if (!await RequestAsync(main))
            {
                // The fetch threw, returned nothing, or the page did not parse into at least one
                // rate.
                return null;
            }

            // 選択通貨
            var yendata = Array.Find(s_exNames, x => x.szKey == ExchangeName);
            // A rate of 0 here would also make the division below meaningless, so the call gives
            // up.
            if (yendata == null || 0 == yendata.value)
            {
                return null;
            }
            var yen = yendata.value;
            // Culture for showing amounts in the selected currency; cu2 below does the same for
            // the compared currency.
            var cu1 = CultureInfo.GetCultureInfo(yendata.lcid);
            
            List<Data> vData = [];
            // Resumes where the previous call stopped; lap counts every table row visited, skipped
            // or not.
            int n = _nIndex;
            int lap = 0;
            while (true)
            {
                // 中止指示確認
                if (main.isCancel) return null;

                // 末尾まで行ったら先頭まで戻る
                n = (n < nMax) ? n : 0;

                // A whole lap ends the call even when currencies without a rate left it short.
                if (nMax <= lap++) break;

                // 比較通貨
                var cValue = s_exNames[n];

                // A currency the page never listed keeps rate 0 and gets no line.
                if (0 == cValue.value) { ++n; continue; }

                // データー取得
                var en = cValue.value;
                // This gives units of the selected currency per one compared unit. For example,
                // selected USD at 150 and compared EUR at 160 gives 160/150 ≈ 1.0667.
                double value = en / yen;
                // GetCultureInfo throws for an identifier it does not know, which would end the
                // call with an exception.
                var cu2 = CultureInfo.GetCultureInfo(cValue.lcid);
                Data data = new()
                {
                    szKey = cValue.szKey,
                    link = cValue.link
                };
                // With Money 100 and a ratio of 1.0667, Inverse gives 100 / 1.0667 = 93.75 shown
                // in the compared currency; otherwise 100 × 1.0667 = 106.67 shown in the selected
                // currency.
                if (Inverse)
                {
                    // 通貨計算
                    value = Money / value;

                    // データー切り出し
                    decimal result = Convert.ToDecimal(value);
                    data.szName = Convert.ToDecimal(Money).ToString("C", cu1) + " " + yendata.szName;
                    data.szValue = result.ToString("C", cu2) + " " + cValue.szName;
                }
                else
                {
                    // 通貨計算
                    value *= Money;

                    // データー切り出し
                    decimal result = Convert.ToDecimal(value);
                    data.szName = Convert.ToDecimal(Money).ToString("C", cu2) + " " + cValue.szName;
                    data.szValue = result.ToString("C", cu1) + " " + yendata.szName;
                }
                // The selected currency's own line is added and counted too, and is removed only
                // after the loop.
                vData.Add(data);

                // チャート作成
                await ChartDisp(vData, cValue, yendata, main);

                // 残りカウント
                if ((nMax <= vData.Count) || (Settings.Default.MaxRolls <= vData.Count))
                {
                    // 次回開始世部分を記憶し関数終了
                    _nIndex = ((n + 1) < nMax) ? n + 1 : 0;
                    // For example, _nIndex 5, MaxRolls 3, all rates present and no charts: rows 5,
                    // 6 and 7 are added and _nIndex becomes 8. Leaving by the lap check instead
                    // keeps _nIndex, so the next call starts at the same row.
                    break;
                }

                // 次の通貨へ
                ++n;
            } 

            // 選択通貨を削除
            vData.RemoveAll(x => x.szKey == ExchangeName);
            // Because the selected line is removed after counting, the list can be shorter than
            // the cap, and it can be empty.
            return vData;
        }
        //---------------------------------------------------
        // チャート
        //---------------------------------------------------
        private async Task ChartDisp(List<Data> vData, Data cVal, Data selVal, MainWindow main)
        {
            // 時間間隔がなければ終了
            if (string.IsNullOrEmpty(ExchChart)) return;

            // 通貨コードを作成
            string chartTime = ExchChart!;
            // The compared code comes first: compared USD with selected JPY gives "USDJPY", which
            // has a chart, while selected USD with compared JPY gives "JPYUSD", which has none.
            string code = cVal.szKey + selVal.szKey;
            switch (code)
            {
                case "USDJPY":
                case "AUDJPY":
                case "GBPJPY":
                case "EURJPY":
                case "NZDJPY":
                case "ZARJPY":
                case "CADJPY":
                case "CHFJPY":
                case "EURUSD":
                case "GBPUSD":
                case "AUDUSD":
                case "NZDUSD":
                case "EURAUD":
                case "EURGBP":
                case "USDCHF":
                case "GBPCHF":
                case "EURCHF":
                    {
                        // 画像URL
                        string url = "https://finance.yahoo.co.jp/chart-image-proxy/ex/v1/common/chart/image?code=" + code + "%3DFX&chartSize=200x100&timeFrame=" + chartTime;

                        // サイズ
                        var cParam = new ImageSvg.ConvParam() { width = (int)(200 * Settings.Default.ImgSize), height = (int)(100 * Settings.Default.ImgSize) };

                        // URLからグラフ画像を取得
                        var image = await Stock.GetImageGraph(url, cParam);

                        // 画質
                        image = Stock.CreateImage(image, main.Resolution);
                        // The entry reuses the compared currency's key and names and carries the
                        // image; with ImgSize 1.5 the requested picture is 300×100 scaled to
                        // 300×150.
                        Data data = new()
                        {
                            szKey = cVal.szKey,
                            link = cVal.link,
                            szName = cVal.szName,
                            lcid = selVal.lcid,
                            szValue = selVal.szName,
                            value = cVal.value / selVal.value,
                            image = image
                        };
                        vData.Add(data);
                        break;
                    }
            }
        }
        //-------------------------------------------------------
        // ☆Yahooファイナンスにアクセス
        //-------------------------------------------------------
        private async Task<bool> RequestAsync(MainWindow main)
        {
            // URL
            string url = "https://finance.yahoo.co.jp/fx/convert?bid=1&base=JPY&counter=USD";

            // ストリーム情報の取得
            try
            {
                // Any exception from the request or parsing is swallowed and reported as false.
                var strResult = await Libs.Http.GetStringAsync(url);
                if (string.IsNullOrEmpty(strResult)) return false;
                if (Analyze(strResult, main)) return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        //-------------------------------------------------------
        // 分析
        //-------------------------------------------------------
        private bool Analyze(
            string strHTML,     // URLから帰ってきたページ内容
            MainWindow main
            )
        {
            // The marker includes an escaped quote, so it is found in text that holds the data as
            // an escaped string.
            int ns = strHTML.IndexOf("\"currencyRateList\\\"");
            if (ns < 0) return false;
            string? strData;
            // Takes the text from the first "[" after the marker up to the "contentsProvider" key.
            if (!Libs.GetText(out strData, strHTML[ns..], "[", "\"contentsProvider"))
            {
                return false;
            }

            string[] vData = strData.Split(["]"], StringSplitOptions.RemoveEmptyEntries);
            // Fewer than three pieces is treated as a layout the parser does not know; the first
            // piece is the body of the rate list.
            if (vData.Length < 3)
            {
                return false;
            }
            return Split(vData[0], main);
        }
        //-------------------------------------------------------
        // 分割
        //-------------------------------------------------------
        private bool Split(string table, MainWindow main)
        {
            // } で切り分ける
            string[] texts = table.Split(["}"], StringSplitOptions.RemoveEmptyEntries);

            // 固定
            s_exNames[0].link = "https://finance.yahoo.co.jp/fx/";
            // The first currency is set by hand before parsing, so it has a rate even if the page
            // does not list it.
            s_exNames[0].value = 1;

            // 変換テーブル
            int count = 0;
            // Each piece cut at "}" is expected to hold one currency's code, bid and link.
            foreach (string m in texts)
            {
                // 中止指示確認
                if (main.isCancel) return false;

                // コード
                if (Libs.GetText(out string? key, m, "Code\\\":\\\"", "\\\""))
                {
                    // 価値
                    if (Libs.GetText(out string? bidText, m, "\"bid\\\":\\\"", "\\\""))
                    {
                        // リンク
                        if (Libs.GetText(out string? link, m, "\"link\\\":\\\"", "\\\""))
                        {
                            // 数値変換
                            if (double.TryParse(bidText, out double bid))
                            {
                                // The code is compared with the table's key field; codes not in
                                // the table are ignored. Rates are not cleared between fetches, so
                                // a currency absent from a later page keeps its earlier rate.
                                int n = Array.FindIndex(s_exNames, 0, x => key == x.key);
                                if (0 <= n)
                                {
                                    s_exNames[n].link = link;
                                    s_exNames[n].value = bid;
                                    ++count;
                                }
                            }
                        }
                    }
                }
            }
            // Succeeds when at least one currency in the table received a rate.
            return 0 < count;
        }
        //-------------------------------------------------------
        // 保存
        //-------------------------------------------------------
        public static void WriteXml(XmlWriter writer)
        {
            // 開始
            writer.WriteStartElement("Exchange");
            // Values are written with the current culture's default text form through string
            // interpolation.
            writer.WriteElementString("Money", $"{Money}");
            writer.WriteElementString("Inverse", $"{Inverse}");
            writer.WriteElementString("ExchChart", ExchChart);
            writer.WriteElementString("ExchangeName", ExchangeName);

            // 閉終
            writer.WriteEndElement();
        }
        //-------------------------------------------------------
        // 読み込み
        //-------------------------------------------------------
        public static void ReadXml(XmlReader reader)
        {
            // Reads until the Exchange end tag or the end of input; element names not in the
            // switch are skipped.
            while (reader.Read())
            {
                // 正常終了
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Exchange")
                {
                    break;
                }

                // データー
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Money":
                            Money = Libs.CheckValue(reader.ReadString(), Money);
                            break;

                        case "Inverse":
                            Inverse = Libs.CheckValue(reader.ReadString(), Inverse);
                            break;

                        case "ExchChart":
                            ExchChart = Libs.CheckValue(reader.ReadString(), ExchChart);
                            break;

                        case "ExchangeName":
                            ExchangeName = Libs.CheckValue(reader.ReadString(), ExchangeName);
                            break;
                    }
                }
            }
        }
        //---------------------------------------------------
        // デフォルト値へ
        //---------------------------------------------------
        public static void Check()
        {
            // Keeps ExchangeName usable by Access: an unknown code falls back to the first entry's
            // key.
            var n = Array.FindIndex(s_exNames, c => c.szKey == ExchangeName);
            if (n < 0)
            {
                ExchangeName = s_exNames[0].szKey;
            }
        }
        //---------------------------------------------------
        // キー取得
        //---------------------------------------------------
        public static string GetExchangeName(string name)
        {
            // Looks up by display name; an unknown name gives "JPY".
            var n = Array.Find(s_exNames, d => d.szName == name);
            if (n != null) return n.szKey;
            return "JPY";
        }
        //---------------------------------------------------
        // チャートタイプ
        //---------------------------------------------------
        public static void SetChartType(string? name)
        {
            // A name not in the chart list sets ExchChart to null, which ChartDisp treats like an
            // empty time code and shows no chart.
            ExchChart = Array.Find(s_exCharts, c => c.szName == name)?.szTime;
        }
    }
}
