using System.Reflection;
using System.Windows.Media;

namespace ControlLibrary;

/// <summary>
/// バージョンダイアログに渡す情報
/// </summary>
public class VersionInfo(Assembly assembly)
{
    public string Title { get; set; } = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? assembly.GetName().Name!;
    public Version Version { get; } = assembly.GetName().Version ?? new Version();
    public string VersionStr => Version.ToString(3);
    public string VectorUrl { get; set; } = string.Empty;
    public string Copyright { get; set; } = string.Empty;
    public ImageSource? IconImage { get; set; }
    public string Proxy { get; set; } = string.Empty;
}
