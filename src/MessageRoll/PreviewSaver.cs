/*
 * Holds the path of the store edition's screensaver update script.
 */
namespace MessageRoll;

public static class PreviewSaver
{
    /// <summary>
    /// ストア版のスクリーンセーバー更新スクリプトのパス
    /// </summary>
    public static string StoreCmd { get; set; } = string.Empty;
}
