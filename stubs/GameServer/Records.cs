// The game server stand-in: what it keeps about each player and each fight, as stored in the data
// folder's JSON files (see DataStore).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	/// <summary>
	/// A player's account: made by the first login of a device, with its session.
	/// </summary>
	public class Account
	{
		public long Id;
		public string Login;
		public string Password;
		public string DeviceId;
		public string Platform;
		public string ClientVersion;
		/// <summary>
		/// The code other players type to find this one: 15 upper-case letters and digits.
		/// </summary>
		public string AllyCode;
		public string SessionToken;
		public DateTime CreatedAt;
		public DateTime LastLogin;
	}

	public class AccountsFile
	{
		/// <summary>
		/// The next player id; ids given by ConvertIds come from the same count.
		/// </summary>
		public long NextId = 1;
		public List<Account> Accounts = new List<Account>();
	}

	/// <summary>
	/// The card a player offers as an ally (the AllyRegistration of its last sync).
	/// </summary>
	public class AllyCard
	{
		public string Nickname;
		public long Level;
		public JToken LeaderMonster;
		public DateTime UpdatedAt;
	}

	/// <summary>
	/// A player's PvP side: what its last SyncPvp sent, and its score.
	/// </summary>
	public class PvpProfile
	{
		public string Nickname;
		public long Level;
		public long Score;
		public double TeamStrength;
		/// <summary>
		/// The defence team (the monsters, as the client sent them); null when it has none.
		/// </summary>
		public JToken Team;
		public DateTime UpdatedAt;
	}

	public class FightRecord
	{
		public long Id;
		public long AttackerId;
		public long DefenderId;
		/// <summary>
		/// {seeds, attacker, defender}: the FightData handed out by RegisterAttack.
		/// </summary>
		public JToken FightData;
		/// <summary>
		/// -1 until resolved; then the client's result: 0 = the attacker won, 1 = the defender won.
		/// </summary>
		public int Status = -1;
		public int WinValidationCount;
		public int LoseValidationCount;
		/// <summary>
		/// What a win is worth (PvpFighter.points of the defender when offered).
		/// </summary>
		public int Points;
		public int DeltaAttackerPoints;
		public int DeltaDefenderPoints;
		public double AttackerStrength;
		public double DefenderStrength;
		public DateTime CreatedAt;
		public DateTime ResolvedAt;
	}

	public class FightsFile
	{
		public long NextId = 1;
		public List<FightRecord> Fights = new List<FightRecord>();
	}
}
