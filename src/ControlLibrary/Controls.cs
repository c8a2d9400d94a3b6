using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ControlLibrary;

public static class MsgBox
{
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        return MessageBox.Show(owner, text, caption, button, image);
    }
}

public static class DownloadImage
{
    /// <summary>
    /// 画像を取得して固定する（dispatcher があればそのスレッドで作る）。失敗は null
    /// </summary>
    public static async Task<BitmapImage?> Get(string url, Dispatcher? dispatcher)
    {
        try
        {
            byte[] data = await Libs.Http.GetByteArrayAsync(url);
            return dispatcher == null ? FromData(data) : dispatcher.Invoke(() => FromData(data));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 画像のバイト列から固定した画像を作る
    /// </summary>
    public static BitmapImage FromData(byte[] data)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(data);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}

public static class ColorCheck
{
    private static double Luminance(Color c)
    {
        static double Channel(byte v)
        {
            double s = v / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    /// <summary>
    /// 不透明な背景で目立たない文字色は黒か白にする（透明な背景ならそのまま）
    /// </summary>
    public static Color Correction(Color text, Color back)
    {
        if (255 != back.A) return text;
        double lt = Luminance(text), lb = Luminance(back);
        double ratio = (Math.Max(lt, lb) + 0.05) / (Math.Min(lt, lb) + 0.05);
        if (2.0 <= ratio) return text;
        return 0.179 < lb ? Colors.Black : Colors.White;
    }
}

/// <summary>
/// チェックボックス付きリストの項目
/// </summary>
public class CheckedListBoxItem(string display, object value, bool isChecked) : ViewModelBase
{
    public string DisplayMember { get; } = display;
    public object ValueMember { get; } = value;
    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
    private bool _isChecked = isChecked;
}

/// <summary>
/// CheckedListBoxItem をチェックボックスで表示するリスト
/// </summary>
public class CheckedListBox : ListBox
{
    public CheckedListBox()
    {
        var check = new FrameworkElementFactory(typeof(CheckBox));
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(CheckedListBoxItem.IsChecked)) { Mode = BindingMode.TwoWay });
        check.SetBinding(ContentControl.ContentProperty, new Binding(nameof(CheckedListBoxItem.DisplayMember)));
        ItemTemplate = new DataTemplate { VisualTree = check };
    }

    public IEnumerable<CheckedListBoxItem>? GetSelectedList()
    {
        return Items.OfType<CheckedListBoxItem>().Where(i => i.IsChecked);
    }
}
