/*
 * Fetches daily horoscope readings for the zodiac signs enabled in a settings bitmask and turns
 * each reading into display records. Access walks the sign table in order and requests each sign's
 * page through RequestAsync. RequestAsync cuts a JSON object out of the page text and hands it to
 * Analyze, which emits one record per fortune kind enabled in a second bitmask. Collection stops
 * once the MaxRolls setting is reached, and the window's cancel flag aborts with null. CheckCount
 * lets the UI raise MaxRolls when the selected signs times the selected kinds would exceed it.
 */
using ControlLibrary;
using MessageRoll.Properties;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;

namespace MessageRoll
{
	public class Horoscope : IAccess<Horoscope.Data>
	{
		#region IAccess メンバ
		/// <summary>
		/// 24時間占い取得
		/// </summary>
		/// <param name="main">MainWindow</param>
		/// <returns>Dataクラス</returns>
		public virtual async System.Threading.Tasks.Task<List<Data>> Access(MainWindow main)
		{
			List<Data> vData = [];

			int type = Settings.Default.Horoscope;
			bool stop = false;
			foreach (Data s in s_vTable)
			{
				if (main.isCancel)
				{
					// Cancelling returns null rather than the records gathered so far.
					return null;
				}

				// Bit n of the Horoscope setting enables the sign whose nType is n, and bit 0 is
				// never tested because nType starts at 1; for example, a value of 6 (binary 110)
				// selects nType 1 and 2.
				if (0 != (type & (1 << s.nType)))
				{
					List<Data> cl = await RequestAsync(PageUrl + s.key + "/", s.szName);
					if (cl != null)
					{
						foreach (Data c in cl)
						{
							if (main.isCancel)
							{
								return null;
							}

							// Each record is stamped with its sign's key, so callers can tell
							// which sign produced it.
							c.key = s.key;
							vData.Add(c);
							// The limit is checked after every add, so the total never passes
							// MaxRolls; break only leaves the record loop, so the flag is tested
							// again at the bottom of the sign loop to end it too.
							stop = Settings.Default.MaxRolls <= vData.Count;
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
		/// 運勢読み込み
		/// </summary>
		/// <param name="url">URL</param>
		/// <param name="name">占いタイトル名</param>
		/// <returns>テキストリスト</returns>
		private async System.Threading.Tasks.Task<List<Data>> RequestAsync(string url, string name)
		{
			List<Data> vData = [];

			try
			{
				// Any failure here, including a deserialization error inside Analyze, yields null,
				// and Access then simply skips that sign.
				string strData = await Libs.Http.GetStringAsync(url);
				if (string.IsNullOrEmpty(strData))
				{
					return null;
				}
				if (!Analyze(vData, name, strData))
				{
					return null;
				}
			}
			catch (Exception)
			{
				return null;
			}
			return vData;
		}
		/// <summary>
		/// テキスト分析
		/// </summary>
		/// <param name="vData">Dataリスト</param>
		/// <param name="name">占いタイトル名</param>
		/// <param name="strData">文字列</param>
		/// <returns>取得成功 / 失敗</returns>
		private bool Analyze(List<Data> vData, string name, string strData)
		{
			string Rank(double rank)
			{
				// The star count comes from the truncated score while the text keeps one decimal:
				// 3.7 gives "★★★☆☆ 3.7" and 5.2 gives five stars. A score whose integer part is
				// outside 1 to 5, such as 0.8, gets five empty stars.
				return 1 == (int)rank ? $"★☆☆☆☆ {rank:F1}" : 2 == (int)rank ? $"★★☆☆☆ {rank:F1}" : 3 == (int)rank ? $"★★★☆☆ {rank:F1}" : 4 == (int)rank ? $"★★★★☆ {rank:F1}" : 5 == (int)rank ? $"★★★★★ {rank:F1}" : $"☆☆☆☆☆ {rank:F1}";
			}

			// JSONデータ
			if (!Libs.GetText(out string JSON, strData, "{\"horoscope\":", ",\"itemRankings\":"))
			{
				return false;
			}

			// The text cut between the two markers must deserialize into HoroscopeJson.Data; a
			// malformed cut throws, and the caller's catch turns that into null.
			HoroscopeJson.Data hj = JsonSerializer.Deserialize<HoroscopeJson.Data>(JSON);

			// 全体運解析
			if (0 != (Settings.Default.AuguryType & 16))
			{
				// Bit 16 of AuguryType selects the overall ranking, and bits 1, 2, 4 and 8 select
				// the scored fortunes with nMode 1 to 4.
				Data data = new()
				{
					rank = $"{hj.ranking}"
				};
				data.szMesg = $"{hj.summary}\nラッキーアイテム🎀{hj.luckyItem}\nラッキーカラー✨{hj.luckyColor}";

				// The ranking is compared as text, so only exactly "1" and "12" get an extra mark.
				string e = ("1" == data.rank ? "🎊" : "12" == data.rank ? "😨" : "");
				data.nMode = 0;
				data.szName = $"{name} 全体運 {data.rank}位 {e}";
				vData.Add(data);
			}

			// 総合運解析
			if (0 != (Settings.Default.AuguryType & 1))
			{
				Data data = new()
				{
					szMesg = BreakSentences(hj.totalFortune),
					rank = Rank(hj.totalScore) ?? ""
				};
				data.nMode = 1;
				data.szName = name + " 総合運 " + data.rank;
				vData.Add(data);
			}

			// 愛情運解析
			if (0 != (Settings.Default.AuguryType & 2))
			{
				Data data = new()
				{
					szMesg = BreakSentences(hj.loveFortune),
					rank = Rank(hj.loveScore) ?? ""
				};
				data.nMode = 2;
				data.szName = name + " 恋愛運 " + data.rank;
				vData.Add(data);
			}

			// 金運解析
			if (0 != (Settings.Default.AuguryType & 4))
			{
				Data data = new()
				{
					szMesg = BreakSentences(hj.moneyFortune),
					rank = Rank(hj.moneyScore) ?? ""
				};
				data.nMode = 3;
				data.szName = name + " 金銭運 " + data.rank;
				vData.Add(data);
			}

			// 仕事運解析
			if (0 != (Settings.Default.AuguryType & 8))
			{
				Data data = new()
				{
					szMesg = BreakSentences(hj.workFortune),
					rank = Rank(hj.workScore) ?? ""
				};
				data.nMode = 4;
				data.szName = name + " 仕事運 " + data.rank;
				vData.Add(data);
			}
			return true;
		}
		internal static string BreakSentences(string str)
		{
			string strData = string.Empty;
			// The text is split at each Japanese full stop with empty pieces dropped, and each
			// piece is wrapped by Libs.LineBreak and closed with a full stop and a newline. For
			// example, "A。B。" gives two wrapped lines, and any text after the last full stop also
			// gains a full stop.
			foreach (string s in str.Split(['。'], StringSplitOptions.RemoveEmptyEntries))
			{
				strData += Libs.LineBreak(s, 30, 10) + "。" + "\n";
			}
			return strData;
		}
		#endregion
		#region 外部アクセス
		/// <summary>
		/// 表示件数合わせ
		/// </summary>
		/// <param name="win">Window</param>
		/// <param name="sign">Sign</param>
		/// <param name="type">Type</param>
		/// <returns>追加処理する / しない</returns>
		public static bool CheckCount(Window win, int sign, int type)
		{
			// 使用する件数
			int cnt1 = 0;
			foreach (Data s in s_vTable)
			{
				// Counts the enabled signs with the same bit rule that Access uses.
				if (0 != (sign & (1 << s.nType)))
				{
					cnt1++;
				}
			}
			int cnt2 = 0;
			// Counts the five fortune-kind bits 0 to 4, which match the AuguryType values 1 to 16
			// tested in Analyze.
			for (int i = 0; 5 > i; i++)
			{
				if (0 != (type & (1 << i)))
				{
					cnt2++;
				}
			}
			// For example, 3 signs and 2 kinds need 6 records; with MaxRolls at 4, the dialog
			// reports 2 missing.
			cnt1 *= cnt2;

			// 件数オーバー
			if (cnt1 > Settings.Default.MaxRolls)
			{
				// "表示数が足りません。追加しますか？"ダイアログ表示
				if (MessageBoxResult.Yes == MsgBox.Show(win, $"表示数が {cnt1 - Settings.Default.MaxRolls}不足しています。追加しますか？", win.Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation))
				{
					// Yes raises MaxRolls to the exact need; No makes the caller skip the
					// addition.
					Settings.Default.MaxRolls = cnt1;
				}
				else
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// HtmlPage
		/// </summary>
		public static string PageUrl { get; private set; } = "https://fortune.line.me/contents/horoscope/";
		/// <summary>
		/// その他
		/// </summary>
		public class Data
		{
			/// <summary>
			/// 星座番号(1～12)
			/// </summary>
			public int nType;
			/// <summary>
			/// モード(0:全体運、1:総合運、2:恋愛運、3:金銭運、4:仕事運)
			/// </summary>
			public int nMode;
			/// <summary>
			/// 占いタイトル表名
			/// </summary>
			public string szName;
			/// <summary>
			/// 星座リンクURL
			/// </summary>
			public string key;
			/// <summary>
			/// メッセージ
			/// </summary>
			public string szMesg;
			/// <summary>
			/// メッセージランク
			/// </summary>
			public string rank;
		}
		#endregion
		/// <summary>
		/// 占いタイトル名一覧
		/// </summary>
		public static Data[] s_vTable = [
			new Data{ nType = 1, szName = "おひつじ座" ,key = "aries"},
			new Data{ nType = 2, szName = "おうし座"	,key = "taurus"},
			new Data{ nType = 3, szName = "ふたご座"	,key = "gemini"},
			new Data{ nType = 4, szName = "かに座"		,key = "cancer"},
			new Data{ nType = 5, szName = "しし座"		,key = "leo"},
			new Data{ nType = 6, szName = "おとめ座"	,key = "virgo"},
			new Data{ nType = 7, szName = "てんびん座"	,key = "libra"},
			new Data{ nType = 8, szName = "さそり座"	,key = "scorpio"},
			new Data{ nType = 9, szName = "いて座"		,key = "sagittarius"},
			new Data{ nType = 10,szName = "やぎ座"		,key = "capricorn"},
			new Data{ nType = 11,szName = "みずがめ座"	,key = "aquarius"},
			new Data{ nType = 12,szName = "うお座"		,key = "pisces"},
		];
	}
}
