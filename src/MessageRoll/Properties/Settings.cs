/*
 * Holds the application's settings in one shared instance and saves them to, or loads them from,
 * an XML file under App.WorkPath. SaveSetting writes each property as a child of a Settings root,
 * then lets Exchange, Media, Twitter, Rurubu, Tabelog, Cookpad and Furunavi write their own
 * sections. LoadSetting walks the file through GetSettings, which assigns plain elements and hands
 * section elements to the matching ReadXml, then upgrades values stored by older versions and
 * forces a usable RollType. SettingTime, the file's write time at the last successful load or
 * save, is shared by both paths and lets SaveSetting skip writing over a file whose time no longer
 * matches.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Xml;

using ControlLibrary;

namespace MessageRoll.Properties
{
  internal sealed class Settings : ViewModelBase
  {
    #region Variable

    /// <summary>
    /// Combined with App.WorkPath in both SaveSetting and LoadSetting, so both always use the same
    /// file.
    /// </summary>
    private const string _strFileName = "Setting.xml";
    /// <summary>
    /// Created once at type initialization; Default always returns this same object.
    /// </summary>
    private static Settings defaultInstance = new Settings();
    public static Settings Default { get { return defaultInstance; } }
    /// <summary>
    /// Until a load or save succeeds this is default(DateTime), so FileTimeCheck treats any
    /// existing file as differing.
    /// </summary>
    public DateTime SettingTime { get; private set; }
    /// <summary>
    /// Version read from the file; it stays 0.0 when the file has no Version element, so every
    /// upgrade step in LoadSetting then runs.
    /// </summary>
    private Version Version = new Version();

    public string MainWindow { get; set; } = string.Empty;
    public string SettingDlg { get; set; } = string.Empty;
    public bool Proxy { get; set; }
    public string ProxyName { get; set; } = "http://";
    public bool FrameBox { get; set; }
    public bool WeatherTab { get; set; } = false;
    public bool CookpadTab { get; set; } = true;
    public bool RandomMode { get; set; }
    public System.Windows.Media.Color Text1Color { get; set; } = System.Windows.Media.Colors.DodgerBlue;
    public System.Windows.Media.Color Text2Color { get; set; } = System.Windows.Media.Colors.DodgerBlue;
    public System.Windows.Media.Color BackColor { get; set; } = System.Windows.Media.Colors.Transparent;
    /// <summary>
    /// Each read builds a new brush from Text1Color corrected by ColorCheck.Correction against
    /// BackColor, so a change to either color shows on the next read.
    /// </summary>
    public System.Windows.Media.Brush Text1Brush { get { return new System.Windows.Media.SolidColorBrush(ColorCheck.Correction(Text1Color, BackColor)); } }
    public System.Windows.Media.Brush Text2Brush { get { return new System.Windows.Media.SolidColorBrush(ColorCheck.Correction(Text2Color, BackColor)); } }
    public int FontSize { get; set; } = 24;
    public double Rotation { get; set; } = 0;
    public int MaxRolls { get; set; } = 20;
    /// <summary>
    /// Saved and read as its integer value, and forced back to Tabelog by LoadSetting when the
    /// Weather or Cookpad tab is off.
    /// </summary>
    public RollType RollType { get; set; } = RollType.Tabelog;
    public bool StockBrief { get; set; } = false;
    public double ImgSize { get; set; } = 1;
    public int Coordinate { get; set; } = 0;
    public double Scale { get; set; } = 1;
    /// <summary>
    /// Comma-separated list; the upgrade for files older than 4.8 splits it on commas and rebuilds
    /// it with a trailing comma after each entry.
    /// </summary>
    public string WeatherIndex { get; set; } = Weather.Info14Day;
    public string PointCode { get; set; } = "5/26/5110/23100/";
    public int Horoscope { get; set; } = 2;
    public int AuguryType { get; set; } = 1;
    public string WearTrend { get; set; } = string.Empty;
    public int tvBunrui { get; set; } = 0;
    public int tvSelect { get; set; } = 0x01010101;
    public string TvGArea { get; set; } = "東京";
    public int TvGuide { get; set; } = 0x_0001;
    /// <summary>
    /// Twelve comma-separated numbers by default; LoadSetting appends entries to values read from
    /// older files.
    /// </summary>
    public string Interval { get; set; } = "5,5,1,3,60,30,60,30,30,60,60,60";

    #endregion

    #region Method

    public Settings() { }

    /// <summary>
    /// Returns true only when the file exists and its last write time differs from SettingTime; a
    /// missing file, or an exception while reading the time, gives false.
    /// </summary>
    private bool FileTimeCheck(string file)
    {
      if (System.IO.File.Exists(file))
      {
        try
        {
          return (SettingTime != System.IO.File.GetLastWriteTime(file));
        }
        catch { }
      }
      return false;
    }

    /// <summary>
    /// 設定をXMLで保存
    /// </summary>
    public void SaveSetting()
    {
      var settingPath = System.IO.Path.Combine(App.WorkPath, _strFileName);
      // Example: LoadSetting records time T; if the file is then rewritten at time T2, the check
      // returns true and nothing is written, keeping that newer file.
      if (FileTimeCheck(settingPath)) return;   // ファイル更新チェック

      System.Xml.XmlWriterSettings set = new System.Xml.XmlWriterSettings();
      set.Indent = true;
      set.IndentChars = ("    ");
      try
      {
        using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(settingPath, set))
        {
          writer.WriteStartElement("Settings");

          writer.WriteElementString("Version", $"{App.VerInfo.Version}");
          writer.WriteElementString("Text1Color", $"{Text1Color}");
          writer.WriteElementString("Text2Color", $"{Text2Color}");
          writer.WriteElementString("BackColor", $"{BackColor}");
          // Written as a truncated int and read back with an int default, so a rotation of 12.7 is
          // stored as 12.
          writer.WriteElementString("Rotation", $"{(int)Rotation}");
          writer.WriteElementString("FontSize", $"{FontSize}");
          writer.WriteElementString("Proxy", $"{Proxy}");
          writer.WriteElementString("ProxyName", $"{ProxyName}");
          writer.WriteElementString("MaxRolls", $"{MaxRolls}");
          writer.WriteElementString("FrameBox", $"{FrameBox}");
          // One decimal place, so 1.234 is stored as 1.2.
          writer.WriteElementString("ImgSize", $"{ImgSize:F1}");
          writer.WriteElementString("Scale", $"{Scale}");
          writer.WriteElementString("Interval", $"{Interval}");
          writer.WriteElementString("WeatherTab", $"{WeatherTab}");
          writer.WriteElementString("CookpadTab", $"{CookpadTab}");
          writer.WriteElementString("RandomMode", $"{RandomMode}");
          // Stored by index; the upgrade for files older than 4.1 shifts indexes above 5 down by
          // one.
          writer.WriteElementString("RollType", $"{(int)RollType}");
          writer.WriteElementString("SettingDlg", $"{SettingDlg}");
          writer.WriteElementString("MainWindow", $"{MainWindow}");
          writer.WriteElementString("StockBrief", $"{StockBrief}");
          writer.WriteElementString("WeatherIndex", $"{WeatherIndex}");
          writer.WriteElementString("PointCode", $"{PointCode}");
          writer.WriteElementString("Horoscope", $"{Horoscope}");
          writer.WriteElementString("AuguryType", $"{AuguryType}");
          writer.WriteElementString("WearTrend", $"{WearTrend}");
          writer.WriteElementString("Coordinate", $"{Coordinate}");
          writer.WriteElementString("tvBunrui", $"{tvBunrui}");
          writer.WriteElementString("tvSelect", $"{tvSelect}");
          writer.WriteElementString("TvGArea", $"{TvGArea}");
          writer.WriteElementString("TvGuide", $"{TvGuide}");
          
          // Each section is written by its own class after the plain elements; GetSettings
          // dispatches them back by element name.
          Exchange.WriteXml(writer);
          Media.WriteXml(writer);
          Twitter.WriteXml(writer);
          Rurubu.WriteXml(writer);
          Tabelog.WriteXml(writer);
          Cookpad.WriteXml(writer);
          Furunavi.WriteXml(writer);

          writer.WriteEndElement();
        }
        // Reached only when writing did not throw; recording the new time lets the next
        // FileTimeCheck pass, while any write error is swallowed and leaves SettingTime unchanged.
        SettingTime = System.IO.File.GetLastWriteTime(settingPath);
      }
      catch { }
    }

    /// <summary>
    /// XMLから設定を読み込む
    /// </summary>
    public void LoadSetting()
    {
      var settingPath = System.IO.Path.Combine(App.WorkPath, _strFileName);

      try
      {
        // Throws when the file is missing or malformed, which lands in the catch below.
        using (XmlReader reader = XmlReader.Create(settingPath))
        {
          while (reader.Read())
          {
            if (reader.NodeType == System.Xml.XmlNodeType.Element)
            {
              // The first element met is the Settings root; GetSettings then reads on until the
              // closing Settings tag, so this loop finds nothing more.
              GetSettings(reader);
            }
          }
        }
        SettingTime = System.IO.File.GetLastWriteTime(settingPath);
      }
      catch
      {
        Twitter.WordList.Add(Twitter.KeyWord);
        Tabelog.Select.Add(new Tabelog.Local { szCode = "tokyo" });
        return;
      }
      if (Twitter.WordList.Count == 0)
      {
        Twitter.WordList.Add(Twitter.KeyWord);
      }
      // A stored ImgSize of 0 would leave images at zero size, so it is reset to 1.
      if (0 == ImgSize) ImgSize = 1;
      // Upgrades are keyed on the Version read from the file and run in order, so a 4.0 file
      // passes through every block below.
      if (Version < new Version(4, 1))
      {
        // Example: a stored index of 7 becomes 6, which is Horoscope in the current enum.
        if (5 < (int)RollType)
        {
          RollType--;
        }
        WeatherIndex = Weather.Info14Day;
      }
      if (Version < new Version(4, 8))
      {
        // Only matches when the phrase is not at index 0; each comma entry containing it becomes
        // "１４日間予報", e.g. "x,10日間予報" becomes "x,１４日間予報,".
        if (0 < WeatherIndex.IndexOf("日間予報"))
        {
          var indx = WeatherIndex.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
          WeatherIndex = string.Empty;
          foreach (var str in indx)
          {
            if (0 < str.IndexOf("日間予報"))
              WeatherIndex += "１４日間予報,";
            else
              WeatherIndex += str + ",";
          }
        }
        Stockdata.TextConvert();
      }
      if (Version < new Version(5, 2))
      {
        Text2Color = Text1Color;
      }
      if (Version < new Version(5, 3))
      {
        // Appends one entry here and two more below for files older than 6.0, so Interval gains a
        // value for each appended position.
        Interval += "60,";
      }
      if (Version < new Version(5, 4))
      {
        // Rebuilds Tabelog.Select from Tabelog.Default entries whose type bit is set in the two
        // stored masks: types 0–31 test Tabelog1, types 32 and up test Tabelog2 at type−32.
        foreach (var val in Tabelog.Default)
        {
          uint bit = 1;
          if (val.type < 32)
          {
            // C# uses only the low five bits of a uint shift count, so 1u << 35 would equal 1u <<
            // 3; splitting at 32 keeps the two masks apart. Example: type 35 tests mask 8 in
            // Tabelog2 and is skipped when that bit is clear.
            if ((bit << val.type) != (Tabelog.Tabelog1 & (bit << val.type)))
              continue;
          }
          else
          {
            if ((bit << (val.type - 32)) != (Tabelog.Tabelog2 & (bit << (val.type - 32))))
              continue;
          }
          Tabelog.Select.Add(val);
        }
        // Guarantees at least one selection, the same tokyo entry used when loading fails.
        if (Tabelog.Select.Count == 0)
        {
          Tabelog.Select.Add(new Tabelog.Local { szCode = "tokyo" });
        }
        // Horoscope values below 2 are raised to 2 and an AuguryType of 0 becomes 1.
        if (Horoscope < 2)
        {
          Horoscope = 2;
        }
        if (0 == AuguryType)
          AuguryType = 1;
      }
      if (Version < new Version(6, 0))
      {
        Interval += "60,60,";
      }
      if (Version < new Version(6, 7))
      {
        Cookpad.s_vSelect.Clear();
      }
      // Uses <= so files saved by 6.8 itself also lose WearTrend.
      if (Version <= new Version(6, 8))
      {
        WearTrend = string.Empty;
      }
      Exchange.Check();
      // A roll type whose tab is turned off cannot stay selected, so it falls back to Tabelog, the
      // same as the property default.
      if ((RollType.Weather == RollType) && !WeatherTab)
      {
        RollType = RollType.Tabelog;
      }
      if ((RollType.Cookpad == RollType) && !CookpadTab)
      {
        RollType = RollType.Tabelog;
      }
    }

    /// <summary>
    /// XMLリードのサポートサブルーチン
    /// </summary>
    /// <param name="reader">XmlReader</param>
    private void GetSettings(XmlReader reader)
    {
      // Consumes the reader up to the closing Settings tag; each known element's text is read with
      // ReadString and passed with the current value to Libs.CheckValue, whose result is assigned.
      while (reader.Read())
      {
        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Settings") break;
        if (reader.NodeType == XmlNodeType.Element)
        {
          switch (reader.Name)
          {
            case "Version":
              Version = Libs.CheckValue(reader.ReadString(), Version);
              break;
            // Maps to the same field as Text1Color, so if both elements appear the later one wins.
            case "ForeColor":
              Text1Color = Libs.CheckValue(reader.ReadString(), Text1Color);
              break;
            case "Text1Color":
              Text1Color = Libs.CheckValue(reader.ReadString(), Text1Color);
              break;
            case "Text2Color":
              Text2Color = Libs.CheckValue(reader.ReadString(), Text2Color);
              break;
            case "BackColor":
              BackColor = Libs.CheckValue(reader.ReadString(), BackColor);
              break;
            case "Rotation":
              Rotation = Libs.CheckValue(reader.ReadString(), (int)Rotation);
              break;
            case "FontSize":
              FontSize = Libs.CheckValue(reader.ReadString(), FontSize);
              break;
            case "Proxy":
              Proxy = Libs.CheckValue(reader.ReadString(), Proxy);
              break;
            case "ProxyName":
              ProxyName = Libs.CheckValue(reader.ReadString(), ProxyName);
              break;
            case "MaxRolls":
              MaxRolls = Libs.CheckValue(reader.ReadString(), MaxRolls);
              break;
            case "FrameBox":
              FrameBox = Libs.CheckValue(reader.ReadString(), FrameBox);
              break;
            case "ImgSize":
              ImgSize = Libs.CheckValue(reader.ReadString(), ImgSize);
              break;
            case "Scale":
              Scale = Libs.CheckValue(reader.ReadString(), Scale);
              break;
            case "Interval":
              Interval = Libs.CheckValue(reader.ReadString(), Interval);
              break;
            case "WeatherTab":
              WeatherTab = Libs.CheckValue(reader.ReadString(), WeatherTab);
              break;
            case "CookpadTab":
              CookpadTab = Libs.CheckValue(reader.ReadString(), CookpadTab);
              break;
            case "RandomMode":
              RandomMode = Libs.CheckValue(reader.ReadString(), RandomMode);
              break;
            case "RollType":
              RollType = (RollType)Libs.CheckValue(reader.ReadString(), (int)RollType);
              break;
            case "SettingDlg":
              SettingDlg = Libs.CheckValue(reader.ReadString(), SettingDlg);
              break;
            case "MainWindow":
              MainWindow = Libs.CheckValue(reader.ReadString(), MainWindow);
              break;
            case "StockBrief":
              StockBrief = Libs.CheckValue(reader.ReadString(), StockBrief);
              break;
            // These names set fields on Exchange, Media and Tabelog directly when they appear as
            // elements, alongside the section elements handled further down.
            case "Money":
              Exchange.Money = Libs.CheckValue(reader.ReadString(), Exchange.Money);
              break;
            case "Inverse":
              Exchange.Inverse = Libs.CheckValue(reader.ReadString(), Exchange.Inverse);
              break;
            case "ExchChart":
              Exchange.ExchChart = Libs.CheckValue(reader.ReadString(), Exchange.ExchChart);
              break;
            case "ExchangeName":
              Exchange.ExchangeName = Libs.CheckValue(reader.ReadString(), Exchange.ExchangeName);
              break;
            case "Media1":
              Media.Media1 = Libs.CheckValue(reader.ReadString(), Media.Media1);
              break;
            case "Media2":
              Media.Media2 = Libs.CheckValue(reader.ReadString(), Media.Media2);
              break;
            case "Media3":
              Media.Media3 = Libs.CheckValue(reader.ReadString(), Media.Media3);
              break;
            case "Media4":
              Media.Media4 = Libs.CheckValue(reader.ReadString(), Media.Media4);
              break;
            case "MediaMute":
              Media.MediaMute = Libs.CheckValue(reader.ReadString(), Media.MediaMute);
              break;
            case "MediaName":
              Media.MediaName = Libs.CheckValue(reader.ReadString(), Media.MediaName);
              break;
            case "WeatherIndex":
              WeatherIndex = Libs.CheckValue(reader.ReadString(), WeatherIndex);
              break;
            case "PointCode":
              PointCode = Libs.CheckValue(reader.ReadString(), PointCode);
              break;
            case "Tabelog1":
              Tabelog.Tabelog1 = Libs.CheckValue(reader.ReadString(), Tabelog.Tabelog1);
              break;
            case "Tabelog2":
              Tabelog.Tabelog2 = Libs.CheckValue(reader.ReadString(), Tabelog.Tabelog2);
              break;
            case "TabelogType":
              Tabelog.TabelogType = Libs.CheckValue(reader.ReadString(), Tabelog.TabelogType);
              break;
            case "Horoscope":
              Horoscope = Libs.CheckValue(reader.ReadString(), Horoscope);
              break;
            case "AuguryType":
              AuguryType = Libs.CheckValue(reader.ReadString(), AuguryType);
              break;
            case "WearTrend":
              WearTrend = Libs.CheckValue(reader.ReadString(), WearTrend);
              break;
            case "Coordinate":
              Coordinate = Libs.CheckValue(reader.ReadString(), Coordinate);
              break;
            case "tvBunrui":
              tvBunrui = Libs.CheckValue(reader.ReadString(), tvBunrui);
              break;
            case "tvSelect":
              tvSelect = Libs.CheckValue(reader.ReadString(), tvSelect);
              break;
            case "TvGArea":
              TvGArea = Libs.CheckValue(reader.ReadString(), TvGArea);
              break;
            case "TvGuide":
              TvGuide = Libs.CheckValue(reader.ReadString(), TvGuide);
              break;
            case "Exchange":
              // The reader is on the section's start element here, and the class's ReadXml reads
              // its content from that point.
              if (reader.NodeType != XmlNodeType.EndElement)
                Exchange.ReadXml(reader);
              break;
            case "Media":
              if (reader.NodeType != XmlNodeType.EndElement)
                Media.ReadXml(reader);
              break;
            case "Twitter":
              if (reader.NodeType != XmlNodeType.EndElement)
                Twitter.ReadXml(reader);
              break;
            case "Rurubu":
              if (reader.NodeType != XmlNodeType.EndElement)
                Rurubu.ReadXml(reader);
              break;
            case "Tabelog":
              if (reader.NodeType != XmlNodeType.EndElement)
                Tabelog.ReadXml(reader);
              break;
            case "Cookpad":
              if (reader.NodeType != XmlNodeType.EndElement)
                Cookpad.ReadXml(reader);
              break;
            case "Furunavi":
              if (reader.NodeType != XmlNodeType.EndElement)
                Furunavi.ReadXml(reader);
              break;
            // Unknown elements are not consumed, so the loop steps into their children and still
            // matches any child whose name is listed above.
            default:
              break;
          }
        }
      }
    }
    #endregion
  }
}
