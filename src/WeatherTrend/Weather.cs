/*
 * Scrapes pollen and weather forecasts from tenki.jp pages into a POLLENINFO. PollenData.GetData
 * refreshes at most once per three hours per area code. It first resets Info, then fills the
 * seven-day list from the forecast page (InfoData), then collects cedar and cypress mesh image
 * links (GetImage). All fetching goes through WebData, which turns any failure into an empty
 * string. An empty page then simply fails the later text searches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ControlLibrary;
using SkiaSharp;

namespace WeatherTrend
{
    public class POLLENINFO
    {
        public string Title { get; set; }
        public string UpDate { get; set; }
        /// <summary>
        /// Holds exactly seven entries, created in the constructor. Index 0 is today, 1 is tomorrow
        /// and 2 to 6 are the weekly table; Analyze indexes them directly.
        /// </summary>
        public List<POLLEN1DAY> v7Days { get; private set; } = new List<POLLEN1DAY>();
        public string TitleCedar { get; set; }
        public string TitleCypress { get; set; }
        public string TimeCedar { get; set; }
        public string TimeCypress { get; set; }
        public List<string> vCedar { get; private set; } = [];
        public List<string> vCypress { get; private set; } = [];
        
        public POLLENINFO()
        {
            for( int i = 0; i < 7; i++ )
            {
                v7Days.Add( new POLLEN1DAY() );
            }
        }
        public void Clear()
        {
            // Resetting every page-sourced string to "---" lets fields that a partial parse never
            // reaches show a placeholder.
            Title = TitleCedar = TitleCypress = UpDate = TimeCedar = TimeCypress = "---";
            vCedar.Clear();
            vCypress.Clear();
            var date = DateTime.Today;
            // Re-dates the entries as consecutive days from today, so a slot the parsers skip
            // still carries a plausible date. For example, the fifth entry gets today plus four
            // days.
            foreach( var day in v7Days )
            {
                if( day.date != date )
                {
                    day.date = date;
                }
                date = date.AddDays( 1d );
                day.Clear();
            }
        }
    }
  public class PollenData
    {
    public POLLENINFO Info { get; private set; } = new POLLENINFO();
    public bool WeekData { get; private set; }
    public string ErrorMsg { get; private set; } = string.Empty;
    /// <summary>
    /// Returns true only when the pollen top page shows an off-season box. The message text from
    /// that box is then stored in ErrorMsg, with &lt;br&gt; turned into newlines.
    /// </summary>
    public async Task<bool> OffSeason( WebData web )
    {
      var html = await web.GetHtml( "https://tenki.jp/pollen/" );
      var pos = html.IndexOf( "off-season-box" );
      if( pos < 0 )
      {
        return false;
      }
      if( !Libs.GetText( out string wk, html.Substring( pos ), "alt=\"", "</div" ) )
      {
        return false;
      }
      // The captured text starts inside the alt attribute; the message begins after the first '>'
      // that closes the tag.
      pos = wk.IndexOf( ">" );
      if( pos < 0 )
      {
        return false;
      }
      ErrorMsg = wk.Substring( pos + 1 ).Replace( "<br>", "\n" ).Trim();
      return true;
    }
    #region GetData(花粉予測データの取得(最短_loadTime))
    /// <summary>
    /// Starting three hours in the past, together with the empty _areaCode, forces a fetch on the
    /// first call.
    /// </summary>
    private DateTime _loadTime = DateTime.Now - new TimeSpan( 3, 0, 0 );
    private string _areaCode = string.Empty;
    public bool GetData()
    {
      var ts = DateTime.Now - _loadTime;
      // The cached data is reused only while the area is unchanged and less than three hours have
      // passed since the last successful load.
      if( _areaCode == App.AreaCode && ts.TotalHours < 3 )
      {
        return true;
      }
      ErrorMsg = "花粉予測データが取得できません";
      WeekData = false;
      Info.Clear();

      if( !InfoData() )
      {
        // Clearing the area code on failure makes the next call fetch again instead of returning
        // stale cleared data as success.
        _areaCode = string.Empty;
        return false;
      }
      if( !GetImage() )
      {
        _areaCode = string.Empty;
        return false;
      }
      _loadTime = DateTime.Now;
      _areaCode = App.AreaCode;
      ErrorMsg = string.Empty;
      return true;
    }
    #endregion
    #region InfoData(週間予報データの取得)
    private bool InfoData()
    {
      string prefix = App.CityCode;
      // City codes starting with 1/1 or 1/3 share the 1/1/ page, and codes starting with 1/2 or
      // 1/4 share 1/2/. Any other code is used as the path unchanged.
      if( App.CityCode.StartsWith( "1/1" ) || App.CityCode.StartsWith( "1/3" ) )
      {
        prefix = "1/1/";
      }
      else
      if( App.CityCode.StartsWith( "1/2" ) || App.CityCode.StartsWith( "1/4" ) )
      {
        prefix = "1/2/";
      }
      string url = "https://tenki.jp/pollen/" + prefix;
      string html = string.Empty;
      // Blocks the caller until the page is fetched, so the parsing below works on the finished
      // HTML.
      Task.Run( async () => html = await new WebData().GetHtml( url ) ).Wait();

      if( Libs.GetText( out string day1, html, "class=\"section-wrap\">", "</time" ) )
      {
        if( Libs.GetText( out string title, day1, "h2>", "<time" ) )
        {
          Info.Title = title;
        }
        int pos = day1.LastIndexOf( ">" );
        // The update text is whatever follows the last '>' before the closing time tag. A position
        // of 0 or none gives an empty string.
        Info.UpDate = 0 < pos ? day1.Substring( pos + 1 ) : string.Empty;
      }

      if( !Analyze( html ) )
      {
        return false;
      }

      int p = Info.Title.LastIndexOf( ' ' );
      // Drops the last space-separated word of the title. A title with no space is used whole.
      string wd = 0 < p ? Info.Title.Substring( 0, p ) : Info.Title;
      foreach( var day in Info.v7Days )
      {
        string mx = App.MAXTEMP + "は " + day.hideg;
        string mi = App.MINTEMP + "は " + day.lodeg;
        string rp = App.RAINPAR + "は " + day.rain;
        // Builds a spoken summary for every entry, including slots that parsing never filled,
        // which keep their cleared values.
        day.voice = $"{wd}\n{day.date:M月d日(ddd)}は、{day.descri}\n" +
                      $"天気は、{day.forecast}\n{mx}\n{mi}\n{rp}でしょう。";
      }
      return true;
    }
    /// <summary>
    /// Today and tomorrow are required. A missing weekly table still returns true but leaves
    /// WeekData false.
    /// </summary>
    private bool Analyze( string html )
    {
      if( !Libs.GetText( out string day1, html, "today-weather", "</section>" ) )
      {
        return false;
      }
      GetData( day1, Info.v7Days[0] );
      if( !Libs.GetText( out day1, html, "tomorrow-weather", "</section>" ) )
      {
        return false;
      }
      GetData( day1, Info.v7Days[1] );
      if( !Libs.GetText( out day1, html, "forecast-point-week", "</table" ) )
      {
        return true;
      }
      int cnt = 0;
      foreach( var weeks in day1.Split( new string[] { "ships-info" }, StringSplitOptions.RemoveEmptyEntries ) )
      {
        int no = 0;
        foreach( var day in weeks.Split( new string[] { "/td>" }, StringSplitOptions.RemoveEmptyEntries ) )
        {
          // Each segment split on "ships-info" is one table row, and cnt selects its parser: date,
          // pollen icon, weather, temperature, then precipitation. Segments past the fifth are
          // ignored.
          switch( cnt )
          {
            // The parsers advance no only on a successful parse, so a cell that fails leaves the
            // same slot for the next cell.
            case 0: GetDate( day, Info.v7Days[2+no], ref no ); break;
            case 1: GetIcon( day, Info.v7Days[2+no], ref no ); break;
            case 2: Weather( day, Info.v7Days[2+no], ref no ); break;
            case 3: Tempert( day, Info.v7Days[2+no], ref no ); break;
            case 4: Precips( day, Info.v7Days[2+no], ref no ); break;
          }
          // Stops after five parsed cells, so the highest index used is 2+4 = 6, the last slot.
          if( 4 < no )
          {
            break;
          }
        }
        cnt++;
      }
      WeekData = true;
      return true;
    }
    /// <summary>
    /// Reads fields in page order and stops at the first missing one. Fields after that keep the
    /// values Clear gave them.
    /// </summary>
    private void GetData( string html, POLLEN1DAY day )
    {
      if( !Libs.GetText( out string week, html, "nbsp;", "<span" ) )
      {
        return;
      }
      if( DateTime.TryParse( week, out DateTime date ) )
      {
        day.date = date;
      }
      if( !Libs.GetText( out week, html, "loading=\"lazy\" src=\"", "\"" ) )
      {
        return;
      }
      day.polleUrl = week;
      if( !Libs.GetText( out week, html, "alt=\"", "\"" ) )
      {
        return;
      }
      day.descri = week;
      if( !Libs.GetText( out string part, html, "\"weather-icon-box\"", "\"weather-telop\"" ) )
      {
        return;
      }
      if( !Libs.GetText( out week, part, "loading=\"lazy\" src=\"", "\"" ) )
      {
        return;
      }
      day.weathUrl = week;
      if( !Libs.GetText( out week, part, "alt=\"", "\"" ) )
      {
        return;
      }
      day.forecast = week;
      if( !Libs.GetText( out week, html, "\"high-temp\">", "</span>" ) )
      {
        return;
      }
      day.hideg = week;
      if( !Libs.GetText( out week, html, "\"low-temp\">", "</span>" ) )
      {
        return;
      }
      day.lodeg = week;
      if( Libs.GetText( out week, html, "\"precip\">", "</span>" ) )
      {
        day.rain = week;
      }
    }
    private void GetDate( string html, POLLEN1DAY day, ref int no )
    {
      if( Libs.GetText( out string week, html, "cityday\">", "<br>" ) )
      {
        if( DateTime.TryParse( week, out DateTime date ) )
        {
          day.date = date;
          no++;
        }
      }
    }
    private void GetIcon( string html, POLLEN1DAY day, ref int no )
    {
      if( Libs.GetText( out string week, html, "loading=\"lazy\" src=\"", "\"" ) )
      {
        day.polleUrl = week;
        if( Libs.GetText( out week, html, "alt=\"", "\"" ) )
        {
          day.descri = week;
          no++;
        }
      }
    }
    private void Weather( string html, POLLEN1DAY day, ref int no )
    {
      if( Libs.GetText( out string week, html, "loading=\"lazy\" src=\"", "\"" ) )
      {
        day.weathUrl = week;
        if( Libs.GetText( out week, html, "alt=\"", "\"" ) )
        {
          day.forecast = week;
          no++;
        }
      }
    }
    private void Tempert( string html, POLLEN1DAY day, ref int no )
    {
      // Both high and low must be found before the slot counts as filled.
      if( Libs.GetText( out string week, html, "\"high-temp\">", "</p>" ) )
      {
        day.hideg = week;
        if( Libs.GetText( out week, html, "\"low-temp\">", "</p>" ) )
        {
          day.lodeg = week;
          no++;
        }
      }
    }
    private void Precips( string html, POLLEN1DAY day, ref int no )
    {
      if( Libs.GetText( out string week, html, "\"precip\">", "</p>" ) )
      {
        day.rain = week;
        no++;
      }
    }
    #endregion
    #region GetImage(花粉予測イメージデータの取得)
    private bool GetImage()
    {
      // Cedar images come from the area's mesh page and cypress images from the same URL with
      // "cypress.html" appended. Cedar failing skips the cypress fetch.
      string url = "https://tenki.jp/pollen/mesh/" + App.AreaCode;
      string html = string.Empty;
      Task.Run( async () => html = await new WebData().GetHtml( url ) ).Wait();
      if( Libs.GetText( out string toks, html, "pollen-cedar\">", "</time" ) )
      {
        int p = toks.IndexOf( "<time" );
        Info.TitleCedar = 0 < p ? toks.Substring( 0, p ) : string.Empty;
        p = toks.IndexOf( "date-time\">" );
        // Skips the 11 characters of the date-time marker to keep only the time text.
        Info.TimeCedar = 0 < p ? toks.Substring( p + 11 ) : string.Empty;
      }
      if( !Analyze( html, Info.vCedar ) )
      {
        return false;
      }
      url += "cypress.html";
      html = string.Empty;
      Task.Run( async () => html = await new WebData().GetHtml( url ) ).Wait();
      if( Libs.GetText( out toks, html, "pollen-cypress\">", "</time" ) )
      {
        int p = toks.IndexOf( "<time" );
        Info.TitleCypress = 0 < p ? toks.Substring( 0, p ) : string.Empty;
        p = toks.IndexOf( "date-time\">" );
        Info.TimeCypress = 0 < p ? toks.Substring( p + 11 ) : string.Empty;
      }
      return Analyze( html, Info.vCypress );
    }
    /// <summary>
    /// Splits the script block on ';' and adds the text each piece holds between "https:" and a
    /// quote. Succeeds only if at least one link was found.
    /// </summary>
    private bool Analyze( string html, List<string> v )
    {
      if( Libs.GetText( out string text, html, "pollen_mesh_image_entries", "</script>" ) )
      {
        foreach( var url in text.Split( ';' ) )
        {
          if( Libs.GetText( out text, url, "https:", "'" ) )
          {
            v.Add( text );
          }
        }
      }
      return 0 < v.Count;
    }
    #endregion
   }
  public class WebData
    {
      /// <summary>
      /// Any exception from the fetch is swallowed and an empty string returned. Callers see a
      /// failed fetch as a page where no markers are found.
      /// </summary>
      public async Task<string> GetHtml( string url )
      {
        string html = string.Empty;
        try
        {
            return await Libs.GetHtmlData( url, null );
        }
        catch( Exception )
        {
        }
        return html;
      }
    }
}
