// The game server stand-in: JSON helpers. What clients send is kept as they wrote it: dates stay the
// strings they came as (no date parsing), and stored objects go back unchanged.
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public static class Json
	{
		public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			DateParseHandling = DateParseHandling.None,
			DateTimeZoneHandling = DateTimeZoneHandling.Utc,
			Formatting = Formatting.Indented,
		};

		/// <summary>
		/// The JSON text read as a token; null for an empty text or a JSON null.
		/// </summary>
		public static JToken Parse(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
			{
				JToken token = JToken.ReadFrom(reader);
				return token.Type == JTokenType.Null ? null : token;
			}
		}

		public static T Read<T>(string text)
		{
			return JsonConvert.DeserializeObject<T>(text, Settings);
		}

		public static string Write(object value)
		{
			return JsonConvert.SerializeObject(value, Settings);
		}

		public static JToken From(object value)
		{
			return value == null ? null : Parse(JsonConvert.SerializeObject(value, Settings));
		}

		/// <summary>
		/// A time as the game writes it: ISO 8601, UTC.
		/// </summary>
		public static string Time(DateTime time)
		{
			return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A time the client sent (a time without a zone is taken as UTC); MinValue when absent or
		/// unreadable.
		/// </summary>
		public static DateTime ReadTime(JToken token)
		{
			if (token == null || token.Type == JTokenType.Null)
			{
				return DateTime.MinValue;
			}
			if (token.Type == JTokenType.Date)
			{
				return ((DateTime)token).ToUniversalTime();
			}
			DateTime time;
			if (DateTime.TryParse((string)token, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time))
			{
				return time;
			}
			return DateTime.MinValue;
		}

		public static string Str(JToken parent, string key)
		{
			JToken token = parent is JObject ? parent[key] : null;
			return token == null || token.Type == JTokenType.Null ? null : token.ToString();
		}

		public static long Long(JToken parent, string key)
		{
			return Number(parent is JObject ? parent[key] : null);
		}

		public static double Double(JToken parent, string key)
		{
			JToken token = parent is JObject ? parent[key] : null;
			return token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) ? (double)token : 0;
		}

		public static bool Bool(JToken parent, string key)
		{
			JToken token = parent is JObject ? parent[key] : null;
			return token != null && token.Type == JTokenType.Boolean && (bool)token;
		}

		/// <summary>
		/// A number the client sent, plain or wrapped as the game's SecureValue writes it
		/// ({"Value": n}); 0 when absent.
		/// </summary>
		public static long Number(JToken token)
		{
			if (token is JObject wrapped)
			{
				token = wrapped["Value"];
			}
			if (token == null)
			{
				return 0;
			}
			switch (token.Type)
			{
				case JTokenType.Integer:
					return (long)token;
				case JTokenType.Float:
					return (long)Math.Floor((double)token);
				case JTokenType.String:
					long value;
					return long.TryParse((string)token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
				default:
					return 0;
			}
		}
	}
}
