/*
 * Enumerations for stock, media, video ranking and roll kinds, plus IAccess, whose Access
 * asynchronously returns a list of items given the MainWindow.
 */
using System.Collections.Generic;

namespace MessageRoll
{
  public enum StockType
  {
    TOKYO,
    LOCAL,
    USA,
    TOUSHIN,
    INDEX,
    UNKNOWN = -1,
  }

  public enum MediaType
  {
    Unknown = -1,
    Video,
    Image,
    Http,
    Snapshot
  }

  public enum VideoRankType
  {
    Ranking,
    RankingTs,
    Audience,
    AudienceTs
  }

  /// <summary>
  /// Settings saves RollType as its integer, so member order fixes the meaning of every stored
  /// value.
  /// </summary>
  public enum RollType
  {
    Stock,
    Exchange,
    Media,
    Twitter,
    Weather,
    Tabelog,
    Horoscope,
    Rurubu,
    Clothes,
    TvRank,
    Cookpad,
    Furunavi
  }

  public interface IAccess<TData>
  {
    public abstract System.Threading.Tasks.Task<List<TData>> Access(MainWindow main);
  }
}
