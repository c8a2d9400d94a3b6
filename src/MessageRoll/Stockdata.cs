/*
 * Maintains the editable stock list shown in the UI and keeps it in step with the shared
 * Stock.vStock list and a UTF-8 text file in the work folder. Add checks a code through
 * Stock.RequestAsync before listing it, Del removes an entry by code, and both set the static
 * Update flag. SaveToFile writes only when that flag is set and mirrors the list into
 * Stock.vStock. LoadToFile parses the file back and falls back to Default entries when the file
 * cannot be read or holds no entries. TextConvert rewrites the file from Shift_JIS to UTF-8.
 */
using ControlLibrary;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;
using System.Windows;

namespace MessageRoll
{
public class Stockdata
{
	#region 
	// Stock表示
	public ObservableCollection<Stock.Data> StockList { get; private set; } = new();
	// Stockフォルダー保存
	public bool Saved { get; private set; } = false;
	public static bool Update { get; set; } = false;

	public bool Check()
	{
		foreach (Stock.Data s in StockList)
		{
			// True when at least one selected entry has both a code and a name.
			if (s.Selected && !string.IsNullOrEmpty(s.strCode) && !string.IsNullOrEmpty(s.strName))
			{
				return true;
			}
		}
		return false;
	}

	//============================================================================
	// Listから検索
	public int Search(string strCode)
	{
		// Linear search for the first exact, case-sensitive code match; -1 when absent.
		for (int i = 0; i < StockList.Count(); i++)
		{
			if (strCode == StockList[i].strCode)
			{
				return i;
			}
		}
		return -1;
	}

	// Listから削除
	public int Del(string strCode)
	{
		int nIndex = Search(strCode);
		if (0 <= nIndex)
		{
			StockList.RemoveAt(nIndex);
			Update = true;
		}
		return nIndex;
	}

	//	List追加
	public async Task<int> Add(string strCode)
	{
		// Results: -2 for a code already listed, -1 when the lookup fails, otherwise the new list
		// count.
		if (0 <= Search(strCode))
		{
			return -2;
		}

		Stock.Data data = new Stock.Data { strCode = strCode };

		Stock.isSearch = true;

		// 検索リクエスト
		Stock.Data ret = await Stock.RequestAsync(data);

		Stock.isSearch = false;

		// The returned object only signals success; the object that was passed in is the one
		// listed.
		if (ret == null)
		{
			return -1;
		}

		StockList.Add(data);
		Update = true;

		return StockList.Count;
	}

	/// <summary>
	/// 株式データを一般（List<>）参照型に変更して渡す（Saveしておけばファイル読み込みする）
	/// </summary>
	public void CopyToList()
	{
		// The same Data objects are shared with Stock.vStock, so editing an entry in the UI also
		// changes that list.
		StockList.Clear();
		foreach (Stock.Data data in Stock.vStock)
		{
			StockList.Add(data);
		}
	}
	//============================================================================
	private const string _strFileName = "StockCode.txt";
	public bool SaveToFile()
	{
		// Without pending changes, nothing is written and the result is false.
		if (!Update)
		{
			return false;
		}

		Stock.vStock.Clear();
		try
		{
			using (StreamWriter sw = new(Path.Combine(App.WorkPath, _strFileName), false, Encoding.UTF8))
			{
				for (int i = 0; i < StockList.Count(); i++)
				{
					Stock.vStock.Add(StockList[i]);
					// One line per entry, such as "998407,日経平均株価,True".
					sw.WriteLine($"{StockList[i].strCode},{StockList[i].strName},{StockList[i].Selected}");
				}
			}
		}
		catch
		{
			// The list in use stays whole although the file was not written.
			Stock.vStock.Clear();
			Stock.vStock.AddRange(StockList);
			return false;
		}
		Update = false;
		// Saved stays true once any save has succeeded.
		return Saved = true;
	}
	public static bool LoadToFile()
	{
		Stock.vStock.Clear();
		string str = string.Empty;

		try
		{
			using (var sr = new StreamReader(Path.Combine(App.WorkPath, _strFileName), Encoding.UTF8))
			{
				while ((str = sr.ReadLine()) != null)
				{
					//コメント行ならスキップ
					if (str.StartsWith(';'))
					{
						continue;
					}

					string strCode, strName;
					int nIndex = str.IndexOf(',');
					if (0 <= nIndex)
					{
						// コード
						strCode = str[..nIndex];
						if (string.IsNullOrEmpty(strCode))
						{
							continue;
						}

						// 名前
						bool bSelect = true;
						// The name runs up to the last comma, so it may hold commas itself. With no
						// second comma the entry is selected; otherwise it is selected only when the
						// rest is exactly "True".
						int n = str[(nIndex + 1)..].LastIndexOf(',');
						if (0 > n)
						{
							strName = str[(nIndex + 1)..];
						}
						else
						{
							// n is measured from the start of the rest of the line, so it equals
							// the name's length. For example, "998405,TOPIX,国内指数,True" gives the
							// name "TOPIX,国内指数" selected, while "998405,TOPIX,国内指数" gives "TOPIX"
							// unselected.
							strName = str.Substring(nIndex + 1, n);
							bSelect = "True" == str[(nIndex + 1 + n + 1)..];
						}

						Stock.Data data = new()
						{
							strCode = strCode,
							strName = strName,
							Selected = bSelect
						};

						Stock.vStock.Add(data);
					}
				}
			}
			// データ未登録ならデフォルト値で登録する
			if (0 == Stock.vStock.Count())
			{
				Default();
			}
		}
		catch
		{
			// An unreadable or missing file loads the defaults and still reports true, without
			// resetting Update.
			Default();
			return true;
		}
		Update = false;
		return true;
	}
	public static bool TextConvert()
	{
		try
		{
			// Registering the code-pages provider makes Shift_JIS available through
			// Encoding.GetEncoding; any failure returns false.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

			string file = Path.Combine(App.WorkPath, _strFileName);
			string text = File.ReadAllText(file, Encoding.GetEncoding("Shift_JIS"));
			File.WriteAllText(file, text, Encoding.UTF8);
		}
		catch (Exception)
		{
			return false;
		}
		return true;
	}
		/// <summary>
		/// Appends to Stock.vStock without clearing it, and leaves Selected at its initial value;
		/// LoadToFile clears the list before calling it.
		/// </summary>
		public static void Default()
		{
			Stock.Data[] vStock =
			[
				new () { strCode = "^DJI", strName = "NYダウ" },
				new () { strCode = "^GSPC", strName = "S＆P 500" },
				new () { strCode = "998405", strName = "TOPIX,国内指数"},
				new () {strCode = "998407", strName = "日経平均株価"}
			];

			foreach (Stock.Data d in vStock)
			{
				Stock.vStock.Add(d);
			}
		}
	#endregion
	}
}
