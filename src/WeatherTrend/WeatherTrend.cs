/*
 * Plain data holders for daily and hourly weather forecasts, a pollen day record, a place-to-code
 * pair, and an App class of shared constant strings. LOCALWEATHER builds fourteen WEATHER1DAY
 * entries dated from today onward. Each day starts with empty one-hour and three-hour lists and
 * four disabled six-hour placeholders. The index getters return null rather than throwing when
 * asked past the end of a list. The "---" placeholder from App.NO_VALUE marks fields that have no
 * value yet.
 */
using System;
using System.Collections.Generic;

namespace WeatherTrend
{
	public class POLLEN1DAY
	{
		public DateTime date;
		public string polleUrl;
		public string descri;
		public string weathUrl;
		public string forecast;
		public string hideg;
		public string lodeg;
		public string rain;
		public string voice;

		/// <summary>
		/// POLLEN1DAY has no constructor, so its strings stay null until Clear is called; date is
		/// left untouched.
		/// </summary>
		public void Clear()
		{
			polleUrl = weathUrl = string.Empty;
			descri = forecast = hideg = lodeg = rain = "---";
			voice = string.Empty;
		}
	}

	public class PLACECODE
	{
		public	string place;
		public	string code;
	}

	public class WEATHERHOUR
	{
		public string forecast;
		public string imageUrl;
		public string temperat;
		public string tempUrl;
		public string humidity;
		public string rain;
		public string rainfall;
		public string rainUrl;
		public string wind;
		public string airflow;
		public string windUrl;
		public string descri;
		public bool disable;

		/// <summary>
		/// Calling Clear here means a new hour never holds null strings: forecast is "---" and the
		/// rest are empty.
		/// </summary>
		public WEATHERHOUR()
		{
			Clear();
		}

		public void Clear()
		{
			forecast = App.NO_VALUE;
			imageUrl = temperat = tempUrl = humidity = rain = rainfall = rainUrl = wind = airflow = windUrl = descri
			= string.Empty;
			disable = true;
		}

		/// <summary>
		/// Prints one labelled field per line, ending with the disable flag and no trailing
		/// newline.
		/// </summary>
		public override string ToString()
		{
			return
				$"天気:{forecast}\n" +
				$"URL:{imageUrl}\n" +
				$"気温:{temperat}\n" +
				$"URL:{tempUrl}\n" +
				$"湿度:{humidity}\n" +
				$"降水確率:{rain}\n" +
				$"降水量:{rainfall}\n" +
				$"URL:{rainUrl}\n" +
				$"風向:{wind}\n" +
				$"風速:{airflow}\n" +
				$"URL:{windUrl}\n" +
				$"状況:{descri}\n" +
				$"無効:{disable}";
		}
	}

	public class WEATHER1DAY
	{
		public DateTime date;                           // 予報対象日
		public string imageUrl;
		public string forecast;                         // 天気ステータス
		public string hideg;                            // 最高気温
		public string lodeg;                            // 最低気温
		public string rain;                             // 降水確率
		public string rainfall;                         // 降水量
		public string accuracy;                         // 精度
		public string descri;                           // 短い状況
		public	List<WEATHERHOUR> v1Hours = null;       // 1時間毎
		public	List<WEATHERHOUR> v3Hours = null;       // 3時間毎
		public	List<WEATHERHOUR> v6Hours = null;       // 4要素  6時間毎

		/// <summary>
		/// Fields other than forecast and the three lists stay null until they are assigned.
		/// </summary>
		public WEATHER1DAY()
		{
			v1Hours = new List<WEATHERHOUR>();
			v3Hours = new List<WEATHERHOUR>();
			v6Hours = new List<WEATHERHOUR>();
			// Four six-hour slots cover 24 hours in all.
			for (int i = 0; i < 4; i++)
			{
				v6Hours.Add(new WEATHERHOUR { disable = true });
			}
			forecast = App.NO_VALUE;
		}

		/// <summary>
		/// With three entries, h=3 returns null. A negative h returns null only when the list is
		/// empty; otherwise the indexer throws.
		/// </summary>
		public WEATHERHOUR get1Hour(int h)
		{
			if (v1Hours.Count == 0 || v1Hours.Count <= h)
				return null;
			return v1Hours[h];
		}

		public WEATHERHOUR get3Hour(int h)
		{
			if (v3Hours.Count == 0 || v3Hours.Count <= h)
				return null;
			return v3Hours[h];
		}

		/// <summary>
		/// On a fresh day, h from 0 to 3 returns a disabled placeholder and h=4 returns null.
		/// </summary>
		public WEATHERHOUR get6Hour(int h)
		{
			if (v6Hours.Count == 0 || v6Hours.Count <= h)
				return null;
			return v6Hours[h];
		}
	}

	public class LOCALWEATHER
	{
		public	List<WEATHER1DAY> vDays = null;
		/// <summary>
		/// The dates are fixed when the object is built, using DateTime.Today at local midnight.
		/// For example, index 13 is thirteen days ahead.
		/// </summary>
		public LOCALWEATHER()
		{
			vDays = new List<WEATHER1DAY>();
			DateTime dt = DateTime.Today;
			for (int i = 0; i < 14; i++)
			{
				vDays.Add(new WEATHER1DAY { date = dt });
				dt = dt.AddDays(1);
			}
		}
	}
	 public class App
	{
		const string urlRoot = "https://tenki.jp";
		const string urlStr2 = "https://tenki.jp/forecast/";

		public static string URLROOT => urlRoot;
		public static string URLSTR2 => urlStr2;

		public static string NO_VALUE => noValue;
		const string noValue = "---";
		public static string MAXTEMP => maxTemp;
		const string maxTemp = "最高気温";
		public static string MINTEMP => minTemp;
		const string minTemp = "最低気温";
		public static string TEMPERA => tempera;
		const string tempera = "℃";
		public static string RAINPAR => rainPar;
		const string rainPar = "降水確率";
		public static string RAINFAL => rainFal;
		const string rainFal = "降水量";
		public static string PERCENT => percent;
		const string percent = "％";
		public static string MILLIME => millime;
		const string millime = "mm";
		public static string WNSPEED => wnSpeed;
		const string wnSpeed = "m/s";
		public static string RELEASE => release;
		/// <summary>
		/// This is a DateTime custom format pattern: year, month and day, then hour and two-digit
		/// minutes, each with a Japanese unit.
		/// </summary>
		const string release = "yyyy年M月d日 H時mm分発表";

		/// <summary>
		/// Both values are read through MessageRoll.Weather on every access, so they are never
		/// cached.
		/// </summary>
		public static string CityCode => MessageRoll.Weather.CityCode;
		public static string AreaCode => MessageRoll.Weather.AreaCode;
	}
}
