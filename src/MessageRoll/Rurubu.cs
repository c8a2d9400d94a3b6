/*
 * Scrapes a travel-article site. CategoryList reads the home page's navigation into s_vCategory,
 * and GroupList reads one category page's tag links into s_vGroup. The user's chosen categories
 * live in s_vSelect, which is written to and read from XML. Access splits the MaxRolls budget
 * evenly over the selected categories, and Analyze cuts each fetched page apart at fixed marker
 * strings to build articles with a photo, title, link and tag. Backup and isUpdate snapshot the
 * selection and report whether it has changed. All the lists are static, so every instance shares
 * them.
 */
using ControlLibrary;
using MessageRoll.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;

namespace MessageRoll
{
	public class Rurubu : IAccess<Rurubu.Data>
	{
		/// <summary>
		/// １ページのカテゴリリスト
		/// </summary>
		public static List<Category> s_vCategory { get; private set; } = [];
		/// <summary>
		/// カテゴリ内タグ（グループ）リスト
		/// </summary>
		public static List<Category> s_vGroup { get; private set; } = [];
		/// <summary>
		/// 指定カテゴリ（複数可能）
		/// </summary>
		public static List<Category> s_vSelect { get; private set; } = [];
		/// <summary>
		/// 複数指定するためもしもの時のバックアップ用
		/// </summary>
		private static List<Category> s_vBackup = [];
		/// <summary>
		/// ホーム
		/// </summary>
		private const string HOME = "https://rurubu.jp/andmore";
		/// <summary>
		/// 保存を促すため表示内容をバックアップする
		/// </summary>
		public static string Title { get; set; }
		#region アクセス
		/// <summary>
		/// HomeからカテゴリパスとListレイアウト分析（まずはこれを読み込む）
		/// </summary>
		public static async System.Threading.Tasks.Task CategoryList()
		{
			// Cleared first, so after a failed fetch the list is empty rather than stale; errors
			// are swallowed.
			s_vCategory.Clear();

			try
			{
				string strData = await Libs.Http.GetStringAsync(HOME);
				if (!Libs.GetText(out string strList, strData, "class=\"g-gnav\">", "</nav>"))
				{
					return;
				}
				// The navigation block is cut at each closing list item; a piece is kept only if
				// it has both a link and a label. Titles are HTML-decoded, while URLs are kept as
				// found.
				foreach (string strLine in strList.Split(["</li>"], StringSplitOptions.None))
				{
					if (Libs.GetText(out string url, strLine, "<a href=\"", "\"") && Libs.GetText(out string title, strLine, "g-gnav-item__label\">", "</span"))
					{
						s_vCategory.Add(new()
						{
							Title = WebUtility.HtmlDecode(title),
							URL = url
						});
					}
				}
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// カテゴリ内にあるグループリストを取得
		/// </summary>
		public static async System.Threading.Tasks.Task GroupList(string catUrl)
		{
			// Same pattern as CategoryList, but on the given category page's tag list.
			s_vGroup.Clear();

			try
			{
				// Line数は最大５０行ちかく。
				string strData = await Libs.Http.GetStringAsync(catUrl);
				if (!Libs.GetText(out string strList, strData, "p-tag-group--article-list\"", "</ul>"))
				{
					return;
				}
				foreach (string strLine in strList.Split(["</li>"], StringSplitOptions.None))
				{
					if (Libs.GetText(out string url, strLine, "<a href=\"", "\"") && Libs.GetText(out string title, strLine, "c-keyword-tag__link\">", "</a"))
					{
						s_vGroup.Add(new()
						{
							Title = WebUtility.HtmlDecode(title),
							URL = url
						});
					}
				}
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// 指定されているか
		/// </summary>
		/// <param name="s">Category</param>
		/// <returns>true / false</returns>
		public static bool isSelect(Category s)
		{
			// Matching uses the title only, so two categories with the same title but different
			// URLs count as one.
			return 0 <= s_vSelect.FindIndex(n => n.Title == s.Title);
		}
		public static void Backup()
		{
			// The new list holds the same Category objects, so only membership changes are
			// detected, not edits to an entry.
			s_vBackup = new List<Category>(s_vSelect);
		}

		public static bool isUpdate()
		{
			// Different counts mean a change; with equal counts, every backed-up title must still
			// be selected.
			if (s_vBackup.Count != s_vSelect.Count)
			{
				return true;
			}
			foreach (Category b in s_vBackup)
			{
				if (!isSelect(b))
				{
					return true;
				}
			}
			return false;
		}
		//===========================================================================
		/// <summary>
		/// るるぶ＆Moreデータ取得
		/// </summary>
		/// <param name="main">MainWindow</param>
		/// <returns>取得リストまたはnull</returns>
		public virtual async System.Threading.Tasks.Task<List<Data>> Access(MainWindow main)
		{
			// With nothing selected the first category is used, so CategoryList must have loaded
			// at least one entry; when its fetch failed there is nothing to request.
			if (0 == s_vSelect.Count)
			{
				if (0 == s_vCategory.Count)
				{
					return null;
				}
				// The fallback stays in s_vSelect, so it is also saved to XML and seen by
				// isUpdate.
				s_vSelect.Add(s_vCategory.First());
			}
			List<Data> vData = [];
			// Integer division with a floor of 1: MaxRolls 10 over 3 categories gives 3 each, so 9
			// in total; MaxRolls 2 over 5 categories gives 1 each, so 5 in total.
			int maxCount = Math.Max(1, Settings.Default.MaxRolls / s_vSelect.Count);
			foreach (Category s in s_vSelect)
			{
				// Categories are fetched one after another; a failed or cancelled category adds
				// nothing, and the loop continues with the next.
				List<Data> list = await RequestAsync(s.URL, maxCount, main);
				if (list != null)
				{
					foreach (Data d in list)
					{
						vData.Add(d);
					}
				}
			}
			return vData;
		}
		/// <summary>
		/// リクエスト取得
		/// </summary>
		/// <param name="url">アクセスURL</param>
		/// <param name="maxCount">取得件数</param>
		/// <param name="main">MainWindow</param>
		/// <returns>取得リストまたはnull</returns>
		private async System.Threading.Tasks.Task<List<Data>> RequestAsync(string url, int maxCount, MainWindow main)
		{
			List<Data> vData = [];
			try
			{
				// Any network or parsing error, and a cancel reported by Analyze, all come back to
				// Access as null.
				string strData = await Libs.Http.GetStringAsync(url);
				if (string.IsNullOrEmpty(strData))
				{
					return null;
				}

				if (!await Analyze(vData, strData, maxCount, main))
				{
					return null;
				}
			}
			catch
			{
				return null;
			}

			return vData;
		}
		/// <summary>
		/// ドキュメント分析
		/// </summary>
		/// <param name="vData">結果格納先</param>
		/// <param name="strData">解析文字列</param>
		/// <param name="maxCount">最大件数</param>
		/// <param name="main">MainWindow</param>
		private async System.Threading.Tasks.Task<bool> Analyze(List<Data> vData, string strData, int maxCount, MainWindow main)
		{
			// クラス記述
			// <section class="clearfix p-article p-article-group"
			// </section>
			// <a href="https://rurubu.jp/andmore/hotel/view/id/KY14_00029436"
			int i = strData.IndexOf("p-article p-article-group\"");
			// Text before the first section marker is ignored, and a page without the marker
			// fails.
			if (0 > i)
			{
				return false;
			}
			// The text starts with the marker, so the first split piece is empty and yields no
			// articles.
			string[] sections = strData[i..].Split(["p-article p-article-group\""], StringSplitOptions.None);
			foreach (string section in sections)
			{
				// Each section is cut at the thumbnail marker, and pieces without an image tag are
				// skipped.
				string[] articles = section.Split(["p-article-list-item__thumb\">"], StringSplitOptions.None);
				foreach (string article in articles)
				{
					if (main.isCancel)
					{
						return false;
					}
					i = article.IndexOf("img src=\"");
					if (0 <= i)
					{
						// Fields are searched in a fixed order. i advances by each found value's
						// length, so later searches start no earlier than the image position, and
						// any field may be missing.
						Data data = new();
						// 写真
						if (Libs.GetText(out string path, article[i..], "img src=\"", "\""))
						{
							i += path.Length;
							// Each photo download is awaited in turn through the window's
							// dispatcher.
							data.Photo = await DownloadImage.Get(path, main.Dispatcher);
						}
						// タイトル
						if (Libs.GetText(out string title, article[i..], "alt=\"", "\""))
						{
							i += title.Length;
							data.Title = title;
						}
						// URL
						if (Libs.GetText(out string url, article[i..], "href=\"", "\""))
						{
							i += url.Length;
							data.URL = url;
						}
						// タグ
						if (Libs.GetText(out string tag, article[i..], "article-tag__name\">", "</span"))
						{
							i += tag.Length;
							data.Tag = tag;
						}
						// Articles whose photo failed to load are dropped and do not count toward
						// maxCount.
						if (null != data.Photo)
						{
							vData.Add(data);
							if (maxCount <= vData.Count)
							{
								return true;
							}
						}
					}
				}
			}
			return true;
		}
		/// <summary>
		/// その他
		/// </summary>
		public class Data
		{
			/// <summary>
			/// dataタグ（エリアまたはジャンル）
			/// </summary>
			public string Tag;
			/// <summary>
			/// ヘッドタイトル
			/// </summary>
			public string Title;
			/// <summary>
			/// タイトルリンク
			/// </summary>
			public string URL;
			/// <summary>
			/// 写真
			/// </summary>
			public System.Windows.Media.Imaging.BitmapSource Photo;
		}
		#endregion
		#region XML読み書き
		/// <summary>
		/// XML書き込み
		/// </summary>
		/// <param name="writer">出力先</param>
		public static void WriteXml(XmlWriter writer)
		{
			// Writes the display title plus one Select element holding the title and URL of each
			// chosen category.
			writer.WriteStartElement("Rurubu");
			writer.WriteElementString("Title", Title);
			foreach (Category s in s_vSelect)
			{
				writer.WriteStartElement("Select");
				writer.WriteElementString("Title", s.Title);
				writer.WriteElementString("URL", s.URL);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
		/// <summary>
		/// XML読み込み
		/// </summary>
		/// <param name="reader">読み込み先</param>
		public static void ReadXml(XmlReader reader)
		{
			// The selection is replaced, not merged.
			s_vSelect.Clear();
			while (reader.Read())
			{
				if (XmlNodeType.EndElement == reader.NodeType && reader.Name == "Rurubu")
				{
					break;
				}

				if (XmlNodeType.Element == reader.NodeType)
				{
					switch (reader.Name)
					{
						case "Title":
							Title = Libs.CheckValue(reader.ReadString(), "");
							break;
						// Title and URL inside Select are handled by the inner loop, so they do
						// not reach the outer Title case.
						case "Select":
							Category category = new();
							while (reader.Read())
							{
								if ((XmlNodeType.EndElement == reader.NodeType) && (reader.Name == "Select"))
								{
									// A category is added only at its closing tag, so a Select
									// element without one is lost.
									s_vSelect.Add(category);
									break;
								}
								if (XmlNodeType.Element == reader.NodeType)
								{
									switch (reader.Name)
									{
										case "Title":
											category.Title = Libs.CheckValue(reader.ReadString(), string.Empty);
											break;
										case "URL":
											category.URL = Libs.CheckValue(reader.ReadString(), string.Empty);
											break;
									}
								}
							}
							break;
					}
				}
			}
		}
		#endregion
		/// <summary>
		/// カテゴリー定義
		/// </summary>
		public class Category
		{
			public string Title { get; set; }
			public string URL { get; set; }
		};
	}
}
