using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ControlLibrary;

/// <summary>
/// 画面ごとの画像を作業フォルダに保存して探す
/// </summary>
public class ScreenCapture(string workPath)
{
    private string FileName(Screen screen)
    {
        string name = new(screen.DeviceName.Where(char.IsLetterOrDigit).ToArray());
        return Path.Combine(workPath, $"screen_{name}.png");
    }

    private void Capture(Screen screen)
    {
        var b = screen.Bounds;
        using var bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        { g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size); }
        bmp.Save(FileName(screen), ImageFormat.Png);
    }

    public void CaptureAll()
    {
        foreach (var screen in Screen.AllScreens)
        {
            try { Capture(screen); } catch (Exception) { }
        }
    }

    /// <summary>
    /// hwnd を表示している画面の画像。capture なら今の画面を撮り直す
    /// </summary>
    public bool Search(nint hwnd, out string file, bool capture)
    {
        var screen = Screen.FromHandle(hwnd);
        file = FileName(screen);
        if (capture)
        {
            try { Capture(screen); } catch (Exception) { }
        }
        return File.Exists(file);
    }
}
