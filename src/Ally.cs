using System;

/// <summary>
/// Another player as the server describes them, used as a helper in dungeons, a friend or a
/// message sender. Friends and pending invites are saved with the progression, and the ally cache
/// in AlliesCache.json. Times are UTC.
/// </summary>
[Serializable]
public class Ally : AllyRegistration
{
	/// <summary>
	/// The server id of the ally record; null for a generated fake ally.
	/// </summary>
	public string objectId;

	public string playerId;

	/// <summary>
	/// The id of the player's inbox, where messages to them are sent.
	/// </summary>
	public string playerInbox;

	/// <summary>
	/// "banned" marks a banned player.
	/// </summary>
	public string tag;

	/// <summary>
	/// A bot answers no messages.
	/// </summary>
	public bool bot;

	public DateTime updatedAt;

	/// <summary>
	/// When the ally entered the friend lists.
	/// </summary>
	public DateTime addedDate;

	/// <summary>
	/// When the player last fought with this ally.
	/// </summary>
	public DateTime lastUse;

	/// <summary>
	/// When the player last sent this ally a greeting.
	/// </summary>
	public DateTime lastMsgSent;

	/// <summary>
	/// Takes the fresh server data of the same ally, keeping what only this player knows (when
	/// the ally was added, used and greeted).
	/// </summary>
	public void UpdateInfos(Ally fresh)
	{
		nickname = fresh.nickname;
		level = fresh.level;
		leaderMonster = fresh.leaderMonster;
		playerId = fresh.playerId;
		playerInbox = fresh.playerInbox;
		tag = fresh.tag;
		bot = fresh.bot;
		updatedAt = fresh.updatedAt;
	}
}
