/*
 * Json.NET binds one daily challenge's id, signal string, Gift reward and integer goal.
 */
using Newtonsoft.Json;

public class DailyChallenge
{
    [JsonProperty("id")]
    public string Id;

    [JsonProperty("signal")]
    public string Signal;

    [JsonProperty("reward")]
    public Gift Reward;

    [JsonProperty("goal")]
    public int Goal;
}
