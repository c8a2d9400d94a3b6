using System.Windows.Media;

namespace MessageRoll;

/// <summary>
/// 小さな項目クラス
/// </summary>
public static class Item
{
    /// <summary>
    /// 色と名前（設定画面の色リスト）
    /// </summary>
    public class ColorData(Color color, string name)
    {
        public Color Color { get; } = color;
        public string Name { get; } = name;
        public Brush Brush { get; } = new SolidColorBrush(color);
    }
}
