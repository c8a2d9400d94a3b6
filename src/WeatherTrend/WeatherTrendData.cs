/*
 * Plain data holders for weather pages: INDEXINFODATA groups INFODATA entries by key. Each entry
 * holds a source URL, an update time and a list of daily INFOMATION records with CLOTHES details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WeatherTrend
{
    // main + 今日～６日後 の７日分
    public class INFOMATION
    {
        public DateTime date;   // 日付
        public string infom;    // 居住地域
        public string index;
        public string markUrl;
        public string forecast; // 天気
        public string imageUrl;
        public string hideg;    // 最高気温
        public string lodeg;    // 最低気温
        public string rain;	    // 降水確率
        public CLOTHES[] clothes;
    }

    // 居住地データ群 ： title:居住地 url:取得先URL
    public class INFODATA
    {
        public string key;
        public string title;
        public string url;
        public bool load;
        public DateTime update;                 // 更新日時

        public List<INFOMATION> vInfo;
    }

    public class INDEXINFODATA
    {
        public string name;
        public List<INFODATA> vGroup;

        /// <summary>
        /// Matches on key rather than title, and returns null when no entry has that key. The
        /// constructor creates vGroup.
        /// </summary>
        public INFODATA? Find(string name)
            => vGroup.Find(n => n.key == name);

        public INDEXINFODATA() => vGroup = new List<INFODATA>();
    }

    // 服装指数
    public class CLOTHES
    {
        public string image;
        public string marks;
        public string index;
        public string infom;
    }
}
