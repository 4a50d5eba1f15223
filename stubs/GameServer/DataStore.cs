// The game server stand-in: its data, kept as JSON files in the data folder and in memory.
//   accounts.json          accounts and sessions (AccountsFile)
//   saves/{id}.json        each player's save, as its last Sync sent it
//   allies.json            each player's ally card, by player id
//   inboxes/{id}.json      each player's personal messages
//   global_inbox.json      the global messages (written by hand: a list of messages as the game reads them)
//   pvp.json               each player's PvP profile (defence team, score), by player id
//   pvp_seasons.json       optional, written by hand: fields that replace a player's PvP board (league, season), by player id
//   fights.json            the PvP fights
//   ids.json               old id -> new id, as ConvertIds gave them
//   codes.json             the promotional codes (written by hand: [{"code": "...", "gift": {...}, ...}])
//   redeemed_codes.json    the codes each player has redeemed, by player id
//   boot.json              optional, written by hand: fields that replace the boot data's ({"config": {...}, "version": {...}})
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public class DataStore
	{
		private readonly string _folder;

		public AccountsFile Accounts;
		public Dictionary<long, AllyCard> Allies;
		public Dictionary<long, PvpProfile> Pvp;
		public FightsFile Fights;
		public Dictionary<string, string> Ids;
		public Dictionary<long, List<string>> RedeemedCodes;

		public DataStore(string folder)
		{
			_folder = folder;
			Accounts = Load("accounts.json", new AccountsFile());
			Allies = Load("allies.json", new Dictionary<long, AllyCard>());
			Pvp = Load("pvp.json", new Dictionary<long, PvpProfile>());
			Fights = Load("fights.json", new FightsFile());
			Ids = Load("ids.json", new Dictionary<string, string>());
			RedeemedCodes = Load("redeemed_codes.json", new Dictionary<long, List<string>>());
		}

		public void SaveAccounts() { Write("accounts.json", Json.Write(Accounts)); }
		public void SaveAllies() { Write("allies.json", Json.Write(Allies)); }
		public void SavePvp() { Write("pvp.json", Json.Write(Pvp)); }
		public void SaveFights() { Write("fights.json", Json.Write(Fights)); }
		public void SaveIds() { Write("ids.json", Json.Write(Ids)); }
		public void SaveRedeemedCodes() { Write("redeemed_codes.json", Json.Write(RedeemedCodes)); }

		public Account AccountById(long id)
		{
			return Accounts.Accounts.Find(a => a.Id == id);
		}

		public JToken ReadSave(long playerId)
		{
			return ReadToken(Path.Combine("saves", playerId + ".json"));
		}

		public void WriteSave(long playerId, JToken save)
		{
			Write(Path.Combine("saves", playerId + ".json"), save.ToString());
		}

		public JArray ReadInbox(long playerId)
		{
			return ReadToken(Path.Combine("inboxes", playerId + ".json")) as JArray ?? new JArray();
		}

		public void WriteInbox(long playerId, JArray messages)
		{
			Write(Path.Combine("inboxes", playerId + ".json"), messages.ToString());
		}

		/// <summary>
		/// A file written by hand (global_inbox.json, codes.json, boot.json, pvp_seasons.json), read at each use;
		/// null when missing.
		/// </summary>
		public JToken ReadHandWritten(string name)
		{
			return ReadToken(name);
		}

		private T Load<T>(string name, T empty)
		{
			string file = Path.Combine(_folder, name);
			if (!File.Exists(file))
			{
				return empty;
			}
			T value = Json.Read<T>(File.ReadAllText(file));
			return value == null ? empty : value;
		}

		private JToken ReadToken(string name)
		{
			string file = Path.Combine(_folder, name);
			if (!File.Exists(file))
			{
				return null;
			}
			try
			{
				return Json.Parse(File.ReadAllText(file));
			}
			catch (Exception e)
			{
				Console.WriteLine("Unreadable " + file + ": " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Writes through a temporary file, so a stopped server never leaves half a file.
		/// </summary>
		private void Write(string name, string text)
		{
			string file = Path.Combine(_folder, name);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			string temp = file + ".tmp";
			File.WriteAllText(temp, text);
			File.Move(temp, file, true);
		}
	}
}
