/// <summary>
/// The kind of a received message. Message covers gameplay messages, gifts and greetings; the
/// others carry a sender and drive the friend lists (InboxManager.ManageIncomingMessage).
/// </summary>
public enum InboxMessageType
{
    Message,
    /// <summary>
    /// Another player asks to become an ally; the inbox offers accept and decline.
    /// </summary>
    InviteRequest,
    InviteAccept,
    InviteDecline
}
