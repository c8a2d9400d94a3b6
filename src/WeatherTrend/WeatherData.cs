/*
 * Downloads forecast web pages through WebData and turns their HTML into the LOCALWEATHER model,
 * the index lists in Info, the city list and several description strings. All parsing cuts text
 * between fixed marker strings with Libs.GetText and splits on table and list closing tags.
 * CheckData and LoadWeather drive a load: CreateLocal, then AreaData for the city list and area
 * comment, then CityData for each page enabled in LoadFlag, then GetInfoData for index pages. Each
 * successful step sets a bit in LdStatus. Local must exist before any day parser runs, and City
 * (taken from each page's h2) is reused inside the generated descriptions, so page order affects
 * their wording.
 */
using ControlLibrary;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;

namespace WeatherTrend
{
    public class WeatherData
    {
        /// <summary>
        /// Loads one index page and rebuilds info.vInfo: entry 0 is today, entry 1 is tomorrow,
        /// then eight weekly entries. Any required marker missing returns false, possibly leaving
        /// vInfo partly filled. For the "紫外線" key it also captures the UV heading, graph image and
        /// time.
        /// </summary>
        private async Task<bool> GetInfoData(INFODATA info)
        {
            // Returns early before CreateLocal has run, and when the index has no link to fetch.
            if (String.IsNullOrEmpty(info.url) || Local == null) return false;

            // The list is reused; clearing it keeps a reload from appending a second set of days.
            if (null == info.vInfo)
                info.vInfo = new List<INFOMATION>();
            else
                info.vInfo.Clear();

            WebData web = new WebData();
            // WardCode keeps the first four path segments, e.g. CityCode "a/b/c/d/e/" gives
            // "a/b/c/d/". With fewer segments it is empty, so the URL ends at info.url. An empty
            // response triggers the retry with the full CityCode.
            string data = await web.GetHtml($"{App.URLROOT}{info.url}{WardCode(CityCode)}");
            if (data.Length == 0)
                data = await web.GetHtml($"{App.URLROOT}{info.url}{CityCode}");
            List<INFOMATION> vInf = info.vInfo;

            string work;
            // The page title is the first h2 text; a page without one is rejected.
            if (!Libs.GetText(out work, data, "<h2>", "<"))
                return false;
            info.title = work;

            DateTime update;
            if (!Libs.GetText(out work, data, "datetime=\"", "\""))
                return false;
            // An unparsable timestamp falls back to UpTime instead of failing.
            if (!DateTime.TryParse(work, out update))
                info.update = this.UpTime;
            else
                info.update = update;

            // The "服装" index uses a different page layout, so it gets the clothes parsers; all
            // other keys share the generic ones.
            if ("服装" == info.key)
            {
                // Each call appends exactly one entry, so the today call must come first to land
                // at index 0.
                if (!GetClothes(data, vInf, "today-weather-box", "/table"))
                    return false;
                if (!GetClothes(data, vInf, "tomorrow-weather-box", "/table"))
                    return false;
            }
            else
            {
                if (!GetInfomat(data, vInf, "today-weather", "/section"))
                    return false;
                if (!GetInfomat(data, vInf, "tomorrow-weather", "/section"))
                    return false;
            }
            if ("紫外線" ==info.key)
            {
                UVDate = info.update;
                UVTitle = UVGraph = "";
                // A match at position 0 is treated like no match by the `0 <` tests here.
                int tn = data.IndexOf("indexes-uv-graph-box");
                if (0 < tn)
                {
                    // Searches backward from the graph box for the nearest preceding h3 heading,
                    // whose text and time describe the graph.
                    int sn = data.LastIndexOf("<h3", tn);
                    if (0 < sn)
                    {
                        if (Libs.GetText(out work, data.Substring(sn), "h3>", "<"))
                            UVTitle = work.Replace("(0","(");
                        if (Libs.GetText(out work, data.Substring(sn), "time datetime=\"", "\"") &&
                            DateTime.TryParse(work, out update))
                            UVDate = update;
                    }
                    // The graph image is looked up only between the box start and the next
                    // "/section", so images from later sections are not picked up.
                    sn = data.IndexOf("/section", tn);
                    if (0 < sn)
                    {
                        if (Libs.GetText(out work, data.Substring(tn, sn - tn), "img src=\"", "\""))
                            UVGraph = work;
                    }
                }
            }

            // Both entries exist at this point because the two section parsers above succeeded.
            DateTime pTime = DateTime.Today;
            info.vInfo[0].date = pTime;
            pTime = pTime.AddDays(1);
            info.vInfo[1].date = pTime;
            pTime = pTime.AddDays(1);

            // Weekly slots are dated from the day after tomorrow: with today D, slots 0..7 get
            // D+2..D+9 and are appended after the two daily entries.
            INFOMATION[] vTmp = new INFOMATION[8];
            if ("服装" == info.key)
            {
                if (!GetClothes(data, vTmp))
                    return false;
            }
            else
            {
                if (!GetInfomat(data, vTmp))
                    return false;
            }
            foreach (INFOMATION tmp in vTmp)
            {
                tmp.date = pTime;
                vInf.Add(tmp);
                pTime = pTime.AddDays(1);
            }

            // Records in LdStatus that index data has been loaded.
            LdStatus |= LoadFlags._Infom;
            return true;
        }

