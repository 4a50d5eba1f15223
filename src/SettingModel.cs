/*
 * Holds the user's settings under JSON keys: swipe reversal for each axis, a locale, and sound
 * toggles. Sound effects and music default to on.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALTAREL.Core;


/// <summary>
/// Define user setting
/// </summary>
public class SettingModel
{
    [JsonProperty("reverseSwipeX")]
    public bool ReverseSwipeX;

    [JsonProperty("reverseSwipeY")]
    public bool ReverseSwipeY;

    [JsonProperty("locale")]
    public string Locale;

    [JsonProperty("sfxActive")]
    public bool SfxActive = true;

    [JsonProperty("musicActive")]
    public bool MusicActive = true;
}
