using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ControlLibrary;

namespace MessageRoll;

/// <summary>
/// FoodSearch.xaml の相互作用ロジック
/// </summary>
public partial class FoodSearch : Window
{
    private IntPtr Handle { get { return new WindowInteropHelper(this).Handle; } }
    public string FoodName { get; private set; }
    ColorTheme _Theme = new ColorTheme();

    public FoodSearch()
    {
        InitializeComponent();
        // The hook is added in Loaded because the window handle exists only after the window is
        // created.
        Loaded += FoodSearch_Loaded;
        // ウィンドウのドラッグ移動
        MouseLeftButtonDown += (s, e) => { DragMove(); };
    }

    private void FoodSearch_Loaded(object sender, RoutedEventArgs e)
    {
        _Theme.Setup(null, false, true, true);
        HwndSource.FromHwnd(Handle).AddHook(WndProc);
        foodName.Focus();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        Win32API.SystemMenu(null, msg, wParam, ref handled);    //システムメニュー編集
        if (_Theme.CheckTheme(null, msg, lParam, true)) { handled = true; }
        return IntPtr.Zero;
    }

    private void foodNmae_KeyDown(object sender, KeyEventArgs e)
    { if (Key.Enter == e.Key) OKbutton_Click(this, new RoutedEventArgs()); }

    /// <summary>
    /// Blank input is ignored. FoodName is set and the dialog closes with true only when the search
    /// finds dishes; otherwise a warning is shown and the dialog stays open. The dialog takes no
    /// input while a search runs, and a dialog closed meanwhile is left as it is.
    /// </summary>
    private async void OKbutton_Click(object sender, RoutedEventArgs e)
    {
        string name = foodName.Text.Trim();
        if (string.IsNullOrEmpty(name)) return;
        IsEnabled = false;
        bool found = await Cookpad.Search(name);
        IsEnabled = true;
        if (!IsVisible) return;
        if (!found)
        {
            MsgBox.Show(this, "指定した食材の料理が見つかりません。",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        FoodName = name;
        DialogResult = true;
    }
}