        /// <summary>
        /// Reads one day section: the text from key1 to the next key2 is cut out, then the index
        /// icon box and the weather box are read. Every field is required, and the entry is
        /// appended only when all are found.
        /// </summary>
        private bool GetInfomat(string data, List<INFOMATION> vInf, string key1, string key2)
        {
            int pSpn = data.IndexOf(key1);
            if (pSpn < 0)
                return false;
            int dSpn = data.IndexOf(key2, pSpn);
            if (dSpn < 0)
                return false;
            // Confining the search to this slice keeps fields from a later section from being
            // taken when this section lacks them.
            string tmp = data.Substring(pSpn, dSpn - pSpn);

            string work;
            if (!Libs.GetText(out work, tmp, "indexes-icon-box\"", "</div"))
                return false;

            INFOMATION info = new INFOMATION();
            if (!Libs.GetText(out info.markUrl, work, "<img src=\"", "\""))
                return false;
            if (!Libs.GetText(out info.index, work, "indexes-telop-0\">", "</span"))
                return false;

            // Weather fields are searched from the weather box onward, so the first img there is
            // the weather icon, not the index mark read above.
            int weather = tmp.IndexOf("weather-icon-box\"");
            if (weather < 0)
                return false;
            work = tmp.Substring(weather);

            if (!Libs.GetText(out info.imageUrl, work, "<img src=\"", "\""))
                return false;
            if (!Libs.GetText(out info.forecast, work, "weather-telop\">", "<"))
                return false;
            if (!Libs.GetText(out info.hideg, work, "high-temp\">", "<"))
                return false;
            if (!Libs.GetText(out info.lodeg, work, "low-temp\">", "<"))
                return false;
            if (!Libs.GetText(out info.rain, work, "precip\">", "<"))
                return false;
            if (!Libs.GetText(out info.infom, work, "indexes-telop-1\">", "<"))
                return false;

            vInf.Add(info);
            return true;
        }

