/*
 * Bit flags selecting which weather data items to load; _All sets all sixteen low bits.
 */
namespace WeatherTrend
{
  /// <summary>
  /// ロード要求データアイテム
  /// </summary>
  public enum LoadFlags
  {
    _Base = 0x0001,
    _14Day = 0x0002,
    _1Hour = 0x0004,
    _3Hour = 0x0008,
    _Infom = 0x0010,
    _Heat = 0x0020,
    _Pollen = 0x0040,
    _All = 0xffff,
  }
} 
