using System;

/// <summary>
/// A message waiting in the outbox for the next inbox sync. message is the localisation key of the
/// text (greetings), filled with Params on the recipient's side.
/// </summary>
[Serializable]
public class MessageToSend
{
	/// <summary>
	/// Numbered by OutboxModel.AddMessage; the server acknowledges up to a number.
	/// </summary>
	public int GID;

	public MessageToSendType type;

	/// <summary>
	/// The recipient's inbox id (Ally.playerInbox).
	/// </summary>
	public string playerInbox;

	public string message;

	public string[] Params;

	/// <summary>
	/// A content image for the message, or null.
	/// </summary>
	public string image;

	/// <summary>
	/// Asks the recipient to drop the player from their friend lists: an InviteDecline, which the
	/// recipient's inbox applies to both lists.
	/// </summary>
	public static MessageToSend CreateUninvite(Ally recipient)
	{
		MessageToSend msg = new MessageToSend();
		msg.type = MessageToSendType.InviteDecline;
		msg.playerInbox = recipient.playerInbox;
		return msg;
	}
}
