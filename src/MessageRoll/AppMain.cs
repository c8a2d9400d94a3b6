/*
 * Starts the app in one of four modes chosen from the command line: configuration dialog,
 * full-screen screensaver, preview hosted inside another window's handle, or normal window.
 * OnStartup parses the arguments with SaverParam and takes a mutex named for the mode. It then
 * checks WebView2, loads settings and stock data, and preloads several data sources in parallel.
 * Last, it shows the windows for the mode. WorkPath, CachePath and the mode flags are set during
 * startup and exposed as public statics. On exit the mutex is released, and the WebView2 cache
 * folders are removed once the browser process has ended.
 */
using ControlLibrary;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MessageRoll.Properties;
using Microsoft.Win32;
using static MessageRoll.Item;
using Application = System.Windows.Application;
using Canvas = System.Windows.Controls.Canvas;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

namespace MessageRoll;

/// <summary>
/// App.xaml の相互作用ロジック
/// App.xaml.cs
/// </summary>
public partial class App : Application
{
    public static string Title => _Title;
    private const string _Title = "めっせーじロール";
    /// <summary>
    /// Prefix for every mutex name built in OnStartup and for the wallpaper lookup in CloseWall; a
    /// suffix per mode is appended to it.
    /// </summary>
    private const string MxKey = "MessageRoll_GALRERO";

    /// <summary>
    /// Shared by OnStartup for the mutex check, OnExit for release and CloseWall for the lookup of
    /// another instance.
    /// </summary>
    private static CurrentApp _currentApp = new();  //二重起動防止 
    public static List<ColorData> ColorList { get; private set; } = [];
    public static ScreenCapture ScreenImage { get; private set; }
    public static List<MainWindow> WindowData { get; private set; } = [];
    public static bool isWallpaper { get; private set; } = false;
    public static bool NoFrame { get; private set; } = false;   //枠なし制御
    public static bool StoreApp { get; private set; } = false;
    public static bool OutSaver { get; private set; } = false;
    /// <summary>
    /// These three flags are derived from _optionSwitch, so all of them read false while it is
    /// still None, before OnStartup settles the mode.
    /// </summary>
    public static bool isWinMode { get { return _optionSwitch is StartType.Window; } }
    public static bool isSaver { get { return _optionSwitch is StartType.Saver; } }
    public static bool isPreview { get { return _optionSwitch is StartType.Preview; } }
    public static string WorkPath { get; private set; } = string.Empty;
    public static string WindowCache { get { return Path.Combine(WorkPath, "cache"); } }
    public static string SaverCache { get { return Path.Combine(WorkPath, "saver"); } }
    public static string PreViewCache { get { return Path.Combine(WorkPath, "preview"); } }
    /// <summary>
    /// Cache folder used by this run. It is WindowCache by default and is switched to SaverCache or
    /// PreViewCache by SaverParam.
    /// </summary>
    public static string CachePath { get; private set; } = string.Empty;
    /// <summary>
    /// Host window parameters for preview mode; ShowPreview fills in position, size, parent and
    /// child window style before creating the HwndSource.
    /// </summary>
    public static HwndSourceParameters PreviewWnd = new("MessageRoll", 0, 0);
    public static VersionInfo VerInfo { get; private set; } = new(Assembly.GetExecutingAssembly());
    /// <summary>
    /// First pointer position seen by a screensaver window; later moves are measured against it,
    /// not against the previous move.
    /// </summary>
    private Point? lastMousePosition;
    /// <summary>
    /// Turns true one second after a screensaver window is shown, so input that arrives while the
    /// windows appear does not end the saver at once; all saver windows share it.
    /// </summary>
    private bool isReady = false;

    private enum StartType
    {
        None = 0,
        Config = 1,
        Saver = 2,
        Preview = 3,
        Window = 4,
    }

    private static StartType _optionSwitch = StartType.None;
    /// <summary>
    /// Delegates to the screen capture, passing true for the last argument in every mode except
    /// window mode.
    /// </summary>
    public static bool GetScreen(nint hwnd, out string strfile) { return ScreenImage.Search(hwnd, out strfile, !isWinMode); }

