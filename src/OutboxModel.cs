using System;
using System.Collections.Generic;

/// <summary>
/// The messages waiting to be sent, saved with the progression and sent with each inbox sync.
/// </summary>
[Serializable]
public class OutboxModel
{
	public List<MessageToSend> Messages = new List<MessageToSend>();

	/// <summary>
	/// The number the next message gets.
	/// </summary>
	public int lastGID = 1;

	public void AddMessage(MessageToSend message)
	{
		message.GID = lastGID++;
		Messages.Add(message);
	}

	/// <summary>
	/// Drops the messages the server has delivered: those numbered up to lastMsgSentGID.
	/// </summary>
	public void Cleanup(int lastMsgSentGID)
	{
		Messages.RemoveAll(message => message.GID <= lastMsgSentGID);
	}
}
