/*
 * Collects posts for a keyword from Yahoo! JAPAN realtime search pages and hands them out in
 * batches of at most MaxRolls. The search settings (KeyWord, WordMode and the word history) and
 * the trend ranking are static and shared, while each instance owns a buffer of fetched posts that
 * have not been shown yet. Access first refreshes the trend list, then tops the buffer up by
 * scraping search results for the keyword or for every history word, then takes items from the
 * front of the buffer. Backup and isUpdate detect a changed mode or keyword, Reset empties every
 * buffer, and WriteXml and ReadXml persist the settings and the history.
 */
using ControlLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Path = System.Windows.Shapes.Path;
using Stretch = System.Windows.Media.Stretch;
using XmlReader = System.Xml.XmlReader;
using XmlWriter = System.Xml.XmlWriter;

namespace MessageRoll
{
    /// <summary>
    /// ツイッターレビューワー
    /// </summary>
    public class Twitter : IAccess<Twitter.Data>
    {
        #region static宣言

        /// <summary>
        /// キーワード
        /// </summary>
        public static string KeyWord { get; set; } = "microsoft";

        /// <summary>
        /// キーワードランキング
        /// </summary>
        private static List<Trend> s_vTrend = new();

        /// <summary>
        /// 検索モード
        /// </summary>
        public static bool WordMode { get; set; } = true;

        /// <summary>
        /// 検索履歴
        /// （ツリーで削除があった場合、逐次に更新処理）
        /// </summary>
        private static List<string> s_vWord = new();

        /// <summary>
        /// 検索モード(バックアウ)
        /// </summary>
        private static bool backMode = false;

        /// <summary>
        /// キーワード(バックアウ)
        /// </summary>
        private static string backWord = string.Empty;

        /// <summary>検索履歴最大数</summary>
        private const int MaxWORD = 20;

        #endregion

        #region フィールド宣言

        /// <summary>
        /// ダブりチェックバッファ
        /// (重複表示防止用。Reset処理でClear)
        /// </summary>
        private List<Data> _vBuffer = new();

        #endregion

        #region 標準メソッド

        /// <summary>
        /// ツイッターレビューワー エントリ
        /// </summary>
        public static void Reset()
        {
            //-----------------------------------------
            // 重複防止、全画面リフレッシュ前クリア処理
            //-----------------------------------------
            foreach (var win in App.WindowData)
            {
                // Each window's Twitter roller, if it has one, drops its buffered posts, so its
                // next Access refills from fresh search results.
                var result = win.MessageData.Find(n => n.Item1 == RollType.Twitter);

                if (result.Item2 is Twitter twi)
                {
                    twi._vBuffer.Clear();
                }
            }
        }

        /// <summary>
        /// キーワードランキング
        /// </summary>
        public static List<Trend> TrendList => s_vTrend;

        /// <summary>
        /// 検索履歴
        /// （初期ポインタ返信用、キーワード変更でチェック）
        /// </summary>
        public static List<string> WordList => s_vWord;

        /// <summary>
        /// 最新表示の復元用チェック
        /// </summary>
        /// <returns>不一致:true、一致:false</returns>
        public static bool isUpdate()
        {
            // Returns true when the mode or the keyword differs from the values saved by the last
            // Backup. The word history is not compared.
            return backMode != WordMode || backWord != KeyWord;
        }

        /// <summary>
        /// 呼出前情報保存
        /// </summary>
        public static void Backup()
        {
            backMode = WordMode;
            backWord = KeyWord;
        }

