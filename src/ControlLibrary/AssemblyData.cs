using System.IO;
using System.Reflection;

namespace ControlLibrary;

public static class AssemblyData
{
    /// <summary>
    /// 作業フォルダ（ストア版はそのフォルダ、それ以外はユーザーごとのアプリ名フォルダ）。無ければ作る
    /// </summary>
    public static string GetFilePath(Assembly assembly, string store)
    {
        string path = !string.IsNullOrEmpty(store) ? store
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), assembly.GetName().Name!);
        Directory.CreateDirectory(path);
        return path;
    }
}
