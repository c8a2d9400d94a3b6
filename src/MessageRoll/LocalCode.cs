using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace MessageRoll;

/// <summary>
/// 独自Code表示クラス
/// </summary>
public class LocalCode
{
    /// <summary>
    /// 表題
    /// </summary>
    public string Title { get; set; } = null!;

    /// <summary>
    /// コード
    /// </summary>
    public string Code { get; set; } = null!;
}
