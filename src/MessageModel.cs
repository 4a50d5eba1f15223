using System;
using Newtonsoft.Json;

/// <summary>
/// A received message, from the server (personal or global inbox) or made by the game itself.
/// Title, Body and Summary are localisation keys, filled with Params. Sent dates are UTC.
/// </summary>
[Serializable]
public class MessageModel
{
	/// <summary>
	/// The sender's message number (global messages: the server's), used to drop duplicates.
	/// </summary>
	public int GID;

	public InboxMessageType MsgType = InboxMessageType.Message;

	public string Title;

	public string Body;

	public string Summary;

	/// <summary>
	/// Values for the {0}, {1}... of the texts (a nickname, a caption key...).
	/// </summary>
	public string[] Params;

	/// <summary>
	/// Null when the message carries no gift.
	/// </summary>
	public Gift Gift;

	/// <summary>
	/// Null for messages from the game.
	/// </summary>
	public Ally Sender;

	public DateTime sentDate;

	/// <summary>
	/// A content image shown in place of the gift icon, or null.
	/// </summary>
	public string Image;

	[JsonIgnore]
	public string FormattedTitle
	{
		get { return FormatText(Title); }
	}

	[JsonIgnore]
	public string FormattedBody
	{
		get { return FormatText(Body); }
	}

	[JsonIgnore]
	public string FormattedSummary
	{
		get { return FormatText(Summary); }
	}

	/// <summary>
	/// Localises the key and fills it with the Params, each localised too (plain values such as
	/// nicknames come back unchanged).
	/// </summary>
	private string FormatText(string key)
	{
		if (Params == null || Params.Length == 0)
		{
			return LocalizationManager.Instance.Localize(key);
		}

		string[] values = new string[Params.Length];
		for (int i = 0; i < Params.Length; i++)
		{
			values[i] = Params[i] == null ? string.Empty : LocalizationManager.Instance.Localize(Params[i]);
		}
		return LocalizationManager.Instance.Format(key, values);
	}
}
