/*
 * Maps area names to integer codes and builds a guide-page URL that carries the chosen code as its
 * overwrite_area query value. TvGuide fills its area combo box from this table and fetches the URL
 * built here.
 */
using System.Collections.Generic;

namespace MessageRoll;

/// <summary>
/// 全国のゲットガイダンスの放送局のIDリスト
/// …<see href="https://datacatalog.digital.go.jp/dataset/g_guide-001">データカタログサイトのページ</see>
/// </summary>
public static class GGuideAreaMaster
{
	/// <summary>
	/// Returns the live dictionary instance itself, so anything that enumerates or changes it sees
	/// the same table as GetOverwriteUrl.
	/// </summary>
	public static Dictionary<string, int> TBL => AreaCodes;

	/// <summary>
	/// The lookup ignores case through the comparer, so "大阪" yields ...?overwrite_area=40. A name
	/// not in the table falls back to 23, the code listed for 東京.
	/// </summary>
	public static string GetOverwriteUrl(string areaName) => $"https://bangumi.org/?overwrite_area={
		(AreaCodes.TryGetValue(areaName, out var code) ? code : 23)}";

	private static readonly Dictionary<string, int> AreaCodes
		= new(comparer: System.StringComparer.OrdinalIgnoreCase)
	{
		{ "札幌", 10 },
		{ "函館", 11 },
		{ "旭川", 12 },
		{ "帯広", 13 },
		{ "釧路", 14 },
		{ "北見", 15 },
		{ "室蘭", 16 },
		{ "宮城", 17 },
		{ "秋田", 18 },
		{ "山形", 19 },
		{ "岩手", 20 },
		{ "福島", 21 },
		{ "青森", 22 },
		{ "東京", 23 },
		{ "神奈川", 24 },
		{ "群馬", 25 },
		{ "茨城", 26 },
		{ "千葉", 27 },
		{ "栃木", 28 },
		{ "埼玉", 29 },
		{ "長野", 30 },
		{ "新潟", 31 },
		{ "山梨", 32 },
		{ "愛知", 33 },
		{ "石川", 34 },
		{ "静岡", 35 },
		{ "福井", 36 },
		{ "富山", 37 },
		{ "三重", 38 },
		{ "岐阜", 39 },
		{ "大阪", 40 },
		{ "京都", 41 },
		{ "兵庫", 42 },
		{ "和歌山", 43 },
		{ "奈良", 44 },
		{ "滋賀", 45 },
		{ "広島", 46 },
		{ "岡山", 47 },
		{ "島根", 48 },
		{ "鳥取", 49 },
		{ "山口", 50 },
		{ "愛媛", 51 },
		{ "香川", 52 },
		{ "徳島", 53 },
		{ "高知", 54 },
		{ "福岡", 55 },
		{ "熊本", 56 },
		{ "長崎", 57 },
		{ "鹿児島", 58 },
		{ "宮崎", 59 },
		{ "大分", 60 },
		{ "佐賀", 61 },
		{ "沖縄", 62 },
		{ "北九州", 63 },
	};
}
