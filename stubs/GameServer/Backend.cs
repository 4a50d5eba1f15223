// The game server stand-in: the game's backend, as the game's ServerCommandManager calls it.
//   POST /login           body {login, password, deviceId, platform, clientVersion}; answer a UserSession
//                         {sessionToken, isNewUser, playerId}. An unknown login makes a new account.
//   POST /updateLogin     body {login, password, newLogin, newPassword}, with the session; moves the
//                         account to the new login; answer a UserSession (the same session).
//   POST /command/{name}  body the command's parameter, with the session ("Authorization: Bearer {token}");
//                         answer a GameCommandResult {response, validTime, serverTime, channel}.
// Refusals are a non-2xx status with {"error":{"code":N,"message":"..."}}; 401 = no valid session.
// It keeps what clients send and hands it back, with no game rules of its own.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Backend
	{
		private delegate JToken Command(Account caller, JToken param);

		private const string AllyCodeLetters = "ABCDEFGHIJKLMNPQRSTUVWXYZ0123456789";

		private readonly DataStore _store;
		private readonly ContentPacks _packs;
		private readonly string _url;
		private readonly Dictionary<string, Command> _commands;
		private string _note;

		public Backend(DataStore store, ContentPacks packs, string url)
		{
			_store = store;
			_packs = packs;
			_url = url;
			_commands = new Dictionary<string, Command>
			{
				{ "Sync", Sync },
				{ "SyncInbox", SyncInbox },
				{ "AskAllyByCode", AskAllyByCode },
				{ "SyncFriendsAndAllies", SyncFriendsAndAllies },
				{ "ConvertIds", ConvertIds },
				{ "SyncPvp", SyncPvp },
				{ "Matchmake", Matchmake },
				{ "RegisterAttack", RegisterAttack },
				{ "ResolveFight", ResolveFight },
				{ "PvpHistoric", PvpHistoric },
				{ "GetFightData", GetFightData },
				{ "RedeemPromotionalCode", RedeemPromotionalCode },
				{ "InAppValidation", InAppValidation },
				{ "InAppReport", InAppReport },
				{ "StartDeviceTransfer", NoFacebookAccount },
				{ "ExecuteDeviceTransfer", NoFacebookAccount },
				{ "ValidateFBID", NoFacebookAccount },
			};
		}

		/// <summary>
		/// Answers one POST; note gets what the log line should tell. One request at a time.
		/// </summary>
		public JToken Handle(string path, string token, JToken body, out string note)
		{
			lock (_store)
			{
				_note = string.Empty;
				try
				{
					if (path == "/login")
					{
						return Login(body);
					}
					if (path == "/updateLogin")
					{
						return UpdateLogin(SessionAccount(token), body);
					}
					if (path.StartsWith("/command/"))
					{
						string name = path.Substring("/command/".Length);
						Account caller = SessionAccount(token);
						Note("player " + caller.Id);
						Command command;
						if (!_commands.TryGetValue(name, out command))
						{
							throw CommandError.NotFound("Unknown command " + name);
						}
						return new JObject
						{
							["response"] = command(caller, body),
							["validTime"] = true,
							["serverTime"] = Json.Time(DateTime.UtcNow),
							["channel"] = 0,
						};
					}
					throw CommandError.NotFound("Nothing at POST " + path);
				}
				finally
				{
					note = _note;
				}
			}
		}

		private void Note(string text)
		{
			_note = string.IsNullOrEmpty(_note) ? text : _note + ", " + text;
		}

		private Account SessionAccount(string token)
		{
			Account account = string.IsNullOrEmpty(token) ? null : _store.Accounts.Accounts.Find(a => a.SessionToken == token);
			if (account == null)
			{
				throw CommandError.InvalidSession();
			}
			return account;
		}

		#region Log-in
		private JToken Login(JToken param)
		{
			string login = Json.Str(param, "login");
			string password = Json.Str(param, "password") ?? string.Empty;
			if (string.IsNullOrEmpty(login))
			{
				throw CommandError.BadRequest("No login");
			}

			Account account = _store.Accounts.Accounts.Find(a => a.Login == login);
			bool isNew = account == null;
			if (isNew)
			{
				account = new Account
				{
					Id = _store.Accounts.NextId++,
					Login = login,
					Password = password,
					AllyCode = NewAllyCode(),
					CreatedAt = DateTime.UtcNow,
				};
				_store.Accounts.Accounts.Add(account);
			}
			else if (account.Password != password)
			{
				throw CommandError.Refused("Wrong password for " + login);
			}

			account.DeviceId = Json.Str(param, "deviceId");
			account.Platform = Json.Str(param, "platform");
			account.ClientVersion = Json.Str(param, "clientVersion");
			account.SessionToken = NewToken();
			account.LastLogin = DateTime.UtcNow;
			_store.SaveAccounts();

			Note("player " + account.Id + (isNew ? " (new account)" : string.Empty));
			return Session(account, isNew);
		}

		private JToken UpdateLogin(Account caller, JToken param)
		{
			string newLogin = Json.Str(param, "newLogin");
			Note("player " + caller.Id);
			if (Json.Str(param, "login") != caller.Login || (Json.Str(param, "password") ?? string.Empty) != caller.Password)
			{
				throw CommandError.Refused("The login does not match the session");
			}
			if (string.IsNullOrEmpty(newLogin))
			{
				throw CommandError.BadRequest("No new login");
			}
			if (_store.Accounts.Accounts.Exists(a => a.Login == newLogin && a.Id != caller.Id))
			{
				throw new CommandError(409, 409, "The login " + newLogin + " is taken");
			}

			caller.Login = newLogin;
			caller.Password = Json.Str(param, "newPassword") ?? string.Empty;
			_store.SaveAccounts();
			return Session(caller, false);
		}

		private static JToken Session(Account account, bool isNew)
		{
			return new JObject
			{
				["sessionToken"] = account.SessionToken,
				["isNewUser"] = isNew,
				["playerId"] = account.Id,
			};
		}

		private static string NewToken()
		{
			return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
		}

		private string NewAllyCode()
		{
			while (true)
			{
				StringBuilder code = new StringBuilder();
				for (int i = 0; i < 15; i++)
				{
					code.Append(AllyCodeLetters[RandomNumberGenerator.GetInt32(AllyCodeLetters.Length)]);
				}
				string text = code.ToString();
				if (!_store.Accounts.Accounts.Exists(a => a.AllyCode == text))
				{
					return text;
				}
			}
		}
		#endregion
	}
}
