using System.Diagnostics;
using System.IO;

namespace ControlLibrary;

/// <summary>
/// 名前ごとに一つだけ起動させる（名前付きミューテックスと、プロセスIDを書いたファイル）
/// </summary>
public class CurrentApp
{
    private Mutex? _mutex;
    private string _file = string.Empty;

    private static string PidFile(string name) => Path.Combine(Path.GetTempPath(), name + ".pid");

    /// <summary>
    /// 最初の起動なら true。二つ目で activate なら最初のウィンドウを前面へ
    /// </summary>
    public bool CheckCurrent(string name, string arg, bool activate)
    {
        var mutex = new Mutex(true, name, out bool created);
        if (created)
        {
            _mutex = mutex;
            _file = PidFile(name);
            File.WriteAllText(_file, $"{Environment.ProcessId}\n{arg}");
            return true;
        }
        mutex.Dispose();
        if (activate)
        {
            var (hWnd, _) = SearchCurrent(name);
            if (IntPtr.Zero != hWnd)
            {
                Win32API.ShowWindow(hWnd, 9);   // SW_RESTORE
                Win32API.SetForegroundWindow(hWnd);
            }
        }
        return false;
    }

    /// <summary>
    /// 起動中のインスタンスのウィンドウとプロセスID。無ければ (0, 0)
    /// </summary>
    public (nint hWnd, int pid) SearchCurrent(string name)
    {
        try
        {
            var lines = File.ReadAllLines(PidFile(name));
            int pid = int.Parse(lines[0]);
            using var process = Process.GetProcessById(pid);
            nint found = 0;
            Win32API.EnumWindows((h, _) =>
            {
                Win32API.GetWindowThreadProcessId(h, out uint id);
                if (id != pid || !Win32API.IsWindowVisible(h)) return true;
                found = h;
                return false;
            }, IntPtr.Zero);
            if (0 != found) return (found, pid);
        }
        catch (Exception)
        {
        }
        return (0, 0);
    }

    /// <summary>
    /// 排他制御の解放とファイル削除
    /// </summary>
    public void Close()
    {
        if (_mutex == null) return;
        try { File.Delete(_file); } catch (Exception) { }
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _mutex = null;
    }
}
