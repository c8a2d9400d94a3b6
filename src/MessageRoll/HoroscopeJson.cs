/*
 * Plain data holders for one zodiac sign's daily horoscope entry: a ranking, a date, and scores
 * with text for overall, love, money and work, plus a nested sign type with two names; no logic or
 * validation runs here.
 */
namespace MessageRoll
{
    public class HoroscopeJson
    {
        public class Data
        {
            /// <summary>
            /// Every property here is settable and has no initializer, so unset strings and zodiac
            /// stay null and unset numbers stay zero.
            /// </summary>
            public int ranking { get; set; }
            public string date { get; set; }
            public Zodiac zodiac { get; set; }
            public double score { get; set; }
            public double scoreDiffWithPreviousDay { get; set; }
            public string summary { get; set; }
            public string luckyItem { get; set; }
            public string luckyColor { get; set; }
            public double totalScore { get; set; }
            public string totalFortune { get; set; }
            public double loveScore { get; set; }
            public string loveFortune { get; set; }
            public double loveScoreDiffWithPreviousDay { get; set; }
            public double moneyScore { get; set; }
            public string moneyFortune { get; set; }
            public double moneyScoreDiffWithPreviousDay { get; set; }
            public double workScore { get; set; }
            public string workFortune { get; set; }
            public double workScoreDiffWithPreviousDay { get; set; }
        }

        public class Zodiac
        {
            public string name { get; set; }
            public string jpName { get; set; }
        }
    }
}
