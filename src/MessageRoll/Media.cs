/*
 * Collects image and video files from up to four wildcard paths and hands them out in batches of
 * at most four per Access call. UpdateFiles fills a per-instance buffer by enumerating each path's
 * folder with its file-name pattern. Access takes items from the front of that buffer, attaching
 * bitmaps to images and, when Snapshot is on, thumbnail frames to videos. It then removes the
 * consumed items so the next call continues where this one stopped. An empty buffer is refilled,
 * and Reset empties every window's buffer to force a rescan. The static settings are stored in XML
 * and compared with a backup copy to detect edits.
 */
using ControlLibrary;
using System;
using System.Collections.Generic;
using System.Xml;

namespace MessageRoll
{
	public class Media : IAccess<Media.Data>
	{
		/// <summary>
		/// 動画サムネイル再生リセット
		/// </summary>
		public static void Reset()
		{
			foreach (MainWindow win in App.WindowData)
			{
				// Only windows whose media entry holds a Media instance are cleared; their next
				// Access rescans the folders.
				if (win.MessageData.Find(n => n.type == RollType.Media).item is Media media)
				{
					media._vBuffer.Clear();
				}
			}
		}
		#region アクセス
		/// <summary>
		/// Pending files not yet handed out, kept across Access calls.
		/// </summary>
		private List<Data> _vBuffer = [];
		private FileThumbnail.ThumbnailImage _thumb = new(10);
		/// <summary>
		/// 動画表示名
		/// </summary>
		public static bool MediaName { get; set; } = true;
		/// <summary>
		/// 動画サムネイル
		/// </summary>
		public static bool Snapshot { get; set; } = false;
		/// <summary>
		/// 動画ミュート
		/// </summary>
		public static int MediaMute { get; set; } = -1;
		/// <summary>
		/// 動画ファイルパス(*[qa-p][0-9]*.*)
		/// </summary>
		public static string Media1 { get; set; } = string.Empty;
		/// <summary>
		/// 動画ファイルパス(*[qa-p][0-9]*.*.*)
		/// </summary>
		public static string Media2 { get; set; } = string.Empty;
		/// <summary>
		/// 動画ファイルパス(*[qa-p][0-9]*.*.*)
		/// </summary>
		public static string Media3 { get; set; } = string.Empty;
		/// <summary>
		/// 動画ファイルパス(*[qa-p][0-9]*[av][0-9]*.*)
		/// </summary>
		public static string Media4 { get; set; } = string.Empty;
		// バックアップ用
		private static string backMedia1 = string.Empty;
		private static string backMedia2 = string.Empty;
		private static string backMedia3 = string.Empty;
		private static string backMedia4 = string.Empty;
		private static bool backMediaName = false;
		private static bool backSnapshot = false;
		/// <summary>
		/// These start out different from the setting defaults (mute 0 against -1, name false
		/// against true), so isUpdate reports a change until Backup has been called once.
		/// </summary>
		private static int backMediaMute = 0;
		public static bool isUpdate(bool all = true)
		{
			// With all false, only the four paths are compared and the display options are
			// ignored.
			return all ? (backMedia1 != Media1 || backMedia2 != Media2 || backMedia3 != Media3 || backMedia4 != Media4 || backMediaName != MediaName || backSnapshot != Snapshot || backMediaMute != MediaMute) : (backMedia1 != Media1 || backMedia2 != Media2 || backMedia3 != Media3 || backMedia4 != Media4);
		}