    /// <summary>
    /// Parses one lower-cased argument. While the mode is still unset, the first argument that
    /// holds a slash picks it; any slash option other than /c, /p and /win means screensaver and
    /// returns at once. Digits in the same or a later argument become the window handle. For the
    /// arguments "/p" and "1234", the first call sets Preview and finds no digits, and the second
    /// call finds 1234. Returns false only when the digits do not fit in an int.
    /// </summary>
    private bool SaverParam(string str, ref nint option)    //起動時オプション
    {
        if (StartType.None == _optionSwitch)
        {
            int n = str.IndexOf("/");
            if (0 <= n)
            {
                str = str.Remove(0, n);
                if (str.StartsWith("/c")) //構成
                { _optionSwitch = StartType.Config; }
                else if (str.StartsWith("/p")) //プレビュー
                {
                    _optionSwitch = StartType.Preview;
                    App.CachePath = App.PreViewCache;
                }
                else if (str.StartsWith("/win"))
                { _optionSwitch = StartType.Window; }
                else //型パラメータチェック
                {
                    _optionSwitch = StartType.Saver;
                    App.CachePath = App.SaverCache;
                    return true;    //Saver No Check
                }
            }
        }
        if (StartType.None != _optionSwitch)
        {
            // Only the first run of digits counts, so "/c:5678" gives 5678.
            Regex rx = new Regex(@"(?<s>\d+)", RegexOptions.Compiled);
            if (rx.Match(str).Success)
            {
                if (!int.TryParse(rx.Match(str).Result("${s}"), out int data)) { return false; }
                option = new IntPtr(data);
                // For this one preview handle value, the desktop window is used instead and
                // wallpaper mode is set; CloseWall later finds this instance through the desktop
                // handle in its mutex name.
                if ((StartType.Preview == _optionSwitch) && (option == new IntPtr(65552))) //壁紙用
                {
                    option = Win32API.GetDesktopWindow();
                    isWallpaper = true;
                }
            }
        }
        return true;    //Saver No Check
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // DPI awareness is set before base.OnStartup, while no window exists yet.
        Win32API.SetProcessDpiAwarenessContext(Win32API.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        base.OnStartup(e);
        string store;
        // The out value from the store check is passed on to GetFilePath, and WorkPath must be set
        // before ScreenCapture and the cache paths use it.
        StoreApp = Libs.GetStoreLocal(Environment.GetCommandLineArgs().First(), "STORE_PACKAGE_FAMILY_NAME_PLACEHOLDER", out store);
        WorkPath = AssemblyData.GetFilePath(Assembly.GetExecutingAssembly(), store);
        App.CachePath = App.WindowCache;
        ScreenImage = new ScreenCapture(WorkPath);
        nint OptionParameter = IntPtr.Zero;
        foreach (var option in e.Args)  //起動時オプション取得
        {
            // Both "-s" and "/S" are accepted, because dashes become slashes and case is dropped
            // before parsing.
            string str = option.Replace("-", "/").ToLower();
            if (!SaverParam(str, ref OptionParameter))
            {
                exit();
                return;
            }
            // For a screensaver start, the remaining arguments are not read.
            if (StartType.Saver == _optionSwitch) { break; }
        }
        // No recognised option, including no arguments at all, means normal window mode.
        if (StartType.None == _optionSwitch) { _optionSwitch = StartType.Window; }
        // Secondary monitors get saver windows only when Libs.GetGPUMemory reports 4.0 or more.
        bool multi = 4.0 <= Libs.GetGPUMemory();    //VRAM2GB対策
        string mutex = MxKey + "App";   //MessageRoll_GALREROApp
        switch (_optionSwitch)
        {
            case StartType.Saver: mutex = MxKey + "Saver"; break;
            case StartType.Config: mutex = MxKey + "Config"; break;
            // The host handle is part of this name, so each preview parent gets its own mutex;
            // wallpaper previews use the desktop handle, which CloseWall relies on.
            case StartType.Preview: mutex = MxKey + OptionParameter + "App"; break;
        }
        // If CheckCurrent refuses, the process shuts down before any hook or window is set up.
        if (!_currentApp.CheckCurrent(mutex, "", StartType.Saver != _optionSwitch))
        {
            exit();
            return;
        }
        ColorTheme.DllHook();
        // Without a usable WebView2 runtime, even after the install attempt in WebView2Check, the
        // app shuts down.
        if (!await WebView2Check())
        {
            exit();
            return;
        }
        // Collects every named color from Colors, together with its name, into ColorList.
        foreach (PropertyInfo pi in typeof(Colors).GetProperties())
        { ColorList.Add(new ColorData((Color)pi.GetValue(null, null), pi.Name)); }
        Thread.Sleep(200);  //Message Bug 対策
        // OutSaver is true on Windows versions whose major version number is below 10.
        App.OutSaver = 10 > Environment.OSVersion.Version.Major;
        Libs.SetHtmlHead();

        try
        {
            VideoLibrary.Thumbnail.SetFFmpegPath( "");
            if (isWinMode)
            { ScreenImage.CaptureAll(); }   //長い時間がかかる
            // Settings are loaded before the parallel loaders because those loaders read
            // Settings.Default to decide what to fetch.
            Settings.Default.LoadSetting();
            Stockdata.LoadToFile();

            // The six loaders run in parallel, but Wait blocks the UI thread until all of them
            // finish; a failure in any one surfaces here as an exception and ends the app through
            // the catch below.
            Task.WhenAll(
            Task.Run(async () =>
            {
                if (Settings.Default.WeatherTab)
                {
                    await Weather.LoadData(Settings.Default.PointCode);
                }
            }),
            Task.Run(async () =>
            {
                // Trends are preloaded only when Twitter is not the selected roll type.
                if (RollType.Twitter != Settings.Default.RollType)
                {
                    await Twitter.GetTrend20();
                }
            }),
            Task.Run(async () => {
                await Clothes.TrendList(Settings.Default.Coordinate);
            }),
            Task.Run(async () => {
                await Tabelog.LocalList();
            }),
            Task.Run(async () =>
            {
                await Furunavi.CategoryList();
            }),
            Task.Run(async () =>
            {
                await Rurubu.CategoryList();
            })
        ).Wait();

            switch (_optionSwitch)
            {
                case StartType.Config:
                    IntPtr hWnd = IntPtr.Zero;
                    // A zero handle means no parent was given. A nonzero handle that is not a live
                    // window ends the app; otherwise the dialog is owned by the handle's top-level
                    // ancestor.
                    if (IntPtr.Zero != OptionParameter)
                    {
                        if (Win32API.IsWindow(OptionParameter))
                        { hWnd = Win32API.GetAncestor(OptionParameter, Win32API.GA_ROOT); }
                        else
                        {
                            exit();
                            return;
                        }
                    }
                    ShowConfiguration(hWnd);
                    // Configuration mode ends as soon as the modal dialog closes.
                    exit();
                    return;
                case StartType.Saver:
                    // Any display change ends the saver instead of resizing its windows.
                    SystemEvents.DisplaySettingsChanged += (s, a) => { exit(); };   //再確認
                    if (multi)  //VRAM2GB対策
                    {
                        foreach ((Rect screen, bool primary) in Libs.GetScreenRect())
                        { if (!primary) ShowScreensaver(screen); }
                    }
                    // The primary screen always gets a saver window, created after any secondary
                    // ones.
                    ShowScreensaver(Libs.GetPrimaryScreenRect());
                    break;
                case StartType.Preview:
                    if (!ShowPreview(OptionParameter)) { exit(); }
                    break;
                case StartType.Window:
                    // Window mode runs SaverCopy before opening the main window.
                    SaverCopy();
                    MainWindow win = new();
                    // FrameBox selects a borderless transparent window and sets NoFrame; otherwise
                    // a normal frame with a resize grip is used.
                    if (Settings.Default.FrameBox)
                    {
                        NoFrame = true;
                        win.AllowsTransparency = true;
                        win.WindowStyle = WindowStyle.None;
                    }
                    else
                    {
                        win.ResizeMode = ResizeMode.CanResizeWithGrip;
                    }
                    win.Show();
                    // Pressing the left button anywhere on the window drags it.
                    win.MouseLeftButtonDown += (s, t) => { win.DragMove(); };
                    win.SetTitle();
                    WindowData.Add(win);
                    break;
            }
        }
        catch (Exception)
        {
            // Any startup failure after the checks, including a loader failure, closes the app.
            exit();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _currentApp.Close();  //排他制御ファイル削除
        ColorTheme.DllFree();
        // Cache removal runs last, after the mutex and the hooks are released, because it may wait
        // on the WebView2 process.
        CacheDelete();
        base.OnExit(e);
    }

    /// <summary>
    /// Removes all three cache folders, not only the current CachePath. A zero s_ProcessId means no
    /// WebView2 process was recorded, and nothing is deleted. Otherwise it waits up to three
    /// seconds for that process to end so its files are no longer in use, then deletes them. If the
    /// process is already gone, GetProcessById throws, and the folders then stay.
    /// </summary>
    private void CacheDelete()
    {
        //Disposeため処理を遅らせる
        if (WebView2Extensions.s_ProcessId == 0) return;
        try
        {
            using (Process process = Process.GetProcessById(WebView2Extensions.s_ProcessId))
            {
                process.WaitForExit(3000);
                if (System.IO.Directory.Exists(App.CachePath))
                { System.IO.Directory.Delete(App.CachePath, true); }
                var path = App.SaverCache;
                if (System.IO.Directory.Exists(path))
                { System.IO.Directory.Delete(path, true); }
                path = App.PreViewCache;
                if (System.IO.Directory.Exists(path))
                { System.IO.Directory.Delete(path, true); }
            }
        }
        catch (Exception)
        {
            // 例外が発生しても何もしない
        }
    }

    /// <summary>
    /// Copies the running executable as MessageRoll.scr and MessageRoll.exe, plus the listed
    /// libraries, into WorkPath. This happens only for a store install, and only when the copy
    /// there is older or missing, since a missing file compares as version 0.0. Returns the .scr
    /// path beside the executable outside a store install, the .exe path in WorkPath after a copy,
    /// the .scr path in WorkPath when no copy was needed, and an empty string on any error.
    /// </summary>
    public static string SaverCopy()  //ファイルコピーパス
    {       //フォルダコピー、ローカル用ファイルコピー
        var file = Environment.ProcessPath;
        var path = Path.GetDirectoryName(file);
        // Index 0 is the screensaver name and is handled apart; the loop copies index 1 onward,
        // keeping relative folders such as ja.
        string[] name = [    //数値は、path(プログラム)、WorkPath名の添え字
                "MessageRoll.scr",      //0
                "MessageRoll.dll",      //1
                "ControlLibrary.dll",   //2
                "EmojiControl.dll",   //3
                "Resources.dll",        //4
                "ExCSS.dll",            //5
                //SkiaSharp.dll 保存フォーマット（Png、Jpeg等）、スクリーンセーバー、ウィンドウメイン背景、手書き、カレンダー状態
                "ShimSkiaSharp.dll", 
                "SkiaSharp.dll",        //SK.NetStandard.PrivateClassWrapper.dll → ShimSkiaSharp.dll      
               "libSkiaSharp.dll",  //8
                //Svg.Skia.dll miniViewer ProgressRing
                //Svg.Custom.dll、Svg.Model.dll、Svg.Skia.dll、Svg.SceneGraph.dll
                "Svg.Animation.dll",  
                //Svg.Custom.dll → Svg.Animation.dll、Svg.Model.dll → Svg.Custom.dll
                "Svg.Custom.dll",  
                "Svg.Model.dll",  
                "Svg.Skia.dll",  
                "Svg.SceneGraph.dll",  
                //動画再生
                "VideoLibrary.dll",
                "FFmpeg.AutoGen.dll",   //15
                "HarfBuzzSharp.dll",
                              //ネイティブライブラリ HarfBuzzSharp.dll → libHarfBuzzSharp.dll      
                "libHarfBuzzSharp.dll",
                //WebView2
                "Microsoft.Web.WebView2.Core.dll",
                "Microsoft.Web.WebView2.WinForms.dll",
                "Microsoft.Web.WebView2.Wpf.dll",
                "WebView2Loader.dll",
                //リソースディレクトリ
                @"ja\ControlLibrary.resources.dll",  //22
                //設定ファイル
                "MessageRoll.deps.json" + "2",
                "MessageRoll.runtimeconfig.json" + "2", //jsonデータの誤記入防止
        ];
        try
        {
            string dst = Path.Combine(path, name[0]);
            if (App.StoreApp)
            {
                // The update command path is set for PreviewSaver on every store install, whether
                // or not a copy follows.
                PreviewSaver.StoreCmd = Path.Combine(WorkPath, "SaverUpdate.cmd");
                dst = Path.Combine(WorkPath, name[0]);  //プロファイル保存場所
                Version ver = new();
                if (File.Exists(dst))
                { ver = new(FileVersionInfo.GetVersionInfo(dst).FileVersion!); }
                var now = new Version(FileVersionInfo.GetVersionInfo(file).FileVersion);
                if (ver < now)
                {
                    File.Copy(file,  dst, true);
                    // Strips the four-character ".scr" so the second copy is named .exe.
                    int n = dst.Length - 4;
                    dst = dst.Substring(0, n) + ".exe";
                    File.Copy(file, dst, true);
                    var wp = Path.Combine(WorkPath, "ja");
                    // The ja folder must exist before the resource DLL under it is copied.
                    if (!Directory.Exists(wp)) { Directory.CreateDirectory(wp); }
                    for (int i = 1; i < name.Length; i++)
                    {
                        string src = Path.Combine(path, name[i]);
                        string copyDst = Path.Combine(WorkPath, name[i]);
                        // Names ending in json2 lose the trailing 2 on the target, so
                        // MessageRoll.deps.json2 is copied to MessageRoll.deps.json in WorkPath.
                        if (name[i].EndsWith(".json" + "2"))
                        {
                            n = copyDst.Length - 1;
                            copyDst = copyDst.Substring(0, n);
                        }
                        File.Copy(src, copyDst, true);
                    }
                }
            }
            return dst;
        }
        catch (Exception)
        {
        }
        return string.Empty;
    }

    /// <summary>
    /// Opens a borderless topmost saver window on one screen rectangle, maximizes it there and
    /// hides the cursor. Mouse, touch and focus loss all end the app, but only once isReady has
    /// been set one second later.
    /// </summary>
    private void ShowScreensaver(Rect scr)
    {
        SaverWindow win = new();
        win.WindowStyle = WindowStyle.None;
        win.Topmost = true;
        win.Left = scr.Left;
        win.Top = scr.Top;
        win.Width = scr.Width;
        win.Height = scr.Height;
        win.Show();
        // Maximizing after Show places the window on the monitor it was positioned on.
        win.WindowState = WindowState.Maximized;
        win.Cursor = Cursors.None;
        win.LostFocus += new RoutedEventHandler(screensaver_LostFocus);
        win.MouseMove += new MouseEventHandler(screensaver_MouseMove);
        win.MouseDown += new MouseButtonEventHandler(screensaver_MouseDown);
        win.TouchDown += new EventHandler<TouchEventArgs>(screensaver_TouchDown);
        Dispatcher.InvokeAsync(async () =>  //表示1秒後の通知
        {
            await Task.Delay(1000);
            isReady = true;
        });
        WindowData.Add(win);

    }

    /// <summary>
    /// Hosts the preview inside the given window handle as a child HwndSource sized to the handle's
    /// client area. It falls back to 200 by 100 when that size cannot be read. If the saver grid
    /// cannot be attached, an icon scrolling from left to right forever is shown instead. Returns
    /// false only for an invalid handle.
    /// </summary>
    private bool ShowPreview(nint hWnd)
    {
        if (!Win32API.IsWindow(hWnd))
        { return false; }
        Win32API.RECT rc = new Win32API.RECT();
        bool cc = Win32API.GetClientRect(hWnd, ref rc);
        PreviewWnd.PositionX = 0;
        PreviewWnd.PositionY = 0;
        PreviewWnd.Width = cc ? rc.Width() : 200;
        PreviewWnd.Height = cc ? rc.Height() : 100;
        PreviewWnd.ParentWindow = hWnd;
        PreviewWnd.WindowStyle = (int)(WindowStyles.WS_CHILD | WindowStyles.WS_OVERLAPPED | WindowStyles.WS_VISIBLE | WindowStyles.WS_CLIPCHILDREN);
        SaverWindow pre = new();
        pre.Left = PreviewWnd.PositionX;
        pre.Top = PreviewWnd.PositionY;
        pre.Width = PreviewWnd.Width;
        pre.Height = PreviewWnd.Height;
        var hsrc = new HwndSource(PreviewWnd);
        // Disposing the host also closes the SaverWindow that was never shown.
        hsrc.Disposed += (s, e) => { pre.Close(); };    //閉じたとき
        try
        {
            hsrc.RootVisual = pre.myGrid;  //ウィンドウが閉じると、Closedに合わせてpreも閉じられる
            return true;
        }
        catch { }

        // Fallback view: the window's background with the app icon on top.
        Canvas can = new();
        can.Width = PreviewWnd.Width;
        can.Height = PreviewWnd.Height;
        can.Background = pre.SetBackground(hWnd);
        Image img = new();
        BitmapImage bi = new();
        bi.BeginInit();
        bi.UriSource = new Uri(@"pack://application:,,,/Resources/image.ico", UriKind.Absolute);
        bi.EndInit();
        img.Source = bi;
        img.Stretch = Stretch.UniformToFill;
        img.Width = bi.PixelWidth;
        img.Height = bi.PixelHeight;
        float scale = DpiHelper.GetDisplayScaleFactor(hWnd);
        Canvas.SetLeft(img, 0);
        // Centres the icon vertically in device units and converts the result back. For a height
        // of 100, an icon of 32 and a scale of 1.5, this gives (100 − 48) / 2 / 1.5 ≈ 17.3.
        Canvas.SetTop(img, (PreviewWnd.Height - img.Height * scale) / 2 / scale);
        can.Children.Add(img);
        Storyboard story = new Storyboard();
        story.RepeatBehavior = RepeatBehavior.Forever;
        DoubleAnimation left = new DoubleAnimation();
        // No From is set, so each cycle starts at the current Left of 0 and moves to the right
        // edge in five seconds.
        left.To = PreviewWnd.Width / scale;
        left.Duration = TimeSpan.FromSeconds(5);
        Storyboard.SetTarget(left, img);
        Storyboard.SetTargetProperty(left, new PropertyPath("(Canvas.Left)"));
        story.Children.Add(left);
        story.Begin();
        hsrc.RootVisual = can;  //プログラマブルで使用中

        return true;
    }

    private void ShowConfiguration(IntPtr hWnd)
    {
        SettingsWindow win = new SettingsWindow();
        win.Topmost = true;
        new System.Windows.Interop.WindowInteropHelper(win).Owner = hWnd;
        win.ShowDialog();
    }

    private void exit()
    {
        Current?.Shutdown();
    }

    /// <summary>
    /// Closes a running wallpaper preview. It looks up the mutex name that OnStartup builds from
    /// the desktop handle and sends WM_CLOSE to the handle that SearchCurrent returns; nothing
    /// happens when that handle is zero.
    /// </summary>
    public static void CloseWall()
    {
        nint hWnd = Win32API.GetDesktopWindow();
        var (desk, _) = _currentApp.SearchCurrent(MxKey + hWnd + "App");
        if (IntPtr.Zero != desk)
        { Win32API.SendMessage(desk, Win32API.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); }
    }

    private void screensaver_LostFocus(object sender, RoutedEventArgs e)
    { if (isReady) { exit(); } }

    private void screensaver_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (null != ((MouseEventArgs)e).StylusDevice) { return; }   //ペンならreturn
        if (isReady) { exit(); }
    }

    private void screensaver_TouchDown(object sender, TouchEventArgs e)
    { if (isReady) { exit(); } }

    /// <summary>
    /// Ends the saver when the pointer moves more than 20 units on either axis from the first
    /// recorded position, for example from (100, 100) to (121, 100). Pen input is ignored, and
    /// window mode never ends here.
    /// </summary>
    private void screensaver_MouseMove(object sender, MouseEventArgs e)
    {
        if (null != e.StylusDevice) { return; }   //ペンならreturn
        Point p = e.MouseDevice.GetPosition(null);
        if (lastMousePosition != null)
        {
            if (!isWinMode)
            {
                if ((20 < Math.Abs(lastMousePosition.Value.X - p.X)) || (20 < Math.Abs(lastMousePosition.Value.Y - p.Y)))
                {
                    if (isReady) { exit(); }
                }
            }
        }
        else
        { lastMousePosition = p; }
    }

    /// <summary>
    /// Checks for WebView2 in three steps, each tried only if the previous one failed: the runtime
    /// version string, then Browser.IsWebView2Installed, then an install attempt through
    /// Browser.WebView2Setup in WorkPath.
    /// </summary>
    private async Task<bool> WebView2Check()
    {
        bool wv = false;
        try { wv = !String.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { wv = false; }
        if (!wv) { wv = Browser.IsWebView2Installed(); }
        if (!wv) { wv = await Browser.WebView2Setup(App.WorkPath); }
        return wv;
    }

    public static void AboutDlg(IntPtr hwnd)
    {
        string url = StoreApp ? @"https://author-blog.example/article/MessageRoll.html" : @"https://www.vector.co.jp/soft/winnt/amuse/se503325.html";
        VerInfo.Title = Title + " Version " + VerInfo.VersionStr;
        VerInfo.VectorUrl = url;
        VerInfo.Copyright = @"Copyright 2013-2026.";
        VerInfo.IconImage = new BitmapImage(
            new Uri(@"pack://application:,,,/Resources/image.ico")
        );
        if (Settings.Default.Proxy) { VerInfo.Proxy = Settings.Default.ProxyName; }
        AboutDialog ad = new AboutDialog(VerInfo);
        ad.Show3(hwnd);
    }
}
