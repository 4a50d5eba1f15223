using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

/// <summary>
/// A local notification that the config schedules at a set date (GameConfig
/// .ScheduledLocalNotifications). The date is local time, read as EventDefinition reads its dates.
/// </summary>
[Serializable]
public class ScheduledLocalNotif
{
	/// <summary>
	/// Localisation key of the title, or null.
	/// </summary>
	[JsonProperty("title")]
	[DefaultValue(null)]
	public string Title;
	/// <summary>
	/// Localisation key of the text.
	/// </summary>
	[JsonProperty("body")]
	public string BodyMessage;
	/// <summary>
	/// Where tapping the notification leads, or null.
	/// </summary>
	[JsonProperty("deeplink")]
	[DefaultValue(null)]
	public string DeepLink;
	[JsonProperty("date")]
	public string Date;

	/// <summary>
	/// DateTime.MinValue when the date is missing or unreadable, so it is never scheduled.
	/// </summary>
	public DateTime GetDateOfNotification()
	{
		DateTime date;
		if (string.IsNullOrEmpty(Date) || !DateTime.TryParse(Date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date))
		{
			return DateTime.MinValue;
		}
		return date;
	}

	/// <summary>
	/// Seconds from now to the notification; zero or less once it is past.
	/// </summary>
	public double GetSecondsBeforeNotif()
	{
		return (GetDateOfNotification() - DateTime.Now).TotalSeconds;
	}
}
