/*
 * Holds one time window of a promotion and the player conditions for it, read from JSON, and
 * checks whether it holds for the current player. Unset bounds default to open ranges, so a period
 * with only start and end filters on time alone.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

public class PromotionPeriod
{
    [JsonProperty("start")]
    public string StartTime;

    [JsonProperty("end")]
    public string EndTime;

    [JsonProperty("notification")]
    public string Notification;

    [JsonProperty("levelMin")]
    public long LevelMin;

    [JsonProperty("segmentIdx")]
    public int SegmentIdx;

    [JsonProperty("dailyNews")]
    public bool DailyNews = true;

    [JsonProperty("levelMax")]
    public long LevelMax = long.MaxValue;

    [JsonProperty("paymentOver")]
    public float PaymentOver = float.MinValue;

    [JsonProperty("paymentUnder")]
    public float PaymentUnder = float.MaxValue;

    [JsonProperty("abTestPanels")]
    public string ABTestPanels = string.Empty;

    /// <summary>
    /// A missing or unparseable end gives DateTime.MaxValue, which means no end. The text is parsed
    /// with invariant culture as local time.
    /// </summary>
    [JsonIgnore]
    public DateTime EndDateTime
    {
        get
        {
            DateTime result;
            DateTimeStyles styles = DateTimeStyles.AssumeLocal;

            if (string.IsNullOrEmpty(EndTime) ||
                !DateTime.TryParse(EndTime, CultureInfo.InvariantCulture, styles, out result))
            {
                return DateTime.MaxValue;
            }

            return result;
        }
    }

    /// <summary>
    /// A missing or unparseable start gives DateTime.MinValue.
    /// </summary>
    [JsonIgnore]
    public DateTime StartDateTime
    {
        get
        {
            DateTime result;
            DateTimeStyles styles = DateTimeStyles.AssumeLocal;

            if (string.IsNullOrEmpty(StartTime) ||
                !DateTime.TryParse(StartTime, CultureInfo.InvariantCulture, styles, out result))
            {
                return DateTime.MinValue;
            }

            return result;
        }
    }

    /// <summary>
    /// Time bounds are exclusive and compared with local DateTime.Now, while level and payment
    /// bounds are inclusive. SegmentIdx 0 skips the segment test. Otherwise it is a 1-based
    /// position in the player's ABTestPanels, and the character there must occur in this period's
    /// ABTestPanels. For example, SegmentIdx 2 with player panels "ABC" needs "B".
    /// </summary>
    public bool IsActive(string contentId)
    {
        DateTime now = DateTime.Now;
        string abTestPanels = ProgressionManager.Instance.PlayerProgression.ABTestPanels;

        return now > StartDateTime && 
            now < EndDateTime && 
            LevelMin <= ProgressionManager.Instance.PlayerProgression.XpLevel && 
            ProgressionManager.Instance.PlayerProgression.XpLevel <= LevelMax &&
            PaymentOver <= ProgressionManager.Instance.PlayerProgression.TotalValue &&
            ProgressionManager.Instance.PlayerProgression.TotalValue <= PaymentUnder &&
            (SegmentIdx == 0 ||
            abTestPanels != null && SegmentIdx > 0 && SegmentIdx <= abTestPanels.Length &&
            ABTestPanels.Contains(abTestPanels[SegmentIdx - 1].ToString()));
    }
}