		public static void Backup()
		{
			backMedia1 = Media1;
			backMedia2 = Media2;
			backMedia3 = Media3;
			backMedia4 = Media4;
			backMediaMute = MediaMute;
			backMediaName = MediaName;
			backSnapshot = Snapshot;
		}
		//===========================================================================
		public virtual async System.Threading.Tasks.Task<List<Data>> Access(MainWindow main)
		{
			List<Data> vData = [];

			// Only an empty buffer is refilled, so one folder scan serves several Access calls.
			if (0 == _vBuffer.Count)
			{
				// ↓フォルダ解析
				UpdateFiles(_vBuffer, false, main);
			}
			// メディア４個まで処理する
			int cnt = 0;
			// ファイルの数だけ繰り返し
			foreach (Data data in _vBuffer)
			{
				if (main.isCancel)
				{
					return null;
				}

				if (MediaType.Image == data.type)
				{
					// Images get their bitmap only at hand-out time, not during the scan.
					data.bmp = new System.Windows.Media.Imaging.BitmapImage(Libs.MediaUri(data.uri));
				}
				else if (MediaType.Video == data.type && Snapshot)
				{
					// 動画スナップショット
					List<FileThumbnail.THUMB> thumb = await _thumb.Thumbnail(data.uri, 260, 10, main.CancelToken);
					// Each returned frame becomes its own Snapshot record carrying the frame time
					// and the source slot, and it is placed ahead of the video's own record.
					if (thumb != null)
					{
						foreach (FileThumbnail.THUMB t in thumb)
						{
							vData.Add(new Data { uri = data.uri, type = MediaType.Snapshot, bmp = t.bitmap, pos = t.time, no = data.no });
						}
					}
				}
				// cnt counts buffer items, not output records, so with snapshots the returned list
				// can hold more than four entries.
				cnt++;
				vData.Add(data);

				if (4 <= cnt)
				{
					break;
				}
			}
			// 分析済みファイルを削除
			if (0 < _vBuffer.Count)
			{
				// Drops exactly the items handed out; for example, a buffer of 10 leaves 6 after
				// one call. A cancel returns before this point, so those items are offered again.
				_vBuffer.RemoveRange(0, cnt);
			}

			return vData;
		}
		#endregion
		/// <summary>
		/// 動画情報取得
		/// </summary>
		/// <param name="vList">取得情報</param>
		/// <param name="bCheck">true：各指定で１件取得すれば次へ（素早い検索）</param>
		/// <param name="main">キャンセル用（必要に応じて指定：null可）</param>
		/// <returns>真により処理内容が変化する： 0以上（成功：エラー回数）/ -1（失敗：キャンセル）</returns>
		public static int UpdateFiles(List<Data> vList, bool bCheck = false, MainWindow main = null)
		{
			// The list is always rebuilt from scratch.
			vList.Clear();

			List<string> vMedia =
			[
				Media1,
				Media2,
				Media3,
				Media4,
			];

			int cntE = 0;   // 未設定エラー
			int cntM = 0;   // 未設定動画の数
			try
			{
				foreach (string str in vMedia)
				{
					// 処理キャンセル
					if (true == main?.isCancel)
					{
						return -1;
					}
					// Incremented before the empty check, so cntM is the 1-based slot even for
					// skipped entries, and no = cntM - 1 runs from 0 to 3.
					cntM++; // 動画設定書き込み位置
					// An empty entry or one starting with "-" counts as unset, and it is skipped
					// rather than treated as a failure.
					if (string.IsNullOrEmpty(str) || str.StartsWith("-"))
					{
						cntE++;
						continue;
					}

					// The setting is split into a folder and a file-name pattern, and only that
					// folder's top level is searched.
					string path = System.IO.Path.GetDirectoryName(str);
					string name = System.IO.Path.GetFileName(str);
					bool found = false;
					foreach (string file in System.IO.Directory.EnumerateFiles(path, name, System.IO.SearchOption.TopDirectoryOnly))
					{
						// 処理キャンセル
						if (true == main?.isCancel)
						{
							return -1;
						}
						MediaType s = GetMediaType(System.IO.Path.GetExtension(file).ToLower());
						if (MediaType.Unknown != s)
						{
							vList.Add(new Data { uri = file, type = s, no = cntM - 1 });
							// In quick-check mode, one usable file per slot is enough to move on.
							if (true == bCheck)
							{
								found = true;
								break;
							}
						}
					}
					// 該当ビデオなし
					if (true == bCheck && !found)
					{
						// In quick-check mode, the result is the 1-based slot whose pattern
						// matched nothing; for example, 2 means Media2 found no file.
						return cntM;
					}
				}
			}
			catch
			{
				// 該当ビデオなし
				if (true == bCheck)
				{
					return cntM;
				}
			}
			// 指定がすべてエラーなら失敗
			return cntE != 4 ? 0 : -1;
		}
		/// <summary>
		/// 拡張子からメディアタイプ見つける
		/// </summary>
		/// <param name="ext">拡張子文字列</param>
		/// <returns>種類</returns>
		private static MediaType GetMediaType(string ext)
		{
			// The lowercased extension is looked up in the video list first, so ".gif" counts as a
			// video.
			return 0 <= Array.IndexOf(Video, ext) ? MediaType.Video : 0 <= Array.IndexOf(Image, ext) ? MediaType.Image : MediaType.Unknown;
		}
		/// <summary>
		/// 拡張子定義
		/// </summary>
		public static readonly string[] Video = [".mp4", ".wmv", ".avi", ".gif"];
		public static readonly string[] Image = [".bmp", ".png", ".jpg", ".jpeg"];
		#region XML読み書き
		/// <summary>
		/// XML書き込み
		/// </summary>
		/// <param name="writer">出力先</param>
		public static void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("Media");
			writer.WriteElementString("Media1", Media1);
			writer.WriteElementString("Media2", Media2);
			writer.WriteElementString("Media3", Media3);
			writer.WriteElementString("Media4", Media4);
			// Numbers and bools are written through interpolation, so the bools appear as "True"
			// or "False".
			writer.WriteElementString("MediaMute", $"{MediaMute}");
			writer.WriteElementString("MediaName", $"{MediaName}");
			writer.WriteElementString("Snapshot", $"{Snapshot}");
			writer.WriteEndElement();
		}
		/// <summary>
		/// XML読み込み
		/// </summary>
		/// <param name="reader">読み込み先</param>
		public static void ReadXml(XmlReader reader)
		{
			// Reads until the closing Media element, ignoring element names it does not know; each
			// setting passes its current value to Libs.CheckValue.
			while (reader.Read())
			{
				if (XmlNodeType.EndElement == reader.NodeType && reader.Name == "Media")
				{
					break;
				}
				if (XmlNodeType.Element == reader.NodeType)
				{
					switch (reader.Name)
					{
						case "Media1":
							Media1 = Libs.CheckValue(reader.ReadString(), Media1);
							break;
						case "Media2":
							Media2 = Libs.CheckValue(reader.ReadString(), Media2);
							break;
						case "Media3":
							Media3 = Libs.CheckValue(reader.ReadString(), Media3);
							break;
						case "Media4":
							Media4 = Libs.CheckValue(reader.ReadString(), Media4);
							break;
						case "MediaMute":
							MediaMute = Libs.CheckValue(reader.ReadString(), MediaMute);
							break;
						case "MediaName":
							MediaName = Libs.CheckValue(reader.ReadString(), MediaName);
							break;
						case "Snapshot":
							Snapshot = Libs.CheckValue(reader.ReadString(), Snapshot);
							break;
					}
				}
			}
		}
		#endregion
		/// <summary>
		/// その他
		/// </summary>
		public class Data
		{
			public string uri;
			public MediaType type;
			public System.Windows.Media.Imaging.BitmapSource bmp;
			/// <summary>
			/// Index of the Media1 to Media4 slot that produced the file, from 0 to 3.
			/// </summary>
			public int no;
			/// <summary>
			/// Stays zero except on Snapshot records, where it holds the frame time.
			/// </summary>
			public TimeSpan pos = TimeSpan.Zero;
		}
	}
}
