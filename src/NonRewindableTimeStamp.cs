using System;
using Newtonsoft.Json;

/// <summary>
/// The time passed since a start date (energy, fight tokens), that setting the device clock back
/// does not take away: time is counted from check to check of the clock, and a check that finds
/// the clock behind the last one counts nothing and goes on from there.
/// </summary>
public class NonRewindableTimeStamp
{
	[JsonProperty("startDate")]
	private DateTime _startDate;

	// Time counted up to _lastCheck.
	[JsonProperty("elapsedTicks")]
	private long _elapsedTicks;

	[JsonProperty("lastCheck")]
	private DateTime _lastCheck;

	[JsonConstructor]
	private NonRewindableTimeStamp()
	{
	}

	public NonRewindableTimeStamp(DateTime startDate)
	{
		UpdateStartDate(startDate);
	}

	/// <summary>
	/// Counts from startDate (UTC) again.
	/// </summary>
	public void UpdateStartDate(DateTime startDate)
	{
		DateTime now = DateTime.UtcNow;
		_startDate = startDate;
		_elapsedTicks = now > startDate ? (now - startDate).Ticks : 0;
		_lastCheck = now;
	}

	[JsonIgnore]
	public TimeSpan Elapsed
	{
		get
		{
			DateTime now = DateTime.UtcNow;
			if (now > _lastCheck)
			{
				_elapsedTicks += (now - _lastCheck).Ticks;
			}
			_lastCheck = now;
			return new TimeSpan(_elapsedTicks);
		}
	}
}
