using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ControlLibrary;

/// <summary>
/// WebView2 ランタイムの確認と導入
/// </summary>
public static class Browser
{
    private const string ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    private const string SetupUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    public static bool IsWebView2Installed()
    {
        string?[] versions =
        [
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\" + ClientKey, "pv", null) as string,
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + ClientKey, "pv", null) as string,
            Registry.GetValue(@"HKEY_CURRENT_USER\Software\" + ClientKey, "pv", null) as string,
        ];
        return versions.Any(v => !string.IsNullOrEmpty(v) && "0.0.0.0" != v);
    }

    /// <summary>
    /// Evergreen ブートストラッパーを workPath に落として静かに実行し、入ったか確かめる
    /// </summary>
    public static async Task<bool> WebView2Setup(string workPath)
    {
        try
        {
            string file = Path.Combine(workPath, "MicrosoftEdgeWebview2Setup.exe");
            await File.WriteAllBytesAsync(file, await Libs.Http.GetByteArrayAsync(SetupUrl));
            using var process = Process.Start(new ProcessStartInfo(file, "/silent /install") { UseShellExecute = true });
            if (process == null) return false;
            await process.WaitForExitAsync();
            File.Delete(file);
            return IsWebView2Installed();
        }
        catch (Exception)
        {
            return false;
        }
    }
}
