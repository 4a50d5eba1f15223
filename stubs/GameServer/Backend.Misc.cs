// The game server stand-in: promotional codes, purchases and device transfers.
// RedeemPromotionalCode looks the code up in codes.json of the data folder, a list written by hand:
//   [{"code": "WELCOME", "gift": {"items": [{"itemType": 1, "amount": 50}]}, "endAt": "2030-01-01T00:00:00Z"}]
// Each entry is handed back as the PromotionalGiftModel the game reads (objectId, when absent, is the
// code; giftedAt is now), once per player, until its endAt. Purchases are refused (no store behind the stand-in) and
// so are device transfers (no Facebook account).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Backend
	{
		/// <summary>
		/// Param {clientTime, promotionalCode}; answer PromotionalGiftModel, or null (the game's
		/// "not a valid code") for a code not listed, past its endAt or already redeemed by the player.
		/// </summary>
		private JToken RedeemPromotionalCode(Account caller, JToken param)
		{
			string code = (Json.Str(param, "promotionalCode") ?? string.Empty).Trim().ToUpperInvariant();
			JObject entry = null;
			foreach (JObject listed in (_store.ReadHandWritten("codes.json") as JArray ?? new JArray()).Children<JObject>())
			{
				DateTime endAt = Json.ReadTime(listed["endAt"]);
				if (string.Equals(CodeOf(listed), code, StringComparison.OrdinalIgnoreCase) && (endAt == DateTime.MinValue || endAt > DateTime.UtcNow))
				{
					entry = listed;
					break;
				}
			}

			List<string> redeemed;
			if (!_store.RedeemedCodes.TryGetValue(caller.Id, out redeemed))
			{
				redeemed = new List<string>();
			}
			if (entry == null || code.Length == 0 || redeemed.Contains(code))
			{
				Note(entry == null ? "unknown code " + code : "code " + code + " already redeemed");
				return null;
			}

			redeemed.Add(code);
			_store.RedeemedCodes[caller.Id] = redeemed;
			_store.SaveRedeemedCodes();
			Note("code " + code + " redeemed");

			JObject gift = (JObject)entry.DeepClone();
			gift["code"] = code;
			if (gift["objectId"] == null)
			{
				gift["objectId"] = code;
			}
			gift["giftedAt"] = Json.Time(DateTime.UtcNow);
			return gift;
		}

		/// <summary>
		/// The code of a codes.json entry: a string, or wrapped as the game's SecureValue writes it.
		/// </summary>
		private static string CodeOf(JObject entry)
		{
			JToken code = entry["code"];
			if (code is JObject wrapped)
			{
				code = wrapped["Value"];
			}
			return code == null || code.Type == JTokenType.Null ? null : code.ToString().Trim();
		}

		/// <summary>
		/// Param {iAPData: PurchaseModel, platform}; answer PurchaseValidationResult: not valid.
		/// </summary>
		private JToken InAppValidation(Account caller, JToken param)
		{
			Note("purchase refused");
			return new JObject
			{
				["authFlag"] = true,
				["purchaseIsValid"] = false,
				["purchaseID"] = Json.Str(param is JObject ? param["iAPData"] : null, "purchaseID"),
				["receipt"] = null,
				["signature"] = null,
			};
		}

		private JToken InAppReport(Account caller, JToken param)
		{
			throw CommandError.Refused("No store behind the game server stand-in: purchases are not taken");
		}

		/// <summary>
		/// StartDeviceTransfer, ExecuteDeviceTransfer and ValidateFBID.
		/// </summary>
		private JToken NoFacebookAccount(Account caller, JToken param)
		{
			throw CommandError.Refused("No Facebook account: device transfers are not available");
		}
	}
}
