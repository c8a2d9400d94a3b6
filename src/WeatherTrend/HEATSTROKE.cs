/*
 * Parses a heatstroke forecast page into hourly WBGT ranks and per-day summaries, and turns one
 * day into text to be read aloud. GetData walks the HTML in order: update time, graph data and
 * legend image, the hourly rank row, today's and tomorrow's maxima, then the weekly row. The last
 * two searches start from a position past the section before them. Results go into fixed lists of
 * 16 hourly STATUS and 10 daily HEATDATA entries, with each rank stored as an index into vRank.
 * OffSeason checks the same site for an off-season notice and keeps its text in ErrorMsg.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace WeatherTrend
{
    public class HEATSTROKE
    {
        public List<STATUS> vWBGT { get; private set; } = new List<STATUS>();
        public List<HEATDATA> vDays { get; private set; } = new List<HEATDATA>();
        public string wbgtData { get; private set; } = string.Empty;     // JSON元データ
        public string hanreiURL { get; private set; } = string.Empty;     // 凡例
        public string ErrorMsg { get; private set; } = string.Empty;    // エラー文言
        public DateTime UpTime { get; private set; }

        /// <summary>
        /// These list sizes match the ranges that setRank (hours 0 to 15) and setColor (days 0 to
        /// 9) accept.
        /// </summary>
        public HEATSTROKE()
        {
            for (int i = 0; i < 16; i++)
                vWBGT.Add(new STATUS());
            for (int i = 0; i < 10; i++)
                vDays.Add(new HEATDATA());
        }

        /// <summary>
        /// Only the day texts and rank names are reset. vWBGT and the rank numbers keep their
        /// earlier values until they are overwritten.
        /// </summary>
        public void Clear()
        {
            foreach (var item in vDays)
            {
                item.image = string.Empty;
                item.infom = string.Empty;
                item.status.name = string.Empty;
            }
        }

        // 暑さ指数ランク
        // past で 10:00～14:59
        public void setRank(int h, int n, bool past)
        {
            if (h < 0 || 16 <= h || n <= 0 || 5 < n)
                return;

            // Ranks 1 to 5 map to the even vRank indices 0, 2, 4, 6 and 8, and past hours take the
            // next odd index, so rank 3 in the past gives 5.
            int i = (n - 1) * 2;
            vWBGT[h].no = past ? i + 1 : i;
        }

        // 予想最高暑さ指数のランク
        public void setColor(int d, int n)
        {
            if (d < 0 || 10 <= d || n <= 0 || 5 < n)
                return;

            int i = (n - 1) * 2;
            vDays[d].status.no = i;
        }

        /// <summary>
        /// Ten colour values in pairs, indexed by STATUS.no as set by setRank and setColor.
        /// </summary>
        static public uint[] vRank =
        {
            0x00B9EE, 0x95DDF2, 0x3FD5AE, 0xA8E4D4, 0xFFC700,
            0xFFE794, 0xFF5000, 0xFFC6AC, 0xAA198D, 0xDEA8D3
        };

        // 読み上げデータ
        public string TalkingData(string title, WEATHER1DAY day, HEATDATA heat)
        {
            // The text is reworded for speech: a comma is added after 以上 and App.TEMPERA is read
            // as ど.
            string str, data = heat.infom.Replace("以上", "以上、").Replace(App.TEMPERA, "ど");
            // When the day's text already carries 今日の最高： or 明日の最高：, each full-width colon becomes
            // 気温は. Otherwise App.MAXTEMP is put in front.
            if (0 <= data.IndexOf("今日の最高：") || 0 <= data.IndexOf("明日の最高："))
                str = data.Replace("：", "気温は ");
            else
                str = App.MAXTEMP + "は " + data;

            string tm = App.MINTEMP + "は " + day.lodeg + "ど";
            string w = "WBGT判定は、" + heat.status.name;
            string rn = App.RAINPAR + "は " + day.rain + App.PERCENT;
            return $"{title}\n{day.date:M月d日(ddd)}の、{w}\n" +
                $"天気は、{day.forecast}\n" +
                $"{str}\n" + $"{tm}\n" + $"{rn}でしょう。";
        }

        public async  Task<bool> OffSeason(WebData web)
        {
            var html = await web.GetHtml("https://tenki.jp/heatstroke/");
            // Returns true only when the page holds the off-season block and its message can be
            // cut out. That message then replaces ErrorMsg.
            int n = html.IndexOf("off-season-box");
            if(n < 0) return false;
            string str;
            if (!ControlLibrary.Libs.GetText(out str, html.Substring(n), "alt=\"", "</div"))
                return false;

            // The message is the text after the first '>' in the extracted slice, with <br> turned
            // into line breaks.
            n = str.IndexOf(">");
            if (n < 0) return false;
            ErrorMsg = str.Substring(n + 1).Replace("<br>", "\n").Trim();
            return true;
        }

        // 熱中症データ解析
        public bool GetData(string data)
        {
            Clear();
            // This message stays unless every section parses, because it is cleared only just
            // before returning true.
            ErrorMsg = "熱中症データが取得できません";

            string str;
            // A missing or unparsable datetime leaves UpTime at its earlier value and does not
            // fail the parse.
            if (ControlLibrary.Libs.GetText(out str, data, "datetime=\"", "\"") && DateTime.TryParse(str, out DateTime time))
                UpTime = time;

            // グラフ元データと凡例
            int n = data.IndexOf("wbgt-graph-entry");
            if (n < 0) return false;
            if (!ControlLibrary.Libs.GetText(out str, data.Substring(n), "temperatureData = [", "]"))
                return false;
            wbgtData = str;
            if (!ControlLibrary.Libs.GetText(out str, data.Substring(n), "src=\"", "\""))
                return false;
            hanreiURL = str;

            // 毎時のランク
            int pos = data.IndexOf("wbgt-rank");
            if (pos < 0) return false;
            if (!ControlLibrary.Libs.GetText(out str, data.Substring(pos), "<td", "/tr>"))
                return false;

            var sep = new string[] { "</td>" };
            int h = 0;
            foreach (var cell in str.Split(sep, StringSplitOptions.RemoveEmptyEntries))
            {
                n = cell.IndexOf("rank");
                // Only cells containing rank after their first character count as hours, so h
                // advances once per rank cell.
                if (0 < n)
                {
                    bool past = 0 < cell.IndexOf("past");
                    // The rank digit is read five characters after rank, as in rank-3, where it is
                    // 3.
                    if (int.TryParse(cell.Substring(n + 5, 1), out int rank))
                        setRank(h, rank, past);
                    int k = cell.Substring(n).IndexOf(">");
                    if (0 < k)
                        vWBGT[h].name = cell.Substring(n + k + 1);
                    h++;
                }
                // pos grows by the cell lengths, which moves the next search further into the
                // page.
                pos += cell.Length;
            }

            // 今日・明日の最高暑さ指数
            n = data.IndexOf("wbgt-index", pos);
            if (n < 0) return false;
            if (!ControlLibrary.Libs.GetText(out str, data.Substring(n), "<td", "/tr>"))
                return false;

            pos = n;
            int d = 0;
            foreach (var cell in str.Split(sep, StringSplitOptions.RemoveEmptyEntries))
            {
                if (ControlLibrary.Libs.GetText(out str, cell, "src=\"", "\""))
                    vDays[d].image = str;
                if (ControlLibrary.Libs.GetText(out str, cell, "max-wbgt-value\">", "</"))
                    vDays[d].infom = str;
                n = cell.IndexOf("rank");
                if (0 < n)
                {
                    if (int.TryParse(cell.Substring(n + 5, 1), out int rank))
                        setColor(d, rank);
                    if (ControlLibrary.Libs.GetText(out str, cell.Substring(n), ">", "<"))
                        vDays[d].status.name = str;
                }
                d++;
                pos += cell.Length;
            }

            // 週間の暑さ指数
            n = data.IndexOf("heatstroke-header", pos);
            if (n < 0) return false;
            if (!ControlLibrary.Libs.GetText(out str, data.Substring(n), "<td", "/tr>"))
                return false;

            // Weekly cells fill vDays from index 2 onward, after today and tomorrow at 0 and 1.
            d = 2;
            foreach (var cell in str.Split(sep, StringSplitOptions.RemoveEmptyEntries))
            {
                if (ControlLibrary.Libs.GetText(out str, cell, "src=\"", "\""))
                    vDays[d].image = str;
                if (ControlLibrary.Libs.GetText(out str, cell, "telop-2\">", "<"))
                    vDays[d].infom = str;
                n = cell.IndexOf("rank");
                if (0 < n)
                {
                    if (int.TryParse(cell.Substring(n + 5, 1), out int rank))
                        setColor(d, rank);
                    if (ControlLibrary.Libs.GetText(out str, cell.Substring(n), ">", "<"))
                        vDays[d].status.name = str;
                }
                d++;
            }

            ErrorMsg = string.Empty;
            return true;
        }

        // 日別データ
        public class HEATDATA
        {
            public string image;
            public string infom;
            public STATUS status = new STATUS();
        }

        // ランク名と番号
        public class STATUS
        {
            public string name;
            public int no;
        }
    }
}
