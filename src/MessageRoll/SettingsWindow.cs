/*
 * Runs the settings dialog: the constructor fills every page from Settings.Default and from static
 * fields of the source classes, and Loaded then selects the weather area and clothing category and
 * fetches trends if none are loaded. Selection handlers load dependent lists (cities, rurubu
 * groups, wear trends) asynchronously. The stock list, search words and foods are edited in local
 * collections that are only copied back in OK_Click. OK_Click validates the numbers, then writes
 * each page back in turn and may return early when a check fails. Only at its end does it save
 * settings and the stock file and reset the Exchange, Media and Twitter sources whose update
 * checks report a change.
 */
using ControlLibrary;
using MessageRoll.Properties;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WeatherTrend;

namespace MessageRoll;

/// <summary>
/// 設定ダイアログ（/c）：全般と、表示する種類ごとのページ
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Each entry becomes a check item whose value is its bit, so Bits sums them into AuguryType;
    /// checking 総合運 and 金銭運 gives 1 + 4 = 5, and 全体運 uses 16.
    /// </summary>
    private static readonly (string name, int bit)[] s_augury = [("全体運", 16), ("総合運", 1), ("恋愛運", 2), ("金銭運", 4), ("仕事運", 8)];

    /// <summary>
    /// Filled by CopyToList in the constructor and written out by SaveToFile in OK_Click.
    /// </summary>
    private readonly Stockdata _stock = new();
    private readonly WeatherData _weather = new();
    /// <summary>
    /// A copy of Twitter.WordList, so deletions here only take effect when OK_Click rebuilds the
    /// list.
    /// </summary>
    private readonly ObservableCollection<string> _words = new(Twitter.WordList);
    /// <summary>
    /// A copy of Cookpad.s_vSelect that FoodAdd/FoodDel edit; OK_Click copies it back.
    /// </summary>
    private readonly ObservableCollection<string> _foods = new(Cookpad.s_vSelect);
    /// <summary>
    /// Check items shared by the rurubu category and group lists, matched by title in RurubuItem,
    /// so a check survives reloading the group list.
    /// </summary>
    private readonly List<CheckedListBoxItem> _rurubuItems = [];

    public SettingsWindow()
    {
        InitializeComponent();
        var set = Settings.Default;
        // The Backup calls run before any page edits these classes' static values.
        Exchange.Backup();
        Media.Backup();
        Twitter.Backup();
        Tabelog.Backup();
        Rurubu.Backup();
        Furunavi.Backup();
        // Called before the window is shown, so a manual start location is in place when it opens.
        RestorePlacement();

        // 全般
        rollType.ItemsSource = MainWindow.RollNames;
        // The RollType value is used as an index into RollNames, and OK_Click casts the index back
        // to RollType.
        rollType.SelectedIndex = (int)set.RollType;
        randomMode.IsChecked = set.RandomMode;
        maxRolls.Text = $"{set.MaxRolls}";
        fontSize.Text = $"{set.FontSize}";
        SetColors(text1Color, set.Text1Color);
        SetColors(text2Color, set.Text2Color);
        SetColors(backColor, set.BackColor);
        rotation.Text = $"{set.Rotation}";
        imgSize.Text = $"{set.ImgSize}";
        scale.Text = $"{set.Scale}";
        frameBox.IsChecked = set.FrameBox;
        weatherTab.IsChecked = set.WeatherTab;
        cookpadTab.IsChecked = set.CookpadTab;
        // Called directly so the weather and recipe pages start with the right visibility.
        Tab_Click(this, new RoutedEventArgs());
        interval.Text = set.Interval;
        proxy.IsChecked = set.Proxy;
        proxyName.Text = set.ProxyName;

        // 株価
        _stock.CopyToList();
        stockList.ItemsSource = _stock.StockList;
        stockBrief.IsChecked = set.StockBrief;

        // 為替
        exchangeName.ItemsSource = Exchange.Names.Select(n => n.szName).ToList();
        // Maps the stored key to its display name; an unknown key leaves nothing selected.
        exchangeName.SelectedItem = Array.Find(Exchange.Names, n => n.szKey == Exchange.ExchangeName)?.szName;
        money.Text = $"{Exchange.Money}";
        inverse.IsChecked = Exchange.Inverse;
        exchChart.ItemsSource = Exchange.Charts.Select(c => c.szName).ToList();
        // A null ExchChart is compared as an empty string.
        exchChart.SelectedItem = Array.Find(Exchange.Charts, c => c.szTime == (Exchange.ExchChart ?? string.Empty))?.szName;

        // メディア
        (media1.Text, media2.Text, media3.Text, media4.Text) = (Media.Media1, Media.Media2, Media.Media3, Media.Media4);
        mediaName.IsChecked = Media.MediaName;
        snapshot.IsChecked = Media.Snapshot;
        // A negative MediaMute means muted; the slider gets the value clamped at 0, so -1 shows
        // mute checked with volume 0, and 40 shows unchecked with volume 40.
        mediaMute.IsChecked = Media.MediaMute < 0;
        volume.Value = Math.Max(0, Media.MediaMute);

        // 検索
        keyWord.ItemsSource = _words;
        keyWord.Text = Twitter.KeyWord;
        wordMode.IsChecked = Twitter.WordMode;
        allWords.IsChecked = !Twitter.WordMode;

        // 天気
        _weather.LoadRegion();
        area.ItemsSource = _weather.AreaList.Select(a => a.place).ToList();
        // Saved index names missing from IndexList are added so they stay listed and checked.
        var names = Weather.IndexList.Union(set.WeatherIndex.Split(',', StringSplitOptions.RemoveEmptyEntries));
        var selected = set.WeatherIndex.Split(',');
        weatherIndex.ItemsSource = names.Select(n => new CheckedListBoxItem(n, n, selected.Contains(n))).ToList();

        // 食べログ
        CheckBox[] blocks = [tabelog0, tabelog1, tabelog2, tabelog3];
        // Checkbox i shows bit i of TabelogType; a type of 5 checks tabelog0 and tabelog2.
        for (int i = 0; i < blocks.Length; i++) blocks[i].IsChecked = 0 != (Tabelog.TabelogType & (1 << i));
        tabelogList.ItemsSource = Tabelog.LocalTable.Select(l => new CheckedListBoxItem(l.szName, l, Tabelog.isSelect(l))).ToList();

        // 星占い
        signList.ItemsSource = Horoscope.s_vTable.Select(s => new CheckedListBoxItem(s.szName, 1 << s.nType, 0 != (set.Horoscope & (1 << s.nType)))).ToList();
        auguryList.ItemsSource = s_augury.Select(a => new CheckedListBoxItem(a.name, a.bit, 0 != (set.AuguryType & a.bit))).ToList();

        // るるぶ
        rurubuCategory.ItemsSource = Rurubu.s_vCategory.Select(RurubuItem).ToList();

        // コーデ
        coordinate.ItemsSource = Clothes.CategoryName;

        // TV
        TvGuide.LoadParameter(tvArea, tvList);

        // レシピ
        foodList.ItemsSource = _foods;

        // ふるさと納税
        furunaviList.ItemsSource = Furunavi.s_vCategory.Select(c => new CheckedListBoxItem(c.Title!, c, Furunavi.isSelect(c))).ToList();

        // The area and coordinate selections are set in Loaded; setting them fires the async
        // handlers that fill the city and trend lists.
        Loaded += SettingsWindow_Loaded;
    }

    private async void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var set = Settings.Default;
        // Picks the area whose code is a prefix of the saved PointCode; -1 when none matches, and
        // Area_Changed then returns early.
        area.SelectedIndex = _weather.AreaList.FindIndex(a => set.PointCode.StartsWith(a.code));
        // Keeps a stored index in range; with 5 categories a stored 7 becomes 4.
        coordinate.SelectedIndex = Math.Clamp(set.Coordinate, 0, Clothes.CategoryName.Length - 1);
        // Trends are fetched only when none are loaded yet.
        if (0 == Twitter.TrendList.Count) await Twitter.GetTrend20();
        trendList.ItemsSource = Twitter.TrendList.ToList();
    }

    private static void SetColors(ComboBox box, System.Windows.Media.Color color)
    {
        box.ItemsSource = App.ColorList;
        // A color not in ColorList leaves no selection, and GetColor then keeps the old color.
        box.SelectedItem = App.ColorList.Find(c => c.Color == color);
    }

    private static System.Windows.Media.Color GetColor(ComboBox box, System.Windows.Media.Color color)
    {
        // With no selection the passed-in current color is returned unchanged.
        return (box.SelectedItem as Item.ColorData)?.Color ?? color;
    }

    private static int Bits(CheckedListBox list)
    {
        // The values are distinct powers of two here, so their sum equals the bitwise OR of the
        // checked items.
        return list.GetSelectedList()!.Sum(i => (int)i.ValueMember);
    }

    private void RestorePlacement()
    {
        // SettingDlg holds "left,top" written with the invariant culture by OK_Click; any other
        // form keeps the default start location.
        var v = Settings.Default.SettingDlg.Split(',');
        if (2 == v.Length && double.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double left)
            && double.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double top))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top) = (left, top);
        }
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // Comparing with true treats an indeterminate (null) state as unchecked.
        weatherPage.Visibility = true == weatherTab.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        cookpadPage.Visibility = true == cookpadTab.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Version_Click(object sender, RoutedEventArgs e)
    {
        App.AboutDlg(new WindowInteropHelper(this).Handle);
    }

    #region 株価
    private async void StockAdd_Click(object sender, RoutedEventArgs e)
    {
        string code = stockCode.Text.Trim();
        if (string.IsNullOrEmpty(code)) return;
        // A result of -2 means the code is already registered and other negatives mean it was not
        // found; the text box is cleared only on success.
        int ret = await _stock.Add(code);
        if (-2 == ret)
            MsgBox.Show(this, "登録済みのコードです。", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        else if (ret < 0)
            MsgBox.Show(this, "指定したコードの銘柄が見つかりません。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            stockCode.Text = string.Empty;
    }

    private void StockDel_Click(object sender, RoutedEventArgs e)
    {
        // Removes by code, so nothing happens without a selection.
        if (stockList.SelectedItem is Stock.Data data) _stock.Del(data.strCode);
    }

    private void StockCheck_Click(object sender, RoutedEventArgs e)
    {
        // Only raises the static Update flag; nothing else is done here.
        Stockdata.Update = true;
    }
    #endregion

    #region 検索
    private void WordDel_Click(object sender, RoutedEventArgs e)
    {
        // Removes the trimmed text if it is in the list; otherwise the list is unchanged.
        _words.Remove(keyWord.Text.Trim());
        keyWord.Text = string.Empty;
    }

    private void Trend_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a trend copies its word into the keyword box and switches to single-word mode.
        if (trendList.SelectedItem is Twitter.Trend trend)
        {
            keyWord.Text = trend.Word;
            wordMode.IsChecked = true;
        }
    }
    #endregion

    #region 天気
    private async void Area_Changed(object sender, SelectionChangedEventArgs e)
    {
        // -1 occurs when the area list has no selection, for example when no area matched in
        // Loaded.
        if (area.SelectedIndex < 0) return;
        // Loads the cities of the chosen area; the saved point is selected only if it belongs to
        // this area, otherwise the city list is left at -1.
        await _weather.AreaData(WeatherTrend.App.URLSTR2 + _weather.AreaList[area.SelectedIndex].code);
        city.ItemsSource = _weather.CityList.Select(c => c.place).ToList();
        city.SelectedIndex = _weather.CityList.FindIndex(c => c.code == Settings.Default.PointCode);
    }
    #endregion

    #region るるぶ
    /// <summary>
    /// 同じ題名の項目は同じチェック状態を使う
    /// </summary>
    private CheckedListBoxItem RurubuItem(Rurubu.Category category)
    {
        // Matching by Title rather than by reference lets a group and a category with the same
        // title share one check state.
        var item = _rurubuItems.Find(i => ((Rurubu.Category)i.ValueMember).Title == category.Title);
        if (item == null)
        {
            item = new CheckedListBoxItem(category.Title, category, Rurubu.isSelect(category));
            _rurubuItems.Add(item);
        }
        return item;
    }

    private async void RurubuCategory_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns when nothing, or something other than a check item, is selected.
        if (rurubuCategory.SelectedItem is not CheckedListBoxItem item) return;
        var category = (Rurubu.Category)item.ValueMember;
        // Rurubu.Title is set before GroupList loads the groups of that category.
        Rurubu.Title = category.Title;
        await Rurubu.GroupList(category.URL);
        rurubuGroup.ItemsSource = Rurubu.s_vGroup.Select(RurubuItem).ToList();
    }
    #endregion

    #region コーデ
    private async void Coordinate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (coordinate.SelectedIndex < 0) return;
        await Clothes.TrendList(coordinate.SelectedIndex);
        // The placeholder at index 0 has no URL and is the fallback when the saved WearTrend
        // matches no trend.
        List<Clothes.Trend> trends = [new Clothes.Trend { Title = "（トレンドを指定しない）" }, .. Clothes.s_vTrend];
        wearTrend.ItemsSource = trends;
        wearTrend.SelectedItem = trends.Find(t => t.URL == Settings.Default.WearTrend) ?? trends[0];
    }
    #endregion

    #region レシピ
    private void FoodAdd_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FoodSearch { Owner = this, Title = Title };
        // A cancelled dialog or a food already in the list adds nothing.
        if (true == dlg.ShowDialog() && !_foods.Contains(dlg.FoodName)) _foods.Add(dlg.FoodName);
    }

    private void FoodDel_Click(object sender, RoutedEventArgs e)
    {
        if (foodList.SelectedItem is string food) _foods.Remove(food);
    }
    #endregion

    /// <summary>
    /// 入力を確かめて保存し、変わった種類をリセットする
    /// </summary>
    private void OK_Click(object sender, RoutedEventArgs e)
    {
        var set = Settings.Default;
        // Every number is checked before anything is written; rotation and money accept any value,
        // including zero and negatives, and parsing uses the current culture.
        if (!int.TryParse(maxRolls.Text, out int max) || max < 1 || !int.TryParse(fontSize.Text, out int font) || font < 1
            || !double.TryParse(rotation.Text, out double rot) || !double.TryParse(imgSize.Text, out double img) || img <= 0
            || !double.TryParse(scale.Text, out double sc) || sc <= 0 || !double.TryParse(money.Text, out double mon))
        {
            MsgBox.Show(this, "数値を正しく入力してください。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 全般
        set.RollType = (RollType)Math.Max(0, rollType.SelectedIndex);
        set.RandomMode = true == randomMode.IsChecked;
        set.MaxRolls = max;
        set.FontSize = font;
        set.Text1Color = GetColor(text1Color, set.Text1Color);
        set.Text2Color = GetColor(text2Color, set.Text2Color);
        set.BackColor = GetColor(backColor, set.BackColor);
        set.Rotation = rot;
        set.ImgSize = img;
        set.Scale = sc;
        set.FrameBox = true == frameBox.IsChecked;
        set.WeatherTab = true == weatherTab.IsChecked;
        set.CookpadTab = true == cookpadTab.IsChecked;
        set.Interval = interval.Text.Trim();
        set.Proxy = true == proxy.IsChecked;
        set.ProxyName = proxyName.Text.Trim();
        // タブを使わない種類は表示できない
        if ((RollType.Weather == set.RollType && !set.WeatherTab) || (RollType.Cookpad == set.RollType && !set.CookpadTab))
        {
            // For example, Weather with WeatherTab unchecked is saved as Tabelog.
            set.RollType = RollType.Tabelog;
        }

        // 株価・為替
        set.StockBrief = true == stockBrief.IsChecked;
        // With no selection an empty name is looked up.
        Exchange.ExchangeName = Exchange.GetExchangeName(exchangeName.SelectedItem as string ?? string.Empty);
        Exchange.Money = mon;
        Exchange.Inverse = true == inverse.IsChecked;
        Exchange.SetChartType(exchChart.SelectedItem as string);

        // メディア：指定にファイルが無ければ知らせる
        (Media.Media1, Media.Media2, Media.Media3, Media.Media4) = (media1.Text.Trim(), media2.Text.Trim(), media3.Text.Trim(), media4.Text.Trim());
        Media.MediaName = true == mediaName.IsChecked;
        Media.Snapshot = true == snapshot.IsChecked;
        // Muting stores -1, which the constructor reads back as the mute checkbox.
        Media.MediaMute = true == mediaMute.IsChecked ? -1 : (int)volume.Value;
        // When the media settings changed, UpdateFiles reports the first slot number with no
        // displayable file, and the dialog stays open without saving.
        if (Media.isUpdate(false))
        {
            int slot = Media.UpdateFiles(new List<Media.Data>(), true);
            if (0 < slot)
            {
                MsgBox.Show(this, $"メディア{slot}に表示できるファイルがありません。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // 検索
        Twitter.KeyWord = keyWord.Text.Trim();
        Twitter.WordMode = true == wordMode.IsChecked;
        // Rebuilds the list with the keyword first and without a duplicate: words [a, b] with
        // keyword b give [b, a].
        Twitter.WordList.Clear();
        Twitter.WordList.AddRange(_words.Where(w => w != Twitter.KeyWord));
        if (!string.IsNullOrEmpty(Twitter.KeyWord)) Twitter.WordList.Insert(0, Twitter.KeyWord);

        // 天気
        if (0 <= city.SelectedIndex) set.PointCode = _weather.CityList[city.SelectedIndex].code;
        set.WeatherIndex = string.Join(",", weatherIndex.GetSelectedList()!.Select(i => i.DisplayMember));

        // 食べログ
        CheckBox[] blocks = [tabelog0, tabelog1, tabelog2, tabelog3];
        // Sums the bits of the checked boxes; tabelog0 and tabelog2 give 1 + 4 = 5.
        int type = Enumerable.Range(0, blocks.Length).Where(i => true == blocks[i].IsChecked).Sum(i => 1 << i);
        var locals = tabelogList.GetSelectedList()!.Select(i => (Tabelog.Local)i.ValueMember).ToList();
        // An empty selection keeps the previous Select list; CheckCount may reject the count and
        // keep the dialog open.
        if (0 < locals.Count)
        {
            if (!Tabelog.CheckCount(this, locals.Count, type)) return;
            Tabelog.Select.Clear();
            Tabelog.Select.AddRange(locals);
        }
        Tabelog.TabelogType = type;

        // 星占い
        int sign = Bits(signList), augury = Bits(auguryList);
        // CheckCount may reject the combination and keep the dialog open.
        if (!Horoscope.CheckCount(this, sign, augury)) return;
        set.Horoscope = sign;
        set.AuguryType = augury;

        // るるぶ：表示した項目はチェックどおり、表示しなかった選択はそのまま
        var keep = Rurubu.s_vSelect.Where(s => !_rurubuItems.Any(i => ((Rurubu.Category)i.ValueMember).Title == s.Title)).ToList();
        Rurubu.s_vSelect.Clear();
        Rurubu.s_vSelect.AddRange(keep);
        Rurubu.s_vSelect.AddRange(_rurubuItems.Where(i => i.IsChecked).Select(i => (Rurubu.Category)i.ValueMember));

        // コーデ
        set.Coordinate = Math.Max(0, coordinate.SelectedIndex);
        // With no trend selected an empty string is stored.
        set.WearTrend = (wearTrend.SelectedItem as Clothes.Trend)?.URL ?? string.Empty;

        // TV
        if (!TvGuide.SaveParameter(tvArea.SelectedItem as string ?? Settings.Default.TvGArea, tvList))
        {
            MsgBox.Show(this, "TV番組の項目を選んでください。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // レシピ
        Cookpad.s_vSelect.Clear();
        Cookpad.s_vSelect.AddRange(_foods);

        // ふるさと納税
        var categories = furunaviList.GetSelectedList()!.Select(i => (Furunavi.Category)i.ValueMember).ToList();
        // An empty selection keeps the previous categories.
        if (0 < categories.Count)
        {
            Furunavi.s_vSelect.Clear();
            Furunavi.s_vSelect.AddRange(categories);
        }

        // Invariant formatting matches the invariant parsing in RestorePlacement.
        set.SettingDlg = FormattableString.Invariant($"{Left},{Top}");
        set.SaveSetting();
        _stock.SaveToFile();
        // Sources are reset only when their update check reports a change, and only after the
        // settings are saved.
        if (Exchange.isUpdate()) Exchange.Reset();
        if (Media.isUpdate()) Media.Reset();
        if (Twitter.isUpdate()) Twitter.Reset();
        // Setting DialogResult closes the dialog with a true result.
        DialogResult = true;
    }
}
