using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The game's texts, one string table per language: a JSON object of key to text. The boot texts
/// (what the update screen shows before content is installed) come from Resources
/// "BootLoaderLoc/&lt;language&gt;"; the content's table is "Loc/&lt;language&gt;.json" in Content.
/// A key missing in the player's language falls back to English. The language is the one chosen
/// in the settings, else the device's.
/// Plurals: a text for more than one is kept under the key + "_plural". A "$key" inside a text is
/// replaced with that key's text. A text that is no key comes back as it is.
/// </summary>
public class LocalizationManager : InitialLoadable
{
	private const string DefaultLocale = "en";
	private const string BootTablePath = "BootLoaderLoc/";
	private const string ContentTablePath = "Loc/";

	private static LocalizationManager _instance = new LocalizationManager();

	private static readonly Regex _tokens = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");

	private Dictionary<string, string> _texts = new Dictionary<string, string>();

	private LocalizationManager()
	{
	}

	public static LocalizationManager Instance
	{
		get { return _instance; }
	}

	/// <summary>
	/// Raised when the boot texts are loaded.
	/// </summary>
	public event EventHandler BootLoaderLocLoadedCallback;

	/// <summary>
	/// The languages the installed content has a table for, English first.
	/// </summary>
	public static List<string> SupportedLocales
	{
		get
		{
			List<string> locales = new List<string>();
			string folder = FileManager.ContentPath + "/" + ContentTablePath;
			if (Directory.Exists(folder))
			{
				foreach (string file in Directory.GetFiles(folder, "*.wtf"))
				{
					string locale = Path.GetFileNameWithoutExtension(file);
					if (locale != DefaultLocale)
					{
						locales.Add(locale);
					}
				}
			}
			locales.Sort(StringComparer.Ordinal);
			locales.Insert(0, DefaultLocale);
			return locales;
		}
	}

	/// <summary>
	/// The player's language code ("en", "fr"...): the settings' choice, else the device's.
	/// </summary>
	public string LanguageCodeSuffix
	{
		get
		{
			string locale = UserSettings.Instance.CurrentSettings.Locale;
			if (!string.IsNullOrEmpty(locale))
			{
				return locale;
			}
			string device = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			return string.IsNullOrEmpty(device) || device == "iv" ? DefaultLocale : device;
		}
	}

	#region Loading
	/// <summary>
	/// Loads the boot texts of the player's language, then raises BootLoaderLocLoadedCallback.
	/// </summary>
	public void LoadBootLoaderLoc()
	{
		string locale = LanguageCodeSuffix;
		Dictionary<string, string> texts = new Dictionary<string, string>();
		AddTable(texts, ReadBootTable(DefaultLocale));
		if (locale != DefaultLocale)
		{
			AddTable(texts, ReadBootTable(locale));
		}
		_texts = texts;

		// Raised on the player loop, after the caller's Start has finished (UpdateScript sets up its bar after the call).
		CallbackInvoker.Instance.InvokeCallback(p =>
		{
			if (BootLoaderLocLoadedCallback != null)
			{
				BootLoaderLocLoadedCallback(this, EventArgs.Empty);
			}
		}, null);
	}

	/// <summary>
	/// Loads the content's tables with the boot texts: English first, then the player's language
	/// over it.
	/// </summary>
	public override void LoadContent()
	{
		base.LoadContent();
		string locale = LanguageCodeSuffix;
		Dictionary<string, string> texts = new Dictionary<string, string>();
		AddTable(texts, ReadBootTable(DefaultLocale));
		AddTable(texts, FileManager.Instance.GetJSONObject<Dictionary<string, string>>(ContentTablePath + DefaultLocale + ".json", true, false));
		if (locale != DefaultLocale)
		{
			AddTable(texts, ReadBootTable(locale));
			if (FileManager.ContentFileExist(ContentTablePath + locale + ".json"))
			{
				AddTable(texts, FileManager.Instance.GetJSONObject<Dictionary<string, string>>(ContentTablePath + locale + ".json", true, false));
			}
		}
		_texts = texts;
		_isLoaded = true;
		OnLoadingComplete();
	}

	private static Dictionary<string, string> ReadBootTable(string locale)
	{
		TextAsset asset = Resources.Load<TextAsset>(BootTablePath + locale);
		if (asset == null)
		{
			if (locale == DefaultLocale)
			{
				Debug.LogWarning("Boot texts not found : " + BootTablePath + locale);
			}
			return null;
		}
		try
		{
			return JsonConvert.DeserializeObject<Dictionary<string, string>>(asset.text);
		}
		catch (Exception e)
		{
			Debug.LogWarning("Unreadable boot texts " + BootTablePath + locale + " : " + e.Message);
			return null;
		}
	}

