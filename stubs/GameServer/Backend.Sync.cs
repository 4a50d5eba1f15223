// The game server stand-in: Sync (the save and the boot data), the allies (SyncFriendsAndAllies,
// AskAllyByCode) and ConvertIds.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Backend
	{
		/// <summary>
		/// How many ally cards an answer lists at most (the most recently updated).
		/// </summary>
		private const int MaxAllies = 50;

		/// <summary>
		/// Param ProgressionSyncParams; answer SyncResult. Stores the save and the ally card it is
		/// sent; answers the boot data, the stored save when asked for (retrieveProgress), the
		/// player's ally code, other players as allies when it registers as one, and the inbox.
		/// </summary>
		private JToken Sync(Account caller, JToken param)
		{
			JObject result = new JObject
			{
				["serverTime"] = Json.Time(DateTime.UtcNow),
				["invalidTime"] = false,
				["authFlag"] = true,
				["Channel"] = 0,
				["update"] = BootData(Json.Str(param, "platform")),
				["userAllyCode"] = caller.AllyCode,
			};

			JToken progress = param is JObject ? param["progress"] : null;
			if (progress is JObject)
			{
				_store.WriteSave(caller.Id, progress);
				Note("save stored");
			}
			else if (Json.Bool(param, "retrieveProgress"))
			{
				JToken save = _store.ReadSave(caller.Id);
				if (save != null)
				{
					result["progress"] = save;
					Note("save returned");
				}
				else
				{
					Note("no save to return");
				}
			}

			if (StoreAllyCard(caller, param))
			{
				result["allyList"] = AllyList(caller, param);
			}

			JToken syncInbox = param is JObject ? param["syncInbox"] : null;
			if (syncInbox is JObject)
			{
				result["syncInboxResult"] = InboxSync(caller, syncInbox);
			}
			return result;
		}

		/// <summary>
		/// BootData {time, config, version}: the content version and root (this server), the client
		/// version bounds and the switches; boot.json in the data folder replaces any of its fields.
		/// </summary>
		private JToken BootData(string platform)
		{
			int version = _packs.Version;
			JObject boot = new JObject
			{
				["time"] = Json.Time(DateTime.UtcNow),
				["config"] = new JObject
				{
					["ServiceMessage"] = null,
					["LoginTimeOut"] = 10,
					["SyncTimeOut"] = 10,
					["InAppValidationTimeOut"] = 10,
					["RequestsValidationTimeOut"] = 10,
					["MaxMinsBeforeCheckTimeOut"] = 10,
					["MaxUpdateIntervalHours"] = 24,
					["AsyncUpdateFrequencyMinutes"] = 90,
				},
				["version"] = new JObject
				{
					["Platform"] = platform,
					["ContentVersion"] = version,
					["MinClientVersion"] = "0",
					// Every pack holds the whole content, so an older install takes one pack.
					["ForceFullInstallUnderVersion"] = version,
					["ContentCDNRoot"] = _url,
					["UpdatePath"] = string.Empty,
					["RatingPath"] = string.Empty,
					["IAPEnabled"] = true,
					["RatingEnabled"] = true,
					["DifficultyLevelsEnabled"] = true,
					["EnlistEnabled"] = true,
					["DeviceTransferEnabled"] = true,
					["PvPEnabled"] = true,
					["Promos"] = new JArray(),
				},
			};

			JObject overrides = _store.ReadHandWritten("boot.json") as JObject;
			if (overrides != null)
			{
				boot.Merge(overrides, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
			}
			return boot;
		}

		/// <summary>
		/// Param ProgressionSyncParams (allyRegistration, excludeAllies, friendsList); answer
		/// SyncResult with syncedFriends (the cards of the friends listed) and allyList.
		/// </summary>
		private JToken SyncFriendsAndAllies(Account caller, JToken param)
		{
			StoreAllyCard(caller, param);

			JArray friends = new JArray();
			JArray friendIds = param is JObject ? param["friendsList"] as JArray : null;
			if (friendIds != null)
			{
				foreach (JToken id in friendIds)
				{
					JToken card = AllyOf(Json.Number(id));
					if (card != null)
					{
						friends.Add(card);
					}
				}
			}

			return new JObject
			{
				["serverTime"] = Json.Time(DateTime.UtcNow),
				["authFlag"] = true,
				["syncedFriends"] = friends,
				["allyList"] = AllyList(caller, param),
				["userAllyCode"] = caller.AllyCode,
			};
		}

		/// <summary>
		/// Param {clientTime, allyCode}; answer the Ally with that code, or null.
		/// </summary>
		private JToken AskAllyByCode(Account caller, JToken param)
		{
			string code = (Json.Str(param, "allyCode") ?? string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();
			Account found = _store.Accounts.Accounts.Find(a => a.AllyCode == code);
			JToken ally = found != null ? AllyOf(found.Id) : null;
			Note(ally != null ? "found player " + found.Id : "no player with code " + code);
			return ally;
		}

		/// <summary>
		/// Param the old ids (a list of strings); answer List&lt;IdMap&gt; {oldId, newId}: a number
		/// maps to itself, any other id to a new number, the same each time it is asked.
		/// </summary>
		private JToken ConvertIds(Account caller, JToken param)
		{
			JArray answer = new JArray();
			bool added = false;
			foreach (JToken token in param as JArray ?? new JArray())
			{
				string oldId = token.Type == JTokenType.Null ? null : token.ToString();
				if (string.IsNullOrEmpty(oldId))
				{
					continue;
				}

				string newId;
				long number;
				if (long.TryParse(oldId, out number))
				{
					newId = oldId;
				}
				else if (!_store.Ids.TryGetValue(oldId, out newId))
				{
					newId = (_store.Accounts.NextId++).ToString();
					_store.Ids[oldId] = newId;
					added = true;
				}
				answer.Add(new JObject { ["oldId"] = oldId, ["newId"] = newId });
			}

			if (added)
			{
				_store.SaveIds();
				_store.SaveAccounts();
			}
			return answer;
		}

		#region Ally cards
		/// <summary>
		/// Keeps the param's allyRegistration {nickname, level, leaderMonster} as the caller's card;
		/// false when it has none.
		/// </summary>
		private bool StoreAllyCard(Account caller, JToken param)
		{
			JObject registration = param is JObject ? param["allyRegistration"] as JObject : null;
			if (registration == null)
			{
				return false;
			}

			JToken leader = registration["leaderMonster"];
			_store.Allies[caller.Id] = new AllyCard
			{
				Nickname = Json.Str(registration, "nickname"),
				Level = Json.Long(registration, "level"),
				LeaderMonster = leader == null || leader.Type == JTokenType.Null ? null : leader,
				UpdatedAt = DateTime.UtcNow,
			};
			_store.SaveAllies();
			return true;
		}

		/// <summary>
		/// The other players' cards (with a leader monster), but those in the param's excludeAllies.
		/// </summary>
		private JArray AllyList(Account caller, JToken param)
		{
			HashSet<string> excluded = new HashSet<string>();
			JArray exclude = param is JObject ? param["excludeAllies"] as JArray : null;
			if (exclude != null)
			{
				foreach (JToken id in exclude)
				{
					excluded.Add(id.ToString());
				}
			}

			JArray allies = new JArray();
			foreach (KeyValuePair<long, AllyCard> card in _store.Allies.OrderByDescending(c => c.Value.UpdatedAt))
			{
				if (allies.Count >= MaxAllies)
				{
					break;
				}
				if (card.Key != caller.Id && !excluded.Contains(card.Key.ToString()))
				{
					JToken ally = AllyOf(card.Key);
					if (ally != null)
					{
						allies.Add(ally);
					}
				}
			}
			return allies;
		}

		/// <summary>
		/// The player as an Ally (its card, with its id as objectId, playerId and playerInbox); null
		/// when it has no card with a leader monster.
		/// </summary>
		private JToken AllyOf(long playerId)
		{
			AllyCard card;
			if (!_store.Allies.TryGetValue(playerId, out card) || card.LeaderMonster == null)
			{
				return null;
			}
			return new JObject
			{
				["nickname"] = card.Nickname,
				["level"] = card.Level,
				["leaderMonster"] = card.LeaderMonster.DeepClone(),
				["objectId"] = playerId.ToString(),
				["playerId"] = playerId.ToString(),
				["playerInbox"] = playerId.ToString(),
				["tag"] = null,
				["bot"] = false,
				["updatedAt"] = Json.Time(card.UpdatedAt),
			};
		}

		/// <summary>
		/// The player as the sender of a message: its ally card, else what its save or PvP profile
		/// names it.
		/// </summary>
		private JToken SenderOf(Account account)
		{
			JToken ally = AllyOf(account.Id);
			if (ally != null)
			{
				return ally;
			}

			string nickname = null;
			long level = 1;
			AllyCard card;
			PvpProfile profile;
			if (_store.Allies.TryGetValue(account.Id, out card))
			{
				nickname = card.Nickname;
				level = card.Level;
			}
			else if (_store.Pvp.TryGetValue(account.Id, out profile))
			{
				nickname = profile.Nickname;
				level = profile.Level;
			}
			else
			{
				JToken save = _store.ReadSave(account.Id);
				nickname = Json.Str(save, "nickname");
				level = Math.Max(1, Json.Long(save, "level"));
			}

			return new JObject
			{
				["nickname"] = nickname,
				["level"] = level,
				["leaderMonster"] = null,
				["objectId"] = account.Id.ToString(),
				["playerId"] = account.Id.ToString(),
				["playerInbox"] = account.Id.ToString(),
				["tag"] = null,
				["bot"] = false,
				["updatedAt"] = Json.Time(DateTime.UtcNow),
			};
		}
		#endregion
	}
}
