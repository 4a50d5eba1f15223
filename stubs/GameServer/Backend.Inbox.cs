// The game server stand-in: the inboxes (SyncInbox, and the syncInbox part of Sync). Each message of
// the outbox it is sent goes to the inbox that the message names (its playerInbox: a player id) as
// the message the game reads (MessageModel), with the sender's ally card; the answer holds the
// caller's personal messages newer than lastPersonalMsg and all the global messages
// (global_inbox.json in the data folder, as written there).
//
// A message's texts are localisation keys made from its key: Title "{key}_title", Body "{key}_body",
// Summary "{key}_summary". The key is the message's own text (greetings: "greetinghello", ...;
// the enlist message: "msg_enlist_player"), else by type: FriendUsedGift "afriendusedyou", Invite
// "invitemsg", InviteAccept "acceptinvitemsg", InviteDecline "declineinvitemsg". Messages carry no
// gift: the stand-in gives nothing of its own.
using System;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Backend
	{
		/// <summary>
		/// MessageToSendType by number: the key of a message without text, and the
		/// InboxMessageType it arrives as (Message 0, InviteRequest 1, InviteAccept 2, InviteDecline 3).
		/// </summary>
		private static readonly string[] SentTypeNames = { "Greeting", "FriendUsedGift", "Invite", "InviteAccept", "InviteDecline" };
		private static readonly string[] SentTypeKeys = { "greeting", "afriendusedyou", "invitemsg", "acceptinvitemsg", "declineinvitemsg" };
		private static readonly int[] ReceivedTypes = { 0, 0, 1, 2, 3 };

		private DateTime _lastSentDate = DateTime.MinValue;

		/// <summary>
		/// Param InboxSyncParam; answer InboxSyncResult.
		/// </summary>
		private JToken SyncInbox(Account caller, JToken param)
		{
			return InboxSync(caller, param as JObject ?? new JObject());
		}

		/// <summary>
		/// Param InboxSyncParam {platform, lastPersonalMsg, msgsToSend: {Messages, lastGID}}; answer
		/// InboxSyncResult {lastMsgSentGID, personalMsgs, globalMsgs}.
		/// </summary>
		private JObject InboxSync(Account caller, JToken param)
		{
			int lastSent = 0;
			int delivered = 0;
			JObject outbox = param["msgsToSend"] as JObject;
			JArray toSend = outbox != null ? outbox["Messages"] as JArray : null;
			if (toSend != null)
			{
				JToken sender = null;
				foreach (JObject message in toSend.Children<JObject>())
				{
					int gid = (int)Json.Number(message["GID"]);
					lastSent = Math.Max(lastSent, gid);

					Account recipient = _store.AccountById(Json.Number(message["playerInbox"]));
					if (recipient == null)
					{
						Note("message " + gid + " to unknown inbox " + Json.Str(message, "playerInbox") + " dropped");
						continue;
					}

					sender = sender ?? SenderOf(caller);
					JArray inbox = _store.ReadInbox(recipient.Id);
					inbox.Add(Received(message, gid, sender));
					_store.WriteInbox(recipient.Id, inbox);
					delivered++;
				}
			}

			DateTime since = Json.ReadTime(param["lastPersonalMsg"]);
			JArray personal = new JArray();
			DateTime lastReceived = since;
			foreach (JObject message in _store.ReadInbox(caller.Id).Children<JObject>())
			{
				DateTime sent = Json.ReadTime(message["sentDate"]);
				if (sent > since)
				{
					personal.Add(message);
					if (sent > lastReceived)
					{
						lastReceived = sent;
					}
				}
			}

			JArray global = _store.ReadHandWritten("global_inbox.json") as JArray ?? new JArray();
			DateTime lastGlobal = DateTime.MinValue;
			foreach (JObject message in global.Children<JObject>())
			{
				DateTime sent = Json.ReadTime(message["sentDate"]);
				if (sent > lastGlobal)
				{
					lastGlobal = sent;
				}
			}

			Note(delivered + " sent, " + personal.Count + " personal, " + global.Count + " global");
			return new JObject
			{
				["lastMsgSentGID"] = lastSent,
				["personalMsgs"] = new JObject { ["Messages"] = personal, ["LastReceived"] = Json.Time(lastReceived) },
				["globalMsgs"] = new JObject { ["Messages"] = global, ["LastReceived"] = Json.Time(lastGlobal) },
			};
		}

		/// <summary>
		/// The sent message as the recipient reads it (MessageModel).
		/// </summary>
		private JObject Received(JObject message, int gid, JToken sender)
		{
			int type = SentType(message["type"]);
			string key = Json.Str(message, "message");
			if (string.IsNullOrEmpty(key))
			{
				key = SentTypeKeys[type];
			}

			return new JObject
			{
				["GID"] = gid,
				["MsgType"] = ReceivedTypes[type],
				["Title"] = key + "_title",
				["Body"] = key + "_body",
				["Summary"] = key + "_summary",
				["Params"] = message["Params"] != null ? message["Params"].DeepClone() : null,
				["Gift"] = null,
				["Sender"] = sender.DeepClone(),
				["sentDate"] = Json.Time(NextSentDate()),
				["Image"] = message["image"] != null ? message["image"].DeepClone() : null,
			};
		}

		/// <summary>
		/// MessageToSendType, as a number or a name; 0 (Greeting) when unknown.
		/// </summary>
		private static int SentType(JToken token)
		{
			if (token != null && token.Type == JTokenType.String)
			{
				int index = Array.FindIndex(SentTypeNames, n => string.Equals(n, (string)token, StringComparison.OrdinalIgnoreCase));
				return Math.Max(0, index);
			}
			long number = Json.Number(token);
			return number >= 0 && number < SentTypeNames.Length ? (int)number : 0;
		}

		/// <summary>
		/// Now, but always later than the last message's date, so that "newer than lastPersonalMsg"
		/// never misses one.
		/// </summary>
		private DateTime NextSentDate()
		{
			DateTime now = DateTime.UtcNow;
			_lastSentDate = now > _lastSentDate ? now : _lastSentDate.AddTicks(1);
			return _lastSentDate;
		}
	}
}