	private static void AddTable(Dictionary<string, string> into, Dictionary<string, string> table)
	{
		if (table == null)
		{
			return;
		}
		foreach (KeyValuePair<string, string> pair in table)
		{
			into[pair.Key] = pair.Value;
		}
	}
	#endregion

	#region Texts
	/// <summary>
	/// The text of key, its "$key" tokens replaced; a text that is no key comes back as it is,
	/// with its tokens replaced.
	/// </summary>
	public string Localize(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			return key;
		}
		string text;
		if (!_texts.TryGetValue(key, out text))
		{
			text = key;
		}
		return ReplaceTokens(text);
	}

	/// <summary>
	/// The text of key for count things: the plural text (key + "_plural") above one, and for zero
	/// too when zeroIsPlural; the singular otherwise, or when there is no plural text.
	/// </summary>
	public string Localize(string key, long count, bool zeroIsPlural = false)
	{
		if (!string.IsNullOrEmpty(key) && (count > 1 || (zeroIsPlural && count == 0)) && _texts.ContainsKey(key + "_plural"))
		{
			return Localize(key + "_plural");
		}
		return Localize(key);
	}

	private string ReplaceTokens(string text)
	{
		if (text.IndexOf('$') < 0)
		{
			return text;
		}
		return _tokens.Replace(text, m =>
		{
			string value;
			return _texts.TryGetValue(m.Groups[1].Value, out value) ? value : m.Value;
		});
	}

	/// <summary>
	/// The text of key with {0}, {1}... filled with args, each localized too (plain values such
	/// as names come back as they are).
	/// </summary>
	public string Format(string key, params string[] args)
	{
		string format = Localize(key);
		if (args == null || args.Length == 0)
		{
			return format;
		}
		object[] values = new object[args.Length];
		for (int i = 0; i < args.Length; i++)
		{
			values[i] = Localize(args[i]);
		}
		try
		{
			return string.Format(format, values);
		}
		catch (FormatException)
		{
			Debug.LogWarning("Bad format text for " + key + " : " + format);
			return format;
		}
	}

	/// <summary>
	/// A duration in words: its largest unit ("3 days"), and with precise the next one too
	/// ("3 days 4 hours"); abbreviated uses the short units ("3d 4h"). Under a second reads as 0
	/// seconds; a negative duration as none.
	/// </summary>
	public string LocalizeTime(TimeSpan span, bool abbreviated = false, bool precise = false)
	{
		if (span < TimeSpan.Zero)
		{
			span = TimeSpan.Zero;
		}
		long[] amounts = { (long)span.TotalDays, span.Hours, span.Minutes, span.Seconds };
		string[] units = { "time_day", "time_hour", "time_minute", "time_second" };

		int first = 0;
		while (first < amounts.Length - 1 && amounts[first] == 0)
		{
			first++;
		}
		string text = TimeUnit(amounts[first], units[first], abbreviated);
		if (precise && first < amounts.Length - 1 && amounts[first + 1] > 0)
		{
			text += " " + TimeUnit(amounts[first + 1], units[first + 1], abbreviated);
		}
		return text;
	}

	private string TimeUnit(long amount, string unitKey, bool abbreviated)
	{
		string format = abbreviated ? Localize(unitKey + "_short") : Localize(unitKey, amount, true);
		try
		{
			return string.Format(format, amount);
		}
		catch (FormatException)
		{
			return amount + " " + format;
		}
	}

	/// <summary>
	/// Turns the highlight marks of a text into colours: "[[...]]" shows in the highlight colour.
	/// Each colour component c becomes c * brightness + offset (a light background takes darker
	/// colours).
	/// </summary>
	public string PrettyPrint(string text, float brightness = 1f, float offset = 0f)
	{
		if (string.IsNullOrEmpty(text) || text.IndexOf("[[", StringComparison.Ordinal) < 0)
		{
			return text;
		}
		Color highlight = new Color(1f, 1f, 0.733f);
		string tag = "<color=#" + ColorComponent(highlight.r, brightness, offset) + ColorComponent(highlight.g, brightness, offset) + ColorComponent(highlight.b, brightness, offset) + ">";
		return text.Replace("[[", tag).Replace("]]", "</color>");
	}

	private static string ColorComponent(float c, float brightness, float offset)
	{
		return ((int)Math.Round(Mathf.Clamp01(c * brightness + offset) * 255f)).ToString("X2");
	}

	/// <summary>
	/// The name with each word's first letter in capitals ("john doe" gives "John Doe").
	/// </summary>
	public static string AutoCaps(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		StringBuilder sb = new StringBuilder(text);
		bool wordStart = true;
		for (int i = 0; i < sb.Length; i++)
		{
			if (char.IsWhiteSpace(sb[i]))
			{
				wordStart = true;
			}
			else if (wordStart)
			{
				sb[i] = char.ToUpper(sb[i]);
				wordStart = false;
			}
		}
		return sb.ToString();
	}
	#endregion
}
