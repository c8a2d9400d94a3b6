/*
 * Downloads the selected area's guide page and cuts it into slide panels by fixed HTML markers.
 * Each panel that has the needed fields and a loadable image becomes a Data item holding a title,
 * time, link and photo. Access fetches the page and hands it to Analyze, which reads the TvGuide
 * bitmask and splits the MaxRolls budget across the enabled sections. Analyze then runs each
 * section parser in a fixed bit order, and all parsers append to one shared list. The static _main
 * and _allocation fields are set during Access and read by every parser. LoadParameter and
 * SaveParameter move the area name and the same bitmask between the settings and a combo box and
 * checked list box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using static MessageRoll.Properties.Settings;

namespace MessageRoll;

/// <summary>
/// ゲットガイダンスからTV番組のインフォを取得
/// </summary>
public class TvGuide : IAccess<TvGuide.Data>
{
	/// <summary>
	/// 1要素分と指定された時の、変数的なもの
	/// </summary>
	public class Data
	{
		public string Title;
		/// <summary>
		/// Stays null when Convert finds no time element in a panel.
		/// </summary>
		public string Time;
		public string Guide;
		/// <summary>
		/// An item is added to the list only after this has been set to a non-null image.
		/// </summary>
		public BitmapSource Photo;
	}
	// ロール数
	private static int _allocation = Default.MaxRolls;
	// Window のコピー
	private static MainWindow _main = null;
	// 選択中のエリア名
	public static string Title => Default.TvGArea;
	// アクセスして件数 Max 個とって来る
	public virtual async Task<List<Data>> Access(MainWindow main)
	{
		// Stored so that each parser can pass its Dispatcher to the image download; if main is
		// null, a null dispatcher is passed.
		_main = main;
		var vData = new List<Data>();
		var url = GGuideAreaMaster.GetOverwriteUrl(Default.TvGArea);
		try
		{
			var html = await ControlLibrary.Libs.Http.GetStringAsync(url);
			if (string.IsNullOrEmpty(html))
			{
				// Null, not an empty list, tells the caller that nothing could be read.
				return null;
			}
			// When Analyze fails, any items it already appended are discarded and null is
			// returned.
			if (!await Analyze(vData, html))
			{
				return null;
			}
			return vData;
		}
		catch (System.Exception)
		{
			// On an exception, the items gathered so far are returned instead of null, trimmed to
			// the first MaxRolls of them.
			var max = Default.MaxRolls;
			if (vData.Count <= max)
			{
				return vData;
			}
			return vData.GetRange(0, max);
		}
	}
	// ベタの情報から名前リストとその他を取り出す
	private static async Task<bool> Analyze(List<Data> vData, string html)
	{
		// The page must contain a selected option's value attribute; without one, Analyze reports
		// failure before any section is parsed.
		if (!ControlLibrary.Libs.GetText(out var key, html, "selected=\"selected\" value=\"", "\""))
		{
			return false;
		}
		// The number of set bits is the number of enabled sections. A zero mask is replaced by
		// MAIN only, and that change is written back to the setting.
		var i = System.Numerics.BitOperations.PopCount((uint)Default.TvGuide);
		if (0 == i)
		{
			++i;
			Default.TvGuide = 1;
		}
		// With MaxRolls 20 and three sections, each section gets 20/3+1 = 7 items. With one
		// section it gets 20/1+0 = 20. Because of the +1, the shares can add up to more than
		// MaxRolls (7×3 = 21), so the MaxRolls checks inside the parsers end the last section
		// early.
		_allocation = Default.MaxRolls / i + ((1 == i) ? 0 : 1);
		// The order of these tests fixes the order of items in the list; once MaxRolls is reached,
		// later sections add nothing.
		try
		{
			// MAIN
			if (0 != (Default.TvGuide & 0x_0001)) await MainContent(vData, html);
			// NOW ON AIR
			if (0 != (Default.TvGuide & 0x_0002)) await NowOnAir(vData, html);
			// NEXT ON AIR
			if (0 != (Default.TvGuide & 0x_0004)) await NextOnAir(vData, html);
			// TVerピックアップ
			if (0 != (Default.TvGuide & 0x_0008)) await TVerPickup(vData, html);
			// 配信ピックアップ
			if (0 != (Default.TvGuide & 0x_0010)) await VODPickup(vData, html);
			// Locipoピックアップ
			if (0 != (Default.TvGuide & 0x_0020)) await LocipoPickup(vData, html);
			// 季節のドラマ
			if (0 != (Default.TvGuide & 0x_0040)) await FeaturedDrama(vData, html);
			// 出演中のタレント
			if (0 != (Default.TvGuide & 0x_0080)) await Talent(vData, html);
			// 注目のドラマ
			if (0 != (Default.TvGuide & 0x_0100)) await Drama(vData, html);
			// 注目のバラエティー
			if (0 != (Default.TvGuide & 0x_0200)) await Variety(vData, html);
			// 注目のアニメ番組
			if (0 != (Default.TvGuide & 0x_0400)) await Anime(vData, html);
			// 注目の音楽番組
			if (0 != (Default.TvGuide & 0x_0800)) await Music(vData, html);
			// 注目のスポーツ番組
			if (0 != (Default.TvGuide & 0x_1000)) await Sports(vData, html);
		}
		catch (System.Exception)
		{
			// Any exception from a parser makes Access return null, dropping the items already
			// gathered.
			return false;
		}
		return true;
	}
	// データを取り出し返す
	public static void LoadParameter
		(
			ComboBox cmbBox,
			ControlLibrary.CheckedListBox listBox
		)
	{
		// Items follow the dictionary's enumeration order. The selected item is matched with a
		// case-sensitive ==, unlike the table's case-insensitive lookup, and index 0 is used when
		// nothing matches.
		var i = -1;
		cmbBox.Items.Clear();
		foreach (var v in GGuideAreaMaster.TBL)
		{
			var n = cmbBox.Items.Add(v.Key);
			if (v.Key == Title)
			{
				i = n;
			}
		}
		cmbBox.SelectedIndex = (i < 0) ? 0 : i;
		// Each entry's value is its bit and its checked state comes from the current mask; these
		// bits must match the ones Analyze tests.
		var items = new System.Collections.ObjectModel.ObservableCollection<ControlLibrary.CheckedListBoxItem>();
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"MAIN",
				0x_0001,
				0 != (Default.TvGuide & 0x_0001)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"NOW ON AIR",
				0x_0002,
				0 != (Default.TvGuide & 0x_0002)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"NEXT ON AIR",
				0x_0004,
				0 != (Default.TvGuide & 0x_0004)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"TVerピックアップ",
				0x_0008,
				0 != (Default.TvGuide & 0x_0008)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"配信ピックアップ",
				0x_0010,
				0 != (Default.TvGuide & 0x_0010)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"Locipoピックアップ",
				0x_0020,
				0 != (Default.TvGuide & 0x_0020)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"季節のドラマ",
				0x_0040,
				0 != (Default.TvGuide & 0x_0040)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"出演中のタレント",
				0x_0080,
				0 != (Default.TvGuide & 0x_0080)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"注目のドラマ",
				0x_0100,
				0 != (Default.TvGuide & 0x_0100)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"注目のバラエティー",
				0x_0200,
				0 != (Default.TvGuide & 0x_0200)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"注目のアニメ番組",
				0x_0400,
				0 != (Default.TvGuide & 0x_0400)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"注目の音楽番組",
				0x_0800,
				0 != (Default.TvGuide & 0x_0800)
			));
		items.Add(new ControlLibrary.CheckedListBoxItem
			(
				"注目のスポーツ番組",
				0x_1000,
				0 != (Default.TvGuide & 0x_1000)
			));
		listBox.ItemsSource = items;
		// Selects the first checked entry, if there is one.
		var selected = System.Linq.Enumerable.FirstOrDefault(items, d => d.IsChecked);
		if (null != selected)
		{
			listBox.SelectedItem = selected;
		}
	}
	// データを保存へ渡す
	public static bool SaveParameter
		(
			string area,
			ControlLibrary.CheckedListBox listBox
		)
	{
		// An empty or null selection returns false and leaves both settings unchanged.
		var items = listBox.GetSelectedList();
		if (null == items || !items.Any())
		{
			return false;
		}
		Default.TvGArea = area;
		// The mask is rebuilt from zero so that unchecked sections are cleared; any ValueMember
		// that is not an int is ignored.
		Default.TvGuide = 0;
		foreach (var v in items)
		{
			if (v.ValueMember is int i)
			{
				Default.TvGuide |= i;
			}
		}
		return true;
	}
	// MAIN
	private static async Task MainContent
		(
			List<Data> vData,
			string html
		)
	{
		// Nothing is parsed once the shared list already holds MaxRolls items.
		if (Default.MaxRolls <= vData.Count)
		{
			return;
		}
		if (!ControlLibrary.Libs.GetText(out var content, html,
			"id=\"main-content\">",
			"</section>"))
		{
			return;
		}
		// Any piece lacking an href, title, text or src is skipped, including the text before the
		// first marker when it lacks them.
		var array = content.Split("class=\"swiper-slide\">");
		if (0 == array.Length)
		{
			return;
		}
		var count = 0;
		foreach (var a in array)
		{
			if (!ControlLibrary.Libs.GetText(out var href, a,
				"a href=\"",
				"\""))
			{
				continue;
			}
			if (!ControlLibrary.Libs.GetText(out var title, a,
				"=\"title\">",
				"</p>"))
			{
				continue;
			}
			if (!ControlLibrary.Libs.GetText(out var time, a,
				"=\"text\">",
				"</p>"))
			{
				continue;
			}
			if (!ControlLibrary.Libs.GetText(out var src, a,
				"src=\"",
				"\""))
			{
				continue;
			}
			var data = new Data()
			{
				Title = WebUtility.HtmlDecode(title),
				Time = time,
				Guide = href,
			};
			var c = src.IndexOf("?");
			var s = (c < 0) ? src : src.Substring(0, c);
			data.Photo = await ControlLibrary.DownloadImage.Get(
				s.StartsWith("//") ? "https:" + s : s, _main?.Dispatcher);
			// A panel whose image fails to load is dropped and does not count toward this
			// section's _allocation.
			if (null != data.Photo)
			{
				vData.Add(data);
				++count;
				if (_allocation <= count)
				{
					break;
				}
			}
			// Checked after every panel so that the total never passes MaxRolls, even while this
			// section's own share is not yet used up.
			if (Default.MaxRolls <= vData.Count)
			{
				return;
			}
		}
	}
	// NOW ON AIR
	private static async Task NowOnAir
		(
			List<Data> vData,
			string html
		)
	{
		// These wrappers only name the element id passed to Convert; the id must match the page's
		// slidelist element.
		await Convert(vData, html, "slidelist_now_on_air");
	}
	// NEXT ON AIR
	private static async Task NextOnAir
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_next_on_air");
	}
	// TVerピックアップ
	private static async Task TVerPickup
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_tverpickup");
	}
	// 配信ピックアップ
	private static async Task VODPickup
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_vodpickup");
	}
	// Locipoピックアップ
	private static async Task LocipoPickup
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_locipopickup");
	}
	// 季節のドラマ
	private static async Task FeaturedDrama
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_featureddrama");
	}
	// 出演中のタレント
	private static async Task Talent
		(
			List<Data> vData,
			string html
		)
	{
		// Works like Convert, except that the time element is required and the title and time use
		// different class markers.
		if (Default.MaxRolls <= vData.Count)
		{
			return;
		}
		if (!ControlLibrary.Libs.GetText(out var content, html,
			"id=\"slidelist_talent\">",
			"</script>"))
		{
			return;
		}
		var array = content.Split("class=\"swiper-slide content-panel\"");
		if (0 == array.Length)
		{
			return;
		}
		var count = 0;
		foreach (var a in array)
		{
			if (!ControlLibrary.Libs.GetText(out var href, a,
				"a href=\"",
				"\""))
			{
				continue;
			}
			if (!ControlLibrary.Libs.GetText(out var title, a,
				"\"title motoyafont\">",
				"</p>"))
			{
				continue;
			}
			if (!ControlLibrary.Libs.GetText(out var time, a,
				"\"time motoyafont\">",
				"</p>"))
			{
				continue;
			}
			if (!ControlLibrary.Libs.GetText(out var src, a,
				"data-src=\"",
				"\""))
			{
				continue;
			}
			var c = src.IndexOf("?");
			var s = (c < 0) ? src : src.Substring(0, c);
			// Images whose path ends in .webp are skipped before any download is tried.
			if (s.EndsWith(".webp"))
			{
				continue;
			}
			var data = new Data()
			{
				Title = WebUtility.HtmlDecode(title),
				Time = time,
				Guide = href,
			};
			data.Photo = await ControlLibrary.DownloadImage.Get(
				s.StartsWith("//") ? "https:" + s : s, _main?.Dispatcher);
			if (null != data.Photo)
			{
				vData.Add(data);
				++count;
				if (_allocation <= count)
				{
					break;
				}
			}
			if (Default.MaxRolls <= vData.Count)
			{
				return;
			}
		}
	}
	// 注目のドラマ
	private static async Task Drama
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_drama");
	}
	// 注目のバラエティー
	private static async Task Variety
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_variety");
	}
	// 注目のアニメ番組
	private static async Task Anime
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_anime");
	}
	// 注目の音楽番組
	private static async Task Music
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_music");
	}
	// 注目のスポーツ番組
	private static async Task Sports
		(
			List<Data> vData,
			string html
		)
	{
		await Convert(vData, html, "slidelist_sports");
	}
	// key に紐付いている配列を取り出す
	private static async Task Convert
		(
			List<Data> vData,
			string html,
			string key
		)
	{
		if (Default.MaxRolls <= vData.Count)
		{
			return;
		}
		// The section runs from the id marker to the next </script>; if either marker is missing,
		// this section adds nothing.
		if (!ControlLibrary.Libs.GetText(out var content, html,
			"id=\"" + key + "\">",
			"</script>"))
		{
			return;
		}
		var array = content.Split("class=\"swiper-slide content-panel\"");
		if (0 == array.Length)
		{
			return;
		}
		var count = 0;
		foreach (var a in array)
		{
			if (!ControlLibrary.Libs.GetText(out var href, a,
				"a href=\"",
				"\""))
			{
				continue;
			}
			if (!ControlLibrary.Libs.GetText(out var title, a,
				"=\"title\">",
				"</p>"))
			{
				continue;
			}
			if (!ControlLibrary.Libs.GetText(out var src, a,
				"data-src=\"",
				"\""))
			{
				continue;
			}
			var data = new Data()
			{
				Title = WebUtility.HtmlDecode(title),
				Guide = href,
			};
			// Time is optional here, so a panel without a time element is still kept.
			if (ControlLibrary.Libs.GetText(out var time, a,
				"=\"time\">",
				"</p>"))
			{
				data.Time = time;
			}
			var c = src.IndexOf("?");
			var s = (c < 0) ? src : src.Substring(0, c);
			data.Photo = await ControlLibrary.DownloadImage.Get(
				s.StartsWith("//") ? "https:" + s : s, _main?.Dispatcher);
			if (null != data.Photo)
			{
				vData.Add(data);
				++count;
				if (_allocation <= count)
				{
					break;
				}
			}
			if (Default.MaxRolls <= vData.Count)
			{
				return;
			}
		}
	}
}