        /// <summary>
        /// ツイート一時記憶からコピー
        /// </summary>
        public virtual async Task<List<Data>> Access(MainWindow main)
        {
            //----------------------------------------------
            // yahooリアルタイム検索のトレンドを取得
            //----------------------------------------------
            await GetTrend20();

            //----------------------------------------------
            // テキストを破壊しない様に、一時記憶から取出
            //----------------------------------------------
            List<Data> vData = new();

            //----------------------------------------------
            // バッファに溜まっている分を確保する。
            //----------------------------------------------
            bool stop;

            // The buffer is refilled only when it holds fewer than MaxRolls posts, and only by the
            // shortfall. Example: MaxRolls 30 with 10 posts buffered asks for 20 more.
            if (_vBuffer.Count < Properties.Settings.Default.MaxRolls)
            {
                int max = Properties.Settings.Default.MaxRolls - _vBuffer.Count;

                if (WordMode)
                {
                    //--------------------
                    // 検主モード、通常時
                    //--------------------
                    await GetData(_vBuffer, KeyWord, max, main);
                }
                else
                {
                    //---------------------
                    // 全キーワード取得
                    // 均等にマシンガン出力
                    //---------------------
                    // An empty history searches nothing.
                    max = Math.Max(max / Math.Max(WordList.Count, 1), 1);

                    // Example: a shortfall of 20 split over 3 history words gives 6 per word
                    // (integer division), with at least 1 each. The buffer can therefore end up
                    // below MaxRolls, or above it when there are many words.
                    foreach (var w in WordList)
                    {
                        await GetData(_vBuffer, w, max, main);
                    }

                    // ランダムを設定して、シャッフルする
                    _vBuffer = _vBuffer.OrderBy(a => Guid.NewGuid()).ToList();
                }
            }

            //-----------------------------
            // バッファから最大表示数まで取出
            //-----------------------------
            stop = false;

            // Posts are taken from the front until vData holds MaxRolls, then exactly those taken
            // are removed, so unread posts stay buffered for the next call. If the buffer runs out
            // first, all of it is taken and the loop ends on the empty check.
            while (!stop)
            {
                if (_vBuffer.Count <= 0)
                {
                    break;
                }

                int count = 0;

                foreach (var b in _vBuffer)
                {
                    vData.Add(b);

                    count++;
                    if (Properties.Settings.Default.MaxRolls <= vData.Count)
                    {
                        stop = true;
                        break;
                    }
                }

                _vBuffer.RemoveRange(0, count);
            }

            return vData;
        }

