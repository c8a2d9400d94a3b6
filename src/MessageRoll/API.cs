using System.Text.Json;
using ControlLibrary;
using static ControlLibrary.ViewModelBase;

namespace MessageRoll;

/// <summary>
/// データ取得とデータ保持の共通処理
/// </summary>
public static class DataHelper
{
    /// <summary>
    /// シグネチャで取得と保持を行う。
    /// </summary>
    /// <typeparam name="T">取得クラス</typeparam>
    /// <typeparam name="TData">得られるクラス</typeparam>
    /// <param name="main">MainWindow</param>
    /// <returns>List<TData></returns>
    public static async Task<List<TData>?> GetAccessData<T, TData>(MainWindow main) where T : IAccess<TData>, new()
    {
        // Keeps one accessor per DataType in MessageData and creates it on first use. When no entry
        // matches, Find returns a default tuple, so Item2 is null.
        T? get = (T?)main.MessageData.Find(n => n.Item1 == main.DataType).Item2;
        if (get == null)
        {
            get = new T();
            main.MessageData.Add((main.DataType, get));
        }
        var list = await get.Access(main);
        // Both a null and an empty result become null.
        if (null == list || !list.Any()) { return null; }
        return list;
    }
}

/// <summary>
/// ウィンドウ複製用（全体拡大）
/// </summary>
public class BindData : ViewModelBase
{
    public double Scale
    {
        get { return _scale; }
        set { SetProperty(ref _scale, value); }
    }
    /// <summary>
    /// 1.0 means no enlargement.
    /// </summary>
    private double _scale = 1.0;
}
