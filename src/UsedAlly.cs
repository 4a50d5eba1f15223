using System;

/// <summary>
/// An ally the player fought with recently, kept until the config's HoursBetweenAllyUse have
/// passed since usedAt (UTC).
/// </summary>
[Serializable]
public class UsedAlly
{
	public string objectId;

	public DateTime usedAt;

	/// <summary>
	/// The ally was a pending invite when used.
	/// </summary>
	public bool isPending;
}