        /// <summary>
        /// キーワードのランキング20件を取得
        /// </summary>
        public static async Task GetTrend20()
        {
            // The list is cleared first, so any failure below leaves no trends at all rather than
            // the previous ones.
            s_vTrend.Clear();
            string url = @"https://search.yahoo.co.jp/realtime";

            try
            {
                //----------------------------------------------
                // yahooリアルタイム検索のトレンドを取得
                //----------------------------------------------
                var result = await Libs.Http.GetStringAsync(url);

                if (string.IsNullOrEmpty(result))
                {
                    return;
                }

                // Cutting from the first marker and splitting on it makes each piece after the
                // empty first one a single trend entry.
                string[] keys = new string[] { @"_cl_link:atk;_cl_position:" };
                int pos = result.IndexOf(keys[0]);
                if (pos < 0)
                {
                    return;
                }

                //--------------------------------------------------
                // トレンド毎のブロックに分割
                //--------------------------------------------------
                var sr = result.Substring(pos).Split(keys, StringSplitOptions.None);

                int count = 1;

                foreach (var str in sr)
                {
                    if (Libs.GetText(out var title, str, @"<h1>", "</h1>"))
                    {
                        string word = WebUtility.HtmlDecode(title);

                        // Example: the third accepted entry gets " 3:" (width 2, right-aligned).
                        // count grows only when an entry is added, so ranks stay contiguous across
                        // skipped pieces.
                        string rank = $"{count,2:d}:";
                        int trend = 0;

                        //-------------------------------
                        // rankの解析を追加 2024/04/28
                        //-------------------------------
                        if (Libs.GetText(out var fill, str, @"fill=""", @""""))
                        {
                            // The first fill attribute in the piece sets the change: the first
                            // colour value maps to 1, the second to -1, and anything else to 0.
                            // Trend turns this into a path and a brush.
                            trend = @"#e60013" == fill ? 1 : @"#006621" == fill ? -1 : 0;

                            //--------------------------
                            // リンクジャンプページ追加
                            //--------------------------
                            if (Libs.GetText(out var url2, str, @"<a href=""", @""""))
                            {
                                // An entry needs a title, a fill and a link; a piece missing any
                                // of them is skipped.
                                s_vTrend.Add(new Trend(rank, word, trend, url2));
                                count++;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ツイート一時記憶に更新
        /// </summary>
        private async Task GetData(List<Data> vData, string word, int max, MainWindow main)
        {
            //--------------------
            // キャンセルチェック
            //--------------------
            if (main.isCancel)
            {
                return;
            }

            //---------------------------------
            // ペジネーション対応 2024/05/30
            //---------------------------------
            var url = @"https://search.yahoo.co.jp/realtime/search?p=" + Uri.EscapeDataString(word ?? string.Empty) + @"&ei=UTF-8&ifr=tp_sc";

            // Any exception quietly ends the search for this word. Posts already added to vData
            // stay there.
            try
            {
                //----------------------------------------------
                // yahooリアルタイム検索の新着XMLを取得
                //----------------------------------------------
                var result = await Libs.Http.GetStringAsync(url);

                if (string.IsNullOrEmpty(result))
                {
                    return;
                }

                // Splitting on the post container marker gives one piece per post. Pieces without
                // the icon link are skipped.
                string[] keys = new string[] { @"<div class=""Tweet_TweetContainer" };
                if (result.IndexOf(keys[0]) < 0)
                {
                    return;
                }

                //-------------------------
                // ツイート情報ブロック生成
                //-------------------------
                var els = result.Split(keys, StringSplitOptions.None);
                string tw_icon = "<a class=\"Tweet_icon__";
                int count = 0;

                //--------------------------
                // ツイートタグを切り出し
                //--------------------------
                foreach (var src in els)
                {
                    //--------------------
                    // キャンセルチェック
                    //--------------------
                    if (main.isCancel)
                    {
                        return;
                    }

                    //------------------------
                    // １件のツイート解析処理
                    //------------------------
                    int pos = src.IndexOf(tw_icon);
                    if (0 <= pos)
                    {
                        // pos is an offset into the piece, and each later field is searched in the
                        // text from pos onward.
                        pos += tw_icon.Length;

                        //------------------
                        // ユーザーリンク取出
                        //------------------
                        if (Libs.GetText(out var link, src.Substring(pos), @""" href=""", @""""))
                        {
                            pos += link.Length;

                            //------------
                            // Icon画像取出
                            //------------
                            if (Libs.GetText(out var icon, src.Substring(pos), @"<img src=""", @"""/>"))
                            {
                                // The icon is downloaded before the body and time are checked, so
                                // a post rejected later still costs a download.
                                var photo = await DownloadImage.Get(icon, main.Dispatcher);

                                //-------------------
                                // Bodyタグ位置を探す
                                //-------------------
                                pos += icon.Length;

                                if (Libs.GetText(out var body, src.Substring(pos), @"<div class=""Tweet_bodyWrap__", @"/div>"))
                                {
                                    // ソースコードを整形
                                    pos = body.IndexOf(@">");
                                    // body starts with the rest of the opening div tag. Cutting
                                    // through the first '>' drops that tag, and TrimEnd removes
                                    // the '<' left in front of the "/div>" end marker.
                                    body = body.Substring(pos + 1).TrimEnd('<');

                                    // Body解析
                                    string text = Regex.Replace(body, @"<.*?>", "");

                                    // 時刻の取出
                                    pos += body.Length;
                                    // pos now holds the '>' index within body plus the body
                                    // length, and it then moves to the time marker found in the
                                    // rest of the piece.
                                    pos += src.Substring(pos).IndexOf(@"<time class=""Tweet_time");

                                    // The time text is the first span from '>' to "</a" found
                                    // starting 60 characters past the time marker.
                                    if (Libs.GetText(out var strTime, src.Substring(pos + 60), ">", "</a"))
                                    {
                                        // Tags are stripped before entities are decoded, so an
                                        // encoded "&lt;" in a post survives as literal '<' text.
                                        text = WebUtility.HtmlDecode(text);
                                        text = $"{text}\n{strTime}";

                                        vData.Add(new Data(photo: photo, word: word, text: text, link: link));
                                        count++;

                                        //--------------------------
                                        // 一回の取得件数以上は戻る
                                        //--------------------------
                                        if (max <= count)
                                        {
                                            // max caps the posts taken for one word per call, and
                                            // the rest of the page is discarded.
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region ファイル入出

        /// <summary>
        /// ツイッター設定保存処理
        /// </summary>
        public static void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Twitter");

            // The bool is written as "True" or "False" and read back through Libs.CheckValue.
            writer.WriteElementString("WordMode", $"{WordMode}");
            writer.WriteElementString("KeyWord", KeyWord);

            writer.WriteStartElement("WordMRU");

            // 検索履歴は最大数まで保存
            int count = 1;
            foreach (var str in s_vWord)
            {
                writer.WriteElementString("Word", str);
                // count is compared before it is incremented, so exactly the first MaxWORD words
                // are written: after the 20th, 20 <= 20 breaks.
                if (MaxWORD <= count++)
                {
                    break;
                }
            }

            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// ツイッター設定復元処理
        /// </summary>
        public static void ReadXml(XmlReader reader)
        {
            // The history is replaced. WordMode and KeyWord keep their current values when their
            // elements are absent. No MaxWORD limit applies when reading.
            s_vWord.Clear();

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Twitter")
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "WordMode":
                            WordMode = Libs.CheckValue(reader.ReadString(), WordMode);
                            break;

                        case "KeyWord":
                            KeyWord = Libs.CheckValue(reader.ReadString(), KeyWord);
                            break;

                        case "WordMRU":
                            //-------------
                            // 検索履歴取得
                            //-------------
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "WordMRU")
                                {
                                    break;
                                }

                                if (reader.NodeType == XmlNodeType.Element && "Word" == reader.Name)
                                {
                                    string str = reader.ReadString();
                                    // Empty Word elements are skipped, so they never enter the
                                    // history or the per-word searches.
                                    if (!string.IsNullOrEmpty(str))
                                    {
                                        s_vWord.Add(str);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        #endregion

        #region 構造体宣言

        /// <summary>
        /// キーワードランキング20件
        /// </summary>
        public class Trend
        {
            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="rank">ランキング1～20</param>
            /// <param name="word">キーワード</param>
            /// <param name="trend">変動。上昇は正(橙)、下降は負(灰)、変化なしは0(薄灰)</param>
            /// <param name="link">リンク先pageアドレス</param>
            public Trend(string rank, string word, int trend, string link)
            {
                Rank = rank;
                Word = word;
                Url = link;
                // The sign of trend picks both the path (Libs.Rank_stay, Rank_up or Rank_down) and
                // the brush: 0 gives light gray, positive gives orange, negative gives gray.
                PathData = trend == 0 ? Libs.Rank_stay : 0 < trend ? Libs.Rank_up : Libs.Rank_down;
                PathColor = trend == 0 ? Brushes.LightGray : 0 < trend ? Brushes.Orange : Brushes.Gray;
            }

            /// <summary>
            /// ランキング
            /// </summary>
            public string Rank { get; private set; }

            /// <summary>
            /// ワード
            /// </summary>
            public string Word { get; private set; }

            /// <summary>
            /// リンクページ
            /// </summary>
            public string Url { get; private set; }

            /// <summary>
            /// 変動差異
            /// </summary>
            public string PathData { get; }

            /// <summary>
            /// 変動色
            /// </summary>
            public Brush PathColor { get; }
        }

        /// <summary>
        /// ログデータ表示リスト出力用
        /// </summary>
        public class Data
        {
            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="photo">アイコン画像</param>
            /// <param name="word">キーワード名称。これはスレッド破壊を防ぐ為string型で追加。</param>
            /// <param name="text">記事本文</param>
            /// <param name="link">リンク先</param>
            public Data(BitmapImage? photo, string word, string text, string link)
            {
                Photo = photo;
                // Word records which search produced the post, which matters in history mode,
                // where the shuffled buffer mixes several words.
                Word = word;
                Text = text;
                Link = link;
            }

            /// <summary>
            /// アイコン画像
            /// </summary>
            public BitmapImage? Photo { get; private set; }

            /// <summary>
            /// キーワード名称。これはスレッド破壊を防ぐ為string型で追加。
            /// </summary>
            public string Word { get; private set; }

            /// <summary>
            /// 記事本文
            /// </summary>
            public string Text { get; private set; }

            /// <summary>
            /// リンク先
            /// </summary>
            public string Link { get; private set; }
        }

        #endregion
    }
}