        /// <summary>
        /// Fills the weekly array from the forecast-point-week table. Each row is classified by
        /// keyword, and its cells, split on "&lt;/td&gt;", go to slots 0, 1, 2… in order. Only a
        /// missing table fails; absent fields just stay unset.
        /// </summary>
        private bool GetInfomat(string data, INFOMATION[] vTmp)
        {
            string work;
            if (!Libs.GetText(out work, data, "forecast-point-week\"", "</table"))
                return false;
            string[] sep = new string[] { "</tr>" };
            string[] sepd = new string[] { "</td>" };
            foreach (string tmp in work.Split(sep, StringSplitOptions.RemoveEmptyEntries))
            {
                // Skips the date header row.
                if (0 < tmp.IndexOf("citydate\">"))
                    continue;

                // Checks run in order and the first keyword found decides the row kind; rows
                // matching none are ignored.
                int knd = -1;
                if (0 < tmp.IndexOf("指数"))
                    knd = 0;
                else if (0 < tmp.IndexOf("天気"))
                    knd = 1;
                else if (0 < tmp.IndexOf("気温"))
                    knd = 2;
                else if (0 < tmp.IndexOf("降水"))
                    knd = 3;
                if (knd < 0)
                    continue;

                string[] vsub = tmp.Split(sepd, StringSplitOptions.RemoveEmptyEntries);
                int pos = 0;
                foreach (string sub in vsub)
                {
                    // At most vTmp.Length (eight) cells per row are used; extra cells are dropped.
                    if (vTmp.Length <= pos)
                        break;
                    // A slot is created by the first row that reaches it, and later rows add their
                    // fields to the same object.
                    if (null == vTmp[pos])
                        vTmp[pos] = new INFOMATION();

                    switch (knd)
                    {
                        case 0:
                            if (Libs.GetText(out work, sub, "<img src=\"", "\""))
                                vTmp[pos].markUrl = work;
                            if (Libs.GetText(out work, sub, "indexes-telop-0\">", "<"))
                                vTmp[pos].index = work;
                            if (Libs.GetText(out work, sub, "indexes-telop-1 grey\">", "<"))
                                vTmp[pos].infom = work;
                            break;
                        case 1:
                            if (Libs.GetText(out work, sub, "<img src=\"", "\""))
                                vTmp[pos].imageUrl = work;
                            if (Libs.GetText(out work, sub, "weather-telop\">", "<"))
                                vTmp[pos].forecast = work;
                            break;
                        case 2:
                            if (Libs.GetText(out work, sub, "high-temp\">", "<"))
                                vTmp[pos].hideg = work;
                            if (Libs.GetText(out work, sub, "low-temp\">", "<"))
                                vTmp[pos].lodeg = work;
                            break;
                        case 3:
                            if (Libs.GetText(out work, sub, "precip\">", "<"))
                                vTmp[pos].rain = work;
                            break;
                    }
                    pos++;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads one clothes day from key1 to the next key2 into a single entry holding three
        /// CLOTHES. The weather row fills weather fields, the row with `morning"&gt;` fills marks,
        /// and the morning-icon row fills image, index and text. Missing rows leave fields unset,
        /// but the entry is still appended.
        /// </summary>
        private bool GetClothes(string data, List<INFOMATION> vInf, string key1, string key2)
        {
            int pSpn = data.IndexOf(key1);
            if (pSpn < 0)
                return false;
            int dSpn = data.IndexOf(key2, pSpn);
            if (dSpn < 0)
                return false;

            INFOMATION tmp = new INFOMATION();
            // Three fixed CLOTHES slots; the cell loops below stop after the third cell.
            tmp.clothes = new CLOTHES[3];
            tmp.clothes[0] = new CLOTHES();
            tmp.clothes[1] = new CLOTHES();
            tmp.clothes[2] = new CLOTHES();
            string work, pickup = data.Substring(pSpn, dSpn - pSpn);
            string[] sep = new string[] { "</tr>" };
            string[] sepd = new string[] { "</td>" };
            string[] vpck = pickup.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pack in vpck)
            {
                // The three row tests are independent, so one row can feed more than one block.
                if (0 < pack.IndexOf("weather-icon"))
                {
                    if (Libs.GetText(out work, pack, "<img src=\"", "\""))
                        tmp.imageUrl = work;
                    if (Libs.GetText(out work, pack, "alt=\"", "\""))
                        tmp.forecast = work;
                    if (Libs.GetText(out work, pack, "high-temp\">", "<"))
                        tmp.hideg = work;
                    if (Libs.GetText(out work, pack, "low-temp\">", "<"))
                        tmp.lodeg = work;
                    if (Libs.GetText(out work, pack, "precip\">", "<"))
                        tmp.rain = work;
                }
                if (0 < pack.IndexOf("morning\">"))
                {
                    int pos = 0;
                    string[] vbox = pack.Split(sepd, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string box in vbox)
                    {
                        if (Libs.GetText(out work, box, "<img src=\"", "\""))
                            tmp.clothes[pos].marks = work;
                        if (++pos >= tmp.clothes.Length)
                            break;
                    }
                }
                if (0 < pack.IndexOf("morning-icon"))
                {
                    int pos = 0;
                    string[] vbox = pack.Split(sepd, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string box in vbox)
                    {
                        if (Libs.GetText(out work, box, "<img src=\"", "\""))
                            tmp.clothes[pos].image = work;
                        if (Libs.GetText(out work, box, "indexes-telop-0\">", "</span"))
                            tmp.clothes[pos].index = work;
                        if (Libs.GetText(out work, box, "indexes-telop-1\">", "</span"))
                            tmp.clothes[pos].infom = work;
                        if (++pos >= tmp.clothes.Length)
                            break;
                    }
                }
            }
            vInf.Add(tmp);
            return true;
        }

        /// <summary>
        /// Fills weekly clothes slots from the indexes-point-week table by reading rows in groups
        /// of three per day. Trace: row 0 is skipped, row 1 gives slot 0 clothes, row 2 gives slot
        /// 0 weather, row 3 gives slot 0 temperatures, row 4 gives slot 1 clothes, and so on until
        /// eight slots are done.
        /// </summary>
        private bool GetClothes(string data, INFOMATION[] vTmp)
        {
            string work;
            if (!Libs.GetText(out work, data, "indexes-point-week", "</table"))
                return false;
            int knd = -1;
            int pos = 0;
            string[] sep = new string[] { "</tr>" };
            string[] sepd = new string[] { "</td>" };
            foreach (string tmp in work.Split(sep, StringSplitOptions.RemoveEmptyEntries))
            {
                if (vTmp.Length <= pos)
                    break;
                // The first row is consumed once as a header and switches the cycle to kind 0.
                if (knd < 0)
                {
                    knd = 0;
                    continue;
                }
                if (null == vTmp[pos])
                    vTmp[pos] = new INFOMATION();

                switch (knd)
                {
                    case 0:
                        // Each clothes row replaces the slot's CLOTHES array with three fresh
                        // entries, filled from at most the first three cells.
                        vTmp[pos].clothes = new CLOTHES[3];
                        vTmp[pos].clothes[0] = new CLOTHES();
                        vTmp[pos].clothes[1] = new CLOTHES();
                        vTmp[pos].clothes[2] = new CLOTHES();
                        string[] vsub = tmp.Split(sepd, StringSplitOptions.RemoveEmptyEntries);
                        int inx = 0;
                        foreach (string sub in vsub)
                        {
                            if (Libs.GetText(out work, sub, "<img src=\"", "\""))
                                vTmp[pos].clothes[inx].image = work;
                            if (Libs.GetText(out work, sub, "indexes-telop-0\">", "<"))
                                vTmp[pos].clothes[inx].index = work;
                            if (Libs.GetText(out work, sub, "indexes-telop-1\">", "<"))
                                vTmp[pos].clothes[inx].infom = work;
                            if (++inx >= vTmp[pos].clothes.Length)
                                break;
                        }
                        break;
                    case 1:
                        if (Libs.GetText(out work, tmp, "<img src=\"", "\""))
                            vTmp[pos].imageUrl = work;
                        if (Libs.GetText(out work, tmp, "alt=\"", "\""))
                            vTmp[pos].forecast = work;
                        break;
                    case 2:
                        if (Libs.GetText(out work, tmp, "high-temp\">", "<"))
                            vTmp[pos].hideg = work;
                        if (Libs.GetText(out work, tmp, "low-temp\">", "<"))
                            vTmp[pos].lodeg = work;
                        if (Libs.GetText(out work, tmp, "\"precip\">", "<"))
                            vTmp[pos].rain = work;
                        break;
                }
                // After kind 2 the cycle wraps to 0 and the next day slot begins.
                if (++knd > 2)
                {
                    knd = 0;
                    pos++;
                }
            }
            return true;
        }

        /// <summary>
        /// Created once by CreateLocal and never replaced, so parsed days accumulate into the same
        /// object.
        /// </summary>
        public LOCALWEATHER Local { get; private set; }

        /// <summary>
        /// Set to construction time, then overwritten by GetCitys from the page's announcement
        /// time; CheckData measures staleness from it.
        /// </summary>
        public DateTime UpTime { get; set; }
        public bool IsError { get; set; }
        public string UVTitle { get; private set; }
        public string UVGraph { get; private set; }
        public DateTime UVDate { get; private set; }
        public string Area { get; private set; }
        public string City { get; private set; }
        public string Descri { get; private set; }

        public List<PLACECODE> AreaList { get; private set; } = new List<PLACECODE>();
        public List<PLACECODE> CityList { get; private set; } = new List<PLACECODE>();
        public INDEXINFODATA Info { get; private set; } = new INDEXINFODATA();

        public string CityCode { get; private set; } = string.Empty;
        /// <summary>
        /// Starts with only _Base enabled; SetLoadFlag must be called for CityData to fetch the
        /// other pages.
        /// </summary>
        public LoadFlags LoadFlag { get; private set; } = LoadFlags._Base;
        public HEATSTROKE HeatStroke = new HEATSTROKE();
        public PollenData Pollen { get; private set; } = new PollenData();
        /// <summary>
        /// Bits of the pages parsed successfully during the current load; reset at the start of
        /// LoadWeather.
        /// </summary>
        private LoadFlags LdStatus;

        public WeatherData()
        {
            this.UpTime = DateTime.Now;
        }

        /// <summary>
        /// Stored as given; AreaCode, WardCode and the URLs in LoadWeather all derive from it.
        /// </summary>
        public void SetCityCode(string code)
        {
            CityCode = code;
        }

        /// <summary>
        /// Keeps the first two path segments with a trailing slash, e.g. "/a/b/c/d/" gives "a/b/";
        /// fewer than two segments gives empty.
        /// </summary>
        public string AreaCode(string url)
        {
            string[] vsd = url.TrimStart('/').Split('/');
            if (vsd.Length < 2)
                return string.Empty;
            return vsd[0] + "/" + vsd[1] + "/";
        }

        public string WardCode(string url)
        {
            string[] vsd = url.TrimStart('/').Split('/');
            if (vsd.Length < 4)
                return string.Empty;
            return $"{vsd[0]}/{vsd[1]}/{vsd[2]}/{vsd[3]}/";
        }

        /// <summary>
        /// Takes the part after "/forecast" (9 characters) and keeps four segments, e.g.
        /// "/forecast/a/b/c/d/e.html" gives "a/b/c/d/". Without "/forecast" the whole string is
        /// used, and fewer than four segments gives empty.
        /// </summary>
        public string UrlToCityCode(string url)
        {
            int pos = url.IndexOf("/forecast");
            if (pos < 0)
                pos = 0;
            else
                pos += 9;
            string[] vsd = url.Substring(pos).TrimStart('/').Split('/');
            if (vsd.Length < 4)
                return string.Empty;
            return $"{vsd[0]}/{vsd[1]}/{vsd[2]}/{vsd[3]}/";
        }

        /// <summary>
        /// Reloads only when forced or when more than 3 hours 10 minutes have passed since UpTime,
        /// e.g. UpTime 09:00 allows a reload after 12:10. Otherwise it returns false without
        /// fetching. Area errors only set IsError; the result comes from LoadWeather.
        /// </summary>
        public async Task<bool> CheckData(bool update)
        {
            CreateLocal();

            DateTime chk = this.UpTime;
            chk = chk.AddHours(3);
            if (chk.AddMinutes(10) < DateTime.Now || update)
            {
                string url = App.URLSTR2 + AreaCode(CityCode);
                await AreaData(url);
                return await LoadWeather();
            }
            return false;
        }

        /// <summary>
        /// Clears and rebuilds CityList from an area page and updates UpTime from its announcement
        /// time when present. Each city-name block's following ul list yields PLACECODE entries.
        /// Returns true only if at least one city was found.
        /// </summary>
        public bool GetCitys(string data)
        {
            CityList.Clear();

            string work;
            if (Libs.GetText(out work, data, "forecast-map-announce-datetime", "</time>") &&
                Libs.GetText(out work, work, "datetime=\"", "\"") &&
                DateTime.TryParse(work, out DateTime tm))
                UpTime = tm;

            string[] sep = new string[] { "</li>" };
            for(int pos = 0; ;)
            {
                pos = data.IndexOf("forecast-point-city-name", pos);
                if (pos < 0)
                    break;
                // 24 is the length of "forecast-point-city-name"; skipping past it makes the next
                // IndexOf find the following block instead of the same one.
                pos += 24;

                if (!Libs.GetText(out work, data.Substring(pos), "<ul", "</ul>"))
                    break;

                foreach(string tmp in work.Split(sep, StringSplitOptions.RemoveEmptyEntries))
                {
                    // An item without both a link and a name ends the current list, not the whole
                    // scan; later blocks are still read.
                    if(!Libs.GetText(out string cd,tmp, "href=\"","\"") ||
                        !Libs.GetText(out string pl, tmp, "/\">", "<"))
                        break;
                    // 10 is the length of "/forecast/", so the stored code is the path after it,
                    // or the whole href when the marker is absent.
                    int cx = cd.IndexOf("/forecast/");
                    if (cx < 0)
                        cx = 0;
                    else
                        cx += 10;
                    CityList.Add(new PLACECODE() { place = pl, code = cd.Substring(cx) });
                }
            }
 
            return 0 < CityList.Count;
        }

        /// <summary>
        /// Returns true only when it created Local; an existing model is kept with its data.
        /// </summary>
        public bool CreateLocal()
        {
            if (Local != null)
                return false;
            Local = new LOCALWEATHER();
            return true;
        }

        /// <summary>
        /// Enables all seven page kinds for CityData and lets LoadWeather fetch index pages.
        /// </summary>
        public void SetLoadFlag()
        {
            LoadFlag |= LoadFlags._Base;
            LoadFlag |= LoadFlags._1Hour;
            LoadFlag |= LoadFlags._3Hour;
            LoadFlag |= LoadFlags._14Day;
            LoadFlag |= LoadFlags._Infom;
            LoadFlag |= LoadFlags._Pollen;
            LoadFlag |= LoadFlags._Heat;
        }

        /// <summary>
        /// Sets City from the base page and rebuilds Info.vGroup from the index menu. Each list
        /// item gives a key (span text) and a link; new keys start with load false. Always returns
        /// true, even when the menu is absent.
        /// </summary>
        public bool GetToDayWeather(string data)
        {
            string work;
            if (Libs.GetText(out work, data, "<h2>", "<"))
                City = work;

            //指数
            int pos = data.IndexOf("icon-menu-indexes");
            if (0 < pos)
            {
                // Clearing happens only when the menu marker is found; otherwise the previous
                // index list stays.
                Info.vGroup.Clear();
                // Searches backward from the menu marker to the "指数情報" heading, and the ul after
                // that heading holds the links.
                pos = data.LastIndexOf("指数情報", pos);
                if (Libs.GetText(out work, data.Substring(pos), "<ul", "</ul"))
                {
                    string[] sep = new string[] { "</li>" };
                    foreach (string tmp in work.Split(sep, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (Libs.GetText(out string key, tmp, "span>", "</span") &&
                            Libs.GetText(out work, tmp, "href=\"", "\""))
                        {
                            var inf = Info.Find(key);
                            if (null == inf)
                            {
                                inf = new INFODATA() { key = key, url = work, load = false };
                                Info.vGroup.Add(inf);
                            }
                            else
                                inf.url = work;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Splits the 10-day page on the tab marker. Piece 0 is the text before the first tab and
        /// is skipped; pieces 1 to 14 fill Local.vDays[0] to [13]. The first tab's date re-bases
        /// all day dates when it differs from vDays[0].date.
        /// </summary>
        public bool Get14DayWeather(string data)
        {
            string work;
            if (Libs.GetText(out work, data, "<h2>", "<"))
                City = work;

            string[] sep = new string[] { "forecast10days-actab\">" };
            string[] vday = data.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            int pos = 0;
            for (int i = 1; i < vday.Length && i <= 14; i++)
            {
                if (i == 1)
                {
                    // The label before "日" is compared by DateConv against today, yesterday and
                    // tomorrow in "MM月dd" form.
                    if (Libs.GetText(out work, vday[i], "\"days\">", "日"))
                    {
                        DateTime day = DateConv(work);
                        if (day != Local.vDays[0].date)
                        {
                            // Dates every day in vDays consecutively from the first tab's date,
                            // not only the days parsed here.
                            foreach (WEATHER1DAY check in Local.vDays)
                            {
                                check.date = day;
                                day = day.AddDays(1);
                            }
                        }
                    }
                }

                OneDayConvert(vday[i], pos);
                // The four 6-hour slots are reset first, so a day that carries an accuracy value
                // keeps no stale 6-hour data.
                Local.vDays[pos].get6Hour(0).Clear();
                Local.vDays[pos].get6Hour(1).Clear();
                Local.vDays[pos].get6Hour(2).Clear();
                Local.vDays[pos].get6Hour(3).Clear();

                // Six-hour rows are parsed only for days without an accuracy value; OneDayConvert
                // has just reset accuracy and set it only when the page has one.
                if (String.IsNullOrEmpty(Local.vDays[pos].accuracy))
                {
                    if (Libs.GetText(out work, vday[i], "\"forecast-item\"", "</dd"))
                        Hour6Convert(work, pos, 0);
                    if (Libs.GetText(out work, vday[i], "\"prob-precip-item\"", "</dd"))
                        Hour6Convert(work, pos, 1);
                    if (Libs.GetText(out work, vday[i], "\"precip-item\"", "</dd"))
                        Hour6Convert(work, pos, 2);
                    if (Libs.GetText(out work, vday[i], "\"temp-item\"", "</dd"))
                        Hour6Convert(work, pos, 3);
                    if (Libs.GetText(out work, vday[i], "\"humidity-item\"", "</dd"))
                        Hour6Convert(work, pos, 4);
                    if (Libs.GetText(out work, vday[i], "\"wind-item\"", "</dd"))
                        Hour6Convert(work, pos, 5);
                }
                pos++;
            }
            return true;
        }

        /// <summary>
        /// Maps a day label to today, yesterday or tomorrow, in that order; any other label falls
        /// back to today.
        /// </summary>
        private DateTime DateConv(string day)
        {
            bool check(DateTime t)
            {
                return (day == t.ToString("MM月dd"));
            }
            DateTime toDay = DateTime.Today;
            if (check(toDay))
                return toDay;
            DateTime yesT = toDay.AddDays(-1);
            if (check(yesT))
                return yesT;
            DateTime tmmrw = toDay.AddDays(1);
            if (check(tmmrw))
                return tmmrw;
            return toDay;
        }

        /// <summary>
        /// Splits one 6-hour row into pieces and hands each to the four-argument overload with a
        /// running slot number. Types 0 and 5 split on "&lt;/p", types 1 and 2 on "&lt;/span&gt;",
        /// and types 3 and 4 read the bracketed comma list after the temperature or humidity
        /// keyword. Pieces past slot 3 are ignored by the overload.
        /// </summary>
        private void Hour6Convert(string data, int d, int type)
        {
            int pos = 0;
            switch (type)
            {
                case 0:
                    string[] vwea = data.Split(new string[] { "</p" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string val in vwea)
                    {
                        Hour6Convert(val, d, pos, type);
                        pos++;
                    }
                    break;
                case 1:
                    string[] vpro = data.Split(new string[] { "</span>" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string val in vpro)
                    {
                        Hour6Convert(val, d, pos, type);
                        pos++;
                    }
                    break;
                case 2:
                    string[] vpre = data.Split(new string[] { "</span>" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string val in vpre)
                    {
                        Hour6Convert(val, d, pos, type);
                        pos++;
                    }
                    break;
                case 3:
                    // A keyword at position 0, or a missing bracket list, leaves all slots
                    // untouched.
                    int tmp = data.IndexOf("気温");
                    if (0 < tmp && Libs.GetText(out string temp, data.Substring(tmp), "[", "]"))
                    {
                        foreach (string val in temp.Split(','))
                        {
                            Hour6Convert(val, d, pos, type);
                            pos++;
                        }
                    }
                    break;
                case 4:
                    int hmd = data.IndexOf("湿度");
                    if (0 < hmd && Libs.GetText(out string humd, data.Substring(hmd), "[", "]"))
                    {
                        foreach (string val in humd.Split(','))
                        {
                            Hour6Convert(val, d, pos, type);
                            pos++;
                        }
                    }
                    break;
                case 5:
                    string[] vwin = data.Split(new string[] { "</p" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string val in vwin)
                    {
                        Hour6Convert(val, d, pos, type);
                        pos++;
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes one field into 6-hour slot `time` of day d, then recomputes disable and the
        /// description. Types arrive in order 0 to 5, so the description is rebuilt on each call
        /// and holds every field only after the wind call.
        /// </summary>
        private void Hour6Convert(string data, int d, int time, int type)
        {
            if ( 3 < time)
                return;
            WEATHERHOUR weather = Local.vDays[d].get6Hour(time);
            string work = string.Empty;
            switch (type)
            {
                case 0:
                    if (Libs.GetText(out work, data, "src=\"", "\""))
                        weather.imageUrl = work;
                    if (Libs.GetText(out work, data, "alt=\"", "\""))
                        weather.forecast = work;
                    break;
                case 1:
                    int pos = data.LastIndexOf("span>");
                    // Takes the text after the last "span>" and drops "%", e.g. "<span>30%" gives
                    // "30"; without a span the value becomes empty.
                    weather.rain = (pos < 0)? "" : data.Substring(pos + 5).Replace("%","");
                    break;
                case 2:
                    if (Libs.GetText(out work, data, "><span>", "&"))
                        weather.rainfall = work;
                    break;
                case 3:
                    weather.temperat = data;
                    break;
                case 4:
                    weather.humidity = data;
                    break;
                case 5:
                    if (Libs.GetText(out work, data, "alt=\"", "\""))
                        weather.wind = work;
                    if (Libs.GetText(out work, data, "src=\"", "\""))
                        weather.windUrl = work;
                    if (Libs.GetText(out work, data, "span>", "m/s"))
                        weather.airflow = work;
                    break;
            }
            weather.disable = false;
            // A slot whose forecast is the no-value marker is disabled and keeps its previous
            // description.
            if (App.NO_VALUE == weather.forecast)
            {
                weather.disable = true;
                return;
            }
            // Slots 0 to 3 cover hours 0–6, 6–12, 12–18 and 18–24; the closing "時" comes from the
            // format string.
            string timeHour = (0 == time)? "0時から6" : 
                              (1 == time)? "6時から12" :
                              (2 == time) ?"12時から18" : "18時から24";
            weather.descri = $"{Local.vDays[d].date:M月d日(ddd)}\n{City}、{timeHour}時は {weather.forecast}、" +
                $"気温は {weather.temperat}{App.TEMPERA}、{App.RAINPAR}は {weather.rain}{App.PERCENT}\n{App.RAINFAL}は {weather.rainfall}{App.MILLIME}、" +
                $"湿度は {weather.humidity}{App.PERCENT}、{weather.wind}の風、{weather.airflow}メートルでしょう。";
        }

        /// <summary>
        /// Fills the day summary: forecast is preset to the no-value marker and accuracy to empty,
        /// then each field is read when present. If no forecast text is found, every field and the
        /// description are blanked. Otherwise the description is built, and an accuracy value
        /// replaces the rainfall line.
        /// </summary>
        private void OneDayConvert(string data, int d)
        {
            WEATHER1DAY v = Local.vDays[d];

            v.forecast = App.NO_VALUE;
            v.accuracy = string.Empty;
            string work;
            if (Libs.GetText(out work, data, "src=\"", "\""))
                v.imageUrl = work;
            if (Libs.GetText(out work, data, "alt=\"", "\""))
                v.forecast = work;
            if (Libs.GetText(out work, data, "high-temp\">", "&"))
                v.hideg = work;
            if (Libs.GetText(out work, data, "low-temp\">", "&"))
                v.lodeg = work;
            // Percent signs are stripped, e.g. "40%" gives "40".
            if (Libs.GetText(out work, data, "prob-precip\">", "</div"))
                v.rain = work.Replace("%", "");
            if (Libs.GetText(out work, data, "=\"precip\">", "mm</div"))
                v.rainfall = work;
            if (Libs.GetText(out work, data, "accuracy\"><span>", "</span"))
                v.accuracy = work;
            if (App.NO_VALUE == v.forecast)
            {
                v.imageUrl = v.hideg = v.lodeg = v.rain = v.rainfall = v.accuracy = v.descri = string.Empty;
                return;
            }
            string temp1 = App.MAXTEMP + "は " + v.hideg + App.TEMPERA;
            string temp2 = App.MINTEMP + "は " + v.lodeg + App.TEMPERA;
            string rain = $"{App.RAINPAR}は {v.rain}{App.PERCENT}\n{App.RAINFAL}は {v.rainfall}{App.MILLIME}";
            if (!String.IsNullOrEmpty(v.accuracy))
                rain = $"{App.RAINPAR}は {v.rain}{App.PERCENT}\n信頼度は {v.accuracy}";
            v.descri = $"{City}\n{v.date:M月d日(ddd)}は、{v.forecast}\n{temp1}\n{temp2}\n{rain} でしょう。";
        }

        /// <summary>
        /// Needs more than three days in Local.vDays because indexes 0 to 2 are written. Tables are
        /// handled in order today, tomorrow, day after; the first missing one returns false and
        /// leaves earlier days already updated.
        /// </summary>
        public bool Get1HourWeather(string data)
        {
            if (Local.vDays.Count <= 3)
                return false;
            string work;
            if (Libs.GetText(out work, data, "<h2>", "<"))
                City = work;
            if (!Libs.GetText(out work, data, "\"forecast-point-1h-today", "</table"))
                return false;
            if (!HourWeather(work, 0))
                return false;
            if (!Libs.GetText(out work, data, "\"forecast-point-1h-tomorrow", "</table"))
                return false;
            if (!HourWeather(work, 1))
                return false;
            if (!Libs.GetText(out work, data, "\"forecast-point-1h-dayaftertomorrow", "</table"))
                return false;
            if (!HourWeather(work, 2))
                return false;
 
            return true;
        }

        /// <summary>
        /// Same sequence as Get1HourWeather, but each table is parsed into eight 3-hour slots.
        /// </summary>
        public bool Get3HourWeather(string data)
        {
            if (Local.vDays.Count <= 3)
                return false;
            string work;
            if (Libs.GetText(out work, data, "<h2>", "<"))
                City = work;
            if (!Libs.GetText(out work, data, "\"forecast-point-3h-today", "</table"))
                return false;
            if (!HourWeather(work, 0, 3))
                return false;
            if (!Libs.GetText(out work, data, "\"forecast-point-3h-tomorrow", "</table"))
                return false;
            if (!HourWeather(work, 1, 3))
                return false;
            if (!Libs.GetText(out work, data, "\"forecast-point-3h-dayaftertomorrow", "</table"))
                return false;
            if (!HourWeather(work, 2, 3))
                return false;
             
            return true;
        }

        /// <summary>
        /// Parses one hourly table into 24 / spn slots (24 for 1-hour, 8 for 3-hour). Each row is
        /// classified by keyword, and its cells fill slots in order. The slots then replace the
        /// day's v1Hours or v3Hours, and any other spn returns false.
        /// </summary>
        private bool HourWeather(string data, int day, int spn = 1)
        {
            string[] sep = new string[] { "</tr>" };
            string[] sepd = new string[] { "</td>" };
            string[] vwork = data.Split(sep, StringSplitOptions.RemoveEmptyEntries);

            WEATHERHOUR[] hw = new WEATHERHOUR[24 / spn];
            foreach (string tmp in vwork)
            {
                // Tests run in listed order and the first hit wins, so a row containing several
                // keywords, e.g. "weather" and "temperature", takes the earlier kind.
                int knd = -1;
                if (0 < tmp.IndexOf("weather"))
                    knd = 0;
                else if (0 < tmp.IndexOf("temp-graph"))
                    knd = 1;
                else if (0 < tmp.IndexOf("temperature"))
                    knd = 2;
                else if (0 < tmp.IndexOf("prob-precip"))
                    knd = 3;
                else if (0 < tmp.IndexOf("precip-graph"))
                    knd = 4;
                else if (0 < tmp.IndexOf("precipitation"))
                    knd = 5;
                else if (0 < tmp.IndexOf("humidity"))
                    knd = 6;
                else if (0 < tmp.IndexOf("wind-blow"))
                    knd = 7;
                else if (0 < tmp.IndexOf("wind-direction"))
                    knd = 7;
                else if (0 < tmp.IndexOf("wind-speed"))
                    knd = 8;

                if (knd < 0)
                    continue;
                
                string[] vsub = tmp.Split(sepd, StringSplitOptions.RemoveEmptyEntries);
                int pos = 0;
                string work = string.Empty;
                foreach (string sub in vsub)
                {
                    if (hw.Length <= pos)
                        break;
                    if (null == hw[pos])
                        hw[pos] = new WEATHERHOUR();

                    switch (knd)
                    {
                        case 0:
                            hw[pos].disable = false;
                            if (Libs.GetText(out work, sub, "src=\"", "\""))
                                hw[pos].imageUrl = work;
                            // A cell marked "past" keeps that text as its forecast and disables
                            // the slot; the break leaves the switch, skipping the paragraph
                            // lookup.
                            if (Libs.GetText(out work, sub, "past\">", "<"))
                            {
                                hw[pos].forecast = work;
                                hw[pos].disable = true;
                                break;
                            }
                            if (Libs.GetText(out work, sub, "<p>", "<"))
                                hw[pos].forecast = work;
                            break;
                        case 1:
                            if (Libs.GetText(out work, sub, "src=\"", "\""))
                                hw[pos].tempUrl = work;
                            break;
                        case 2:
                            hw[pos].temperat = GetSpanData(sub);
                            break;
                        case 3:
                            hw[pos].rain = GetSpanData(sub);
                            break;
                        case 4:
                            if (Libs.GetText(out work, sub, "src=\"", "\""))
                                hw[pos].rainUrl = work;
                            break;
                        case 5:
                            hw[pos].rainfall = GetSpanData(sub);
                            break;
                        case 6:
                            hw[pos].humidity = GetSpanData(sub);
                            break;
                        case 7:
                            if (Libs.GetText(out work, sub, "src=\"", "\""))
                                hw[pos].windUrl = work;
                            hw[pos].wind = GetSpanData(sub);
                            break;
                        case 8:
                            hw[pos].airflow = GetSpanData(sub);
                            break;
                    }
                    pos++;
                }
            }
            string title = (0 == day) ? "今日の天気" : (1 == day) ? "明日の天気" : "明後日の天気";
            // Removes "の天気" from City so the description does not repeat it before the title.
            string city = City.Replace("の天気", "");
            if (1 == spn)
            {
                Local.vDays[day].v1Hours.Clear();
                // One-hour slots are labelled 1 to 24 in order.
                int pos = 1;
                foreach (WEATHERHOUR tmp in hw)
                {
                    tmp.descri = getDescription(title, city, tmp, pos++);
                    Local.vDays[day].v1Hours.Add(tmp);
                }
                return true;
            }
            else if(3 == spn)
            {
                Local.vDays[day].v3Hours.Clear();
                // Three-hour slots are labelled 3, 6, … 24; slot index 7 gets 24.
                int pos = 3;
                foreach (WEATHERHOUR tmp in hw)
                {
                    tmp.descri = getDescription(title, city, tmp, pos);
                    Local.vDays[day].v3Hours.Add(tmp);
                    pos += 3;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the spoken-style text for one hourly slot; the rain phrase is left out when rain
        /// holds the no-value marker.
        /// </summary>
        private string getDescription(string title, string city, WEATHERHOUR w, int time)
        {
            string rain = App.NO_VALUE != w.rain? App.RAINPAR + "は " + w.rain + App.PERCENT : "";
            return $"{city}の{title}\n{time}時は、{w.forecast} " + $"気温は、{w.temperat}{App.TEMPERA}、" +
                $"{rain}\n{App.RAINFAL}は {w.rainfall}{App.MILLIME}、" +
                $"湿度は {w.humidity}{App.PERCENT}、風向きは、{w.wind}、風速は、{w.airflow}メートルでしょう。";
        }

        /// <summary>
        /// Extracts a cell value by precedence: a "past" marker first, then, from the first
        /// "&lt;/th&gt;" (or the start), span text, then paragraph text, else everything after
        /// "&lt;td&gt;". E.g. "&lt;td&gt;&lt;span&gt;12&lt;/span&gt;" gives "12" and "&lt;td&gt;7"
        /// gives "7"; if none match, the result is empty.
        /// </summary>
        private string GetSpanData(string data)
        {
            string work = string.Empty;

            if (Libs.GetText(out string check, data, "past\">", "<"))
                work = check;
            else
            {
                int pos = data.IndexOf("</th>");
                if (pos < 0)
                    pos = 0;

                if (Libs.GetText(out check, data.Substring(pos), "span>", "<"))
                    work = check;
                else if (Libs.GetText(out check, data.Substring(pos), "<p>", "<"))
                    work = check;
                else
                {
                    pos = data.IndexOf("<td>", pos);
                    if (0 <= pos)
                        work = data.Substring(pos + 4);
                }
            }
            return work;
        }

        /// <summary>
        /// Resets LdStatus, loads the city pages, then, when _Infom is enabled, tries index pages.
        /// The UV index goes first, and the method returns true at the first index page that loads;
        /// other indexes wait for LoadInfoData. If every index fails it returns false even when the
        /// city pages loaded.
        /// </summary>
        public async Task<bool> LoadWeather()
        {
            LdStatus = 0;

            string url = App.URLSTR2 + CityCode;
            bool ok = await CityData(url);
            if (ok && 0 != (LoadFlag & LoadFlags._Infom))
            {
                var uv = Info.Find("紫外線");
                if (null != uv)
                {
                    uv.load = await GetInfoData(uv);
                    if (uv.load)
                        return true;
                }
                foreach (var inf in Info.vGroup)
                {
                    inf.load = await GetInfoData(inf);
                    if (inf.load)
                        return true;
                }
                return false;
            }
            return ok;
        }

        /// <summary>
        /// One fetch feeds both the city list and the area comment; either failure only sets
        /// IsError.
        /// </summary>
        public async Task AreaData(string url)
        {
            WebData web = new WebData();
            IsError = false;

            string data = await web.GetHtml(url);

            if (!GetCitys(data))
                IsError = true;
            if (!this.Description(data))
                IsError = true;
        }

        /// <summary>
        /// Fetches and parses each page enabled in LoadFlag in a fixed order: base, 10-day, 1-hour,
        /// 3-hour, heatstroke, pollen. A failure sets IsError but later pages are still tried, and
        /// each success sets its LdStatus bit. Base comes first because it sets City and the index
        /// links.
        /// </summary>
        public async Task<bool> CityData(string url)
        {
            WebData web = new WebData();

            CreateLocal();

            IsError = false;
            string data;

            if (0 != (LoadFlag & LoadFlags._Base))
            {
                data = await web.GetHtml(url);
                if (!GetToDayWeather(data))
                    IsError = true;
                else
                    LdStatus |= LoadFlags._Base;
            }

            if (0 != (LoadFlag & LoadFlags._14Day))
            {
                // Page names are appended directly, so url must end with "/", as codes from
                // UrlToCityCode do.
                data = await web.GetHtml(url + "10days.html");
                if (!Get14DayWeather(data))
                    IsError = true;
                else
                    LdStatus |= LoadFlags._14Day;
            }

            if (0 != (LoadFlag & LoadFlags._1Hour))
            {
                data = await web.GetHtml(url + "1hour.html");
                if (!Get1HourWeather(data))
                    IsError = true;
                else
                    LdStatus |= LoadFlags._1Hour;
            }

            if (0 != (LoadFlag & LoadFlags._3Hour))
            {
                data = await web.GetHtml(url + "3hours.html");
                if (!Get3HourWeather(data))
                    IsError = true;
                else
                    LdStatus |= LoadFlags._3Hour;
            }

            if(0 != (LoadFlag & LoadFlags._Heat))
            {
                // The heatstroke page uses the forecast path with "forecast" replaced by
                // "heatstroke". A parse failure falls back to OffSeason, and only a failure of
                // both counts as an error.
                data = await web.GetHtml(url.Replace("forecast","heatstroke"));
                if(!HeatStroke.GetData(data))
                {
                    if(!await HeatStroke.OffSeason(web))
                        IsError = true;
                }
                else
                    LdStatus |= LoadFlags._Heat;
            }

            if (0 != (LoadFlag & LoadFlags._Pollen))
            {
                // Pollen data is read without a page from this method; its OffSeason fallback
                // works like the heatstroke one.
                if (!Pollen.GetData())
                {
                    if (!await Pollen.OffSeason(web))
                        IsError = true;
                }
                else
                    LdStatus |= LoadFlags._Pollen;
            }

            return !IsError;
        }

        /// <summary>
        /// Loads an index page on demand; an already loaded one returns true without fetching.
        /// Unknown names and failed loads return false, and a failure leaves load false so the next
        /// call retries.
        /// </summary>
        public async Task<bool> LoadInfoData(string name)
        {
            var inf = Info.Find(name);
            if (null == inf)
                return false;
            if (inf.load)
                return true;

            inf.load = await GetInfoData(inf);
            if (!inf.load)
                return false;
            return inf.load;
        }

        /// <summary>
        /// Returns null instead of throwing when day is past the end of the list.
        /// </summary>
        public WEATHER1DAY Days(int day)
        {
            if (Local.vDays.Count <= day)
                return null;
            return Local.vDays[day];
        }

        /// <summary>
        /// Area is the title text up to the first space. The comment block has "&lt;br&gt;" removed
        /// and line breaks inserted after each "。" and "、". Descri is emptied first, so a failure
        /// leaves it empty.
        /// </summary>
        public bool Description(string data)
        {
            Descri = string.Empty;

            string work;
            if (!Libs.GetText(out work, data, "title>", " "))
                return false;
            Area = work;
            if (!Libs.GetText(out work, data, "forecast-comment\">", "</div>"))
                return false;
            Descri = Area + "\n" + work.Replace("<br>", "").Replace("。", "。\n").Replace("、", "、\n");
            return true;
        }

        /// <summary>
        /// Rebuilds AreaList from the embedded WeatherCode.xml, one PLACECODE per Data element. Any
        /// exception ends reading silently, leaving the entries read so far.
        /// </summary>
        public void LoadRegion()
        {
            AreaList.Clear();
            Uri uri = new Uri("pack://application:,,,/Resources;component/WeatherCode.xml");

            try
            {
                using (XmlReader reader = XmlReader.Create(Application.GetResourceStream(uri).Stream))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Data")
                        {
                            if (reader.NodeType != XmlNodeType.EndElement)
                                AreaList.Add(GetPlaceCode(reader));
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the Place attribute, then reads up to the matching Data end tag; if several Code
        /// elements appear, the last one wins.
        /// </summary>
        private PLACECODE GetPlaceCode(XmlReader reader)
        {
            PLACECODE pl = new PLACECODE();
            pl.place = reader.GetAttribute("Place");
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Data")
                    break;

                if (reader.NodeType == XmlNodeType.Element && "Code" == reader.Name)
                    pl.code = reader.ReadString();
            }
            return pl;
        } 
    }
}
