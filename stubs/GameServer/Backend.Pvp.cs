// The game server stand-in: PvP. SyncPvp stores the defence team and answers the board (the players
// who synced PvP, ranked by score); Matchmake offers other players with a defence team;
// RegisterAttack gives the attack random fight seeds; ResolveFight stores the result the client
// solved, with its points: the winner gains the fight's points and the loser loses them. There are
// no leagues and no seasons of its own (league 0, no season, no reward pending): pvp_seasons.json, by
// hand, gives a player's board other ones.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Backend
	{
		/// <summary>
		/// What a win is worth.
		/// </summary>
		private const int PointsPerWin = 10;
		private const int MaxOpponents = 5;
		private const int MaxHistory = 50;
		private const int TeamSize = 9;

		/// <summary>
		/// Param PvpSyncParams {level, nickname, teamData: {teamStrength, composition}}; answer
		/// PvpBoard. pvp_seasons.json in the data folder replaces any of its fields for a player
		/// ({"playerId": {"leagueLevel": 1, "pendingRewardLevel": 0, "lastTimeReward": ..., ...}}).
		/// </summary>
		private JToken SyncPvp(Account caller, JToken param)
		{
			PvpProfile profile;
			if (!_store.Pvp.TryGetValue(caller.Id, out profile))
			{
				profile = new PvpProfile();
				_store.Pvp[caller.Id] = profile;
			}

			JObject team = param is JObject ? param["teamData"] as JObject : null;
			JToken composition = team != null ? team["composition"] : null;
			profile.Nickname = Json.Str(param, "nickname");
			profile.Level = Json.Long(param, "level");
			profile.Team = composition == null || composition.Type == JTokenType.Null ? null : composition;
			profile.TeamStrength = Json.Double(team, "teamStrength");
			profile.UpdatedAt = DateTime.UtcNow;
			_store.SavePvp();

			List<long> ranking = Ranking();
			int rank = ranking.IndexOf(caller.Id) + 1;
			Note("rank " + rank + " of " + ranking.Count + (profile.Team != null ? ", defence team stored" : ", no defence team"));

			JArray top = new JArray();
			for (int i = 0; i < Math.Min(3, ranking.Count); i++)
			{
				top.Add(Ranked(ranking[i], i + 1));
			}
			JArray surrounding = new JArray();
			for (int r = Math.Max(1, rank - 2); r <= Math.Min(ranking.Count, rank + 2); r++)
			{
				surrounding.Add(Ranked(ranking[r - 1], r));
			}

			JObject board = new JObject
			{
				["pvpStatusMessage"] = null,
				["score"] = profile.Score,
				["globalRank"] = rank,
				["rankInLeague"] = rank,
				["leagueLevel"] = 0,
				["topLeaderBoard"] = top,
				["surroundingLeaderBoard"] = surrounding,
				["nextGlobalTimeRewarding"] = Json.Time(DateTime.MinValue),
				["lastTimeReward"] = Json.Time(DateTime.MinValue),
				["pendingRewardLevel"] = -1,
			};
			JObject seasons = _store.ReadHandWritten("pvp_seasons.json") as JObject;
			JObject season = seasons != null ? seasons[caller.Id.ToString()] as JObject : null;
			if (season != null)
			{
				board.Merge(season);
			}
			return board;
		}

		/// <summary>
		/// Param null; answer List&lt;PvpFighter&gt;: the other players with a full defence team,
		/// nearest in score first.
		/// </summary>
		private JToken Matchmake(Account caller, JToken param)
		{
			List<long> ranking = Ranking();
			PvpProfile mine;
			long myScore = _store.Pvp.TryGetValue(caller.Id, out mine) ? mine.Score : 0;

			JArray fighters = new JArray();
			foreach (long id in ranking.Where(id => id != caller.Id && HasTeam(_store.Pvp[id]))
				.OrderBy(id => Math.Abs(_store.Pvp[id].Score - myScore)).ThenBy(id => id).Take(MaxOpponents))
			{
				PvpProfile profile = _store.Pvp[id];
				fighters.Add(Fighter(id, ranking.IndexOf(id) + 1, profile.Team));
			}
			Note(fighters.Count + " opponents");
			return fighters;
		}

		/// <summary>
		/// Param AttackData {opponentId, attackTeam: TeamData}; answer List&lt;FightToValidate&gt;:
		/// one fight, with two random seeds, the attack team and the opponent's defence team.
		/// </summary>
		private JToken RegisterAttack(Account caller, JToken param)
		{
			long opponentId = Json.Long(param, "opponentId");
			PvpProfile opponent;
			if (opponentId == caller.Id || !_store.Pvp.TryGetValue(opponentId, out opponent) || !HasTeam(opponent))
			{
				throw CommandError.NotFound("No opponent " + opponentId + " with a defence team");
			}

			JObject attackTeam = (param is JObject ? param["attackTeam"] as JObject : null) ?? new JObject();
			List<long> ranking = Ranking();
			JObject attacker = Fighter(caller.Id, ranking.IndexOf(caller.Id) + 1, attackTeam["composition"]);
			JObject defender = Fighter(opponentId, ranking.IndexOf(opponentId) + 1, opponent.Team);

			FightRecord fight = new FightRecord
			{
				Id = _store.Fights.NextId++,
				AttackerId = caller.Id,
				DefenderId = opponentId,
				FightData = new JObject
				{
					["seeds"] = new JArray(Seed(), Seed()),
					["attacker"] = attacker,
					["defender"] = defender,
				},
				Points = PointsPerWin,
				AttackerStrength = Json.Double(attackTeam, "teamStrength"),
				DefenderStrength = opponent.TeamStrength,
				CreatedAt = DateTime.UtcNow,
			};
			_store.Fights.Fights.Add(fight);
			_store.SaveFights();

			Note("fight " + fight.Id + " against player " + opponentId);
			return new JArray(new JObject { ["fightId"] = fight.Id, ["fightData"] = fight.FightData.DeepClone() });
		}

		/// <summary>
		/// Param List&lt;FightValidationResult&gt; {fightId, status, attackerId, defenderId}; stores
		/// each result of the caller's fights (status 0 = the attacker won, 1 = the defender won) and
		/// moves the scores; answer the first fight's FightEntity.
		/// </summary>
		private JToken ResolveFight(Account caller, JToken param)
		{
			FightRecord first = null;
			foreach (JObject result in (param as JArray ?? new JArray()).Children<JObject>())
			{
				long fightId = Json.Long(result, "fightId");
				FightRecord fight = _store.Fights.Fights.Find(f => f.Id == fightId);
				if (fight == null || fight.AttackerId != caller.Id)
				{
					continue;
				}

				int status = (int)Json.Long(result, "status");
				if (status == 0)
				{
					fight.WinValidationCount++;
				}
				else
				{
					fight.LoseValidationCount++;
				}

				if (fight.Status == -1)
				{
					fight.Status = status;
					fight.DeltaAttackerPoints = status == 0 ? fight.Points : -fight.Points;
					fight.DeltaDefenderPoints = -fight.DeltaAttackerPoints;
					fight.ResolvedAt = DateTime.UtcNow;
					AddScore(fight.AttackerId, fight.DeltaAttackerPoints);
					AddScore(fight.DefenderId, fight.DeltaDefenderPoints);
					Note("fight " + fight.Id + (status == 0 ? " won" : " lost") + " by the attacker");
				}
				first = first ?? fight;
			}

			if (first == null)
			{
				throw CommandError.NotFound("No fight of this player to resolve");
			}
			_store.SaveFights();
			_store.SavePvp();
			return FightEntity(first);
		}

		/// <summary>
		/// Param null; answer List&lt;PvpHistoric&gt;: the caller's resolved fights, newest first,
		/// from its side.
		/// </summary>
		private JToken PvpHistoric(Account caller, JToken param)
		{
			JArray history = new JArray();
			foreach (FightRecord fight in _store.Fights.Fights
				.Where(f => f.Status != -1 && (f.AttackerId == caller.Id || f.DefenderId == caller.Id))
				.OrderByDescending(f => f.ResolvedAt).Take(MaxHistory))
			{
				bool isAttack = fight.AttackerId == caller.Id;
				JToken other = fight.FightData[isAttack ? "defender" : "attacker"];
				history.Add(new JObject
				{
					["nickname"] = Json.Str(other, "nickname"),
					["level"] = Json.Long(other, "level"),
					["pvpGameId"] = fight.Id,
					["isAnAttack"] = isAttack,
					["dateOfFight"] = Json.Time(fight.ResolvedAt),
					["win"] = fight.Status == (isAttack ? 0 : 1),
					["deltaScore"] = isAttack ? fight.DeltaAttackerPoints : fight.DeltaDefenderPoints,
					["opponentStrength"] = (long)(isAttack ? fight.DefenderStrength : fight.AttackerStrength),
				});
			}
			Note(history.Count + " fights");
			return history;
		}

		/// <summary>
		/// Param the fight id (a number); answer its FightEntity.
		/// </summary>
		private JToken GetFightData(Account caller, JToken param)
		{
			long fightId = Json.Number(param);
			FightRecord fight = _store.Fights.Fights.Find(f => f.Id == fightId);
			if (fight == null)
			{
				throw CommandError.NotFound("No fight " + fightId);
			}
			return FightEntity(fight);
		}

		/// <summary>
		/// The players who synced PvP, best score first (then the oldest account first).
		/// </summary>
		private List<long> Ranking()
		{
			return _store.Pvp.OrderByDescending(p => p.Value.Score).ThenBy(p => p.Key).Select(p => p.Key).ToList();
		}

		private static bool HasTeam(PvpProfile profile)
		{
			JArray team = profile.Team as JArray;
			return team != null && team.Count >= TeamSize;
		}

		/// <summary>
		/// RankedPlayer {playerId, nickname, score, leagueLevel, rank, level}.
		/// </summary>
		private JObject Ranked(long playerId, int rank)
		{
			PvpProfile profile;
			_store.Pvp.TryGetValue(playerId, out profile);
			return new JObject
			{
				["playerId"] = playerId,
				["nickname"] = profile != null ? profile.Nickname : null,
				["score"] = profile != null ? profile.Score : 0,
				["leagueLevel"] = 0,
				["rank"] = rank,
				["level"] = profile != null ? profile.Level : 1,
			};
		}

		/// <summary>
		/// PvpFighter: the RankedPlayer with the points of a win against it and a team.
		/// </summary>
		private JObject Fighter(long playerId, int rank, JToken team)
		{
			JObject fighter = Ranked(playerId, rank);
			fighter["points"] = PointsPerWin;
			fighter["team"] = team == null ? null : team.DeepClone();
			return fighter;
		}

		private void AddScore(long playerId, int points)
		{
			PvpProfile profile;
			if (_store.Pvp.TryGetValue(playerId, out profile))
			{
				profile.Score += points;
			}
		}

		private static int Seed()
		{
			return RandomNumberGenerator.GetInt32(1, int.MaxValue);
		}

		private static JToken FightEntity(FightRecord fight)
		{
			return new JObject
			{
				["objectId"] = fight.Id,
				["attackerId"] = fight.AttackerId,
				["defenderId"] = fight.DefenderId,
				["fightData"] = fight.FightData.DeepClone(),
				["status"] = fight.Status,
				["winValidationCount"] = fight.WinValidationCount,
				["loseValidationCount"] = fight.LoseValidationCount,
				["rankDistance"] = 0,
				["deltaAttackerPoints"] = fight.DeltaAttackerPoints,
				["deltaDefenderPoints"] = fight.DeltaDefenderPoints,
			};
		}
	}
}
