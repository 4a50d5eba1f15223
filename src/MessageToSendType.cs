/// <summary>
/// The kind of an outgoing message (OutboxModel). Invite, InviteAccept and InviteDecline reach the
/// recipient as InboxMessageType.InviteRequest, InviteAccept and InviteDecline; Greeting and
/// FriendUsedGift as a plain message.
/// </summary>
public enum MessageToSendType
{
    Greeting,
    FriendUsedGift,
    Invite,
    InviteAccept,
    InviteDecline
}
