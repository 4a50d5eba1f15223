using UnityEngine;
using System;
using System.Collections;

using System.Collections.Generic;
using Random = UnityEngine.Random;

/// <summary>
/// Singleton that keeps the player's inbox and outbox inside ProgressionManager's PlayerData, so
/// they are saved with the progression, and keeps the global inbox in a separate JSON cache file.
/// </summary>
public class InboxManager : InitialLoadable
{
	// ========================================================================================
	// INBOX MANAGER ==========================================================================
    public enum GreetingType { GreetingThankYou, GreetingGoodMorning, GreetingHello, GreetingGoodNight,
        GreetingCanYouWaterLeader, GreetingCanYouLightLeader, GreetingCanYouShadowLeader, GreetingCanYouWoodLeader,GreetingCanYouFireLeader,
        GreetingCheckOutGatcha,GreetingDoneWhatYouAsked };

    /// <summary>
    /// Created by the static initializer, but it stays unusable until LoadContent succeeds.
    /// </summary>
    private static InboxManager _instance = new InboxManager();
    
    /// <summary>
    /// Overwritten by each SyncInboxes call and read only when a sync fails, so overlapping syncs
    /// share the last caller's choice.
    /// </summary>
    private bool _failSynchroSilently = false;
    
    private InboxModel _globalInbox;


    #region POPUP_CLOSED_EVENT
    /// <summary>
    /// Holds at most the callback of the latest sync. SyncInboxes assigns it directly, and every
    /// completion path invokes it once and then clears it.
    /// </summary>
    private EventHandler _syncCompletedHandler;
    private event EventHandler _syncCompletedCallback
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        add
        {
            _syncCompletedHandler += value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        remove
        {
            _syncCompletedHandler -= value;
        }
    }
    #endregion


    #region ON_INBOX_UPDATED_EVENT
    public event Utils.CallbackHandler OnInboxUpdated;
    #endregion

    #region PROPERTY
    public OutboxModel OutBox
    {
        get { return ProgressionManager.Instance.PlayerData.Outbox; }
        set { ProgressionManager.Instance.PlayerData.Outbox = value; }
    }

    public InboxModel PlayerInbox
    {
        get { return ProgressionManager.Instance.PlayerData.ReceivedInbox; }
        set { ProgressionManager.Instance.PlayerData.ReceivedInbox = value; }
    }

    public static InboxManager Instance
    {
        get { return _instance; }
    }
    #endregion

    // =================================================================================
    // INBOX METHOD SPECIFIC ===========================================================
    #region INBOX_METHOD_SPECIFIC
    public override void LoadContent()
    {
        base.LoadContent();
        // Returning here leaves IsLoaded false, so sends and GetInbox stay no-ops until
        // LoadContent runs again after ProgressionManager has loaded.
        if (!ProgressionManager.Instance.IsLoaded)
        {
            Debug.LogWarning("The InboxManager has to be loaded after the ProgressionManager");
            return;
        }
        
        _globalInbox = null;
        UpdateReferencesToBox();
        IsLoaded = true;
        OnLoadingComplete();
    }

    /// <summary>
    /// Guarantees non-null models and lists so callers can use Messages without checks. The global
    /// inbox is read from the cache file once per load, so a sync keeps the messages deleted since.
    /// </summary>
    private void UpdateReferencesToBox()
    {
        if (ProgressionManager.Instance.PlayerData.ReceivedInbox == null)
        {
            PlayerInbox = new InboxModel();
        }

        if (PlayerInbox.Messages == null)
        {
            PlayerInbox.Messages = new List<MessageModel>();
        }

        if (OutBox == null)
        {
            OutBox = new OutboxModel();
        }

        if (OutBox.Messages == null)
        {
            OutBox.Messages = new List<MessageToSend>();
        }

        if (_globalInbox == null)
        {
            _globalInbox = FileManager.Instance.GetJSONObject<InboxModel>("GlobalInboxCache.json", false);
        }
        if (_globalInbox == null)
        {
            _globalInbox = new InboxModel();
        }
    }

    public string GetMessagesNumber()
    {
        List<MessageModel> messages = GetInbox();
        return messages != null ? messages.Count.ToString() : "0";
    }

    /// <summary>
    /// Resetting LastReceived to DateTime.MinValue makes the next sync ask for personal messages
    /// from the beginning. Nothing is saved here.
    /// </summary>
    public void ClearInboxes()
    {
        OutBox.Messages.Clear();
        OutBox.lastGID = 1;

        PlayerInbox.Messages.Clear();
        PlayerInbox.LastReceived = DateTime.MinValue;

        _globalInbox.Messages.Clear();
        _globalInbox.LastReceived = DateTime.MinValue;
    }

    /// <summary>
    /// returns all the inbox messages (player's and global's) sorted by date.
    /// </summary>
    public List<MessageModel> GetInbox()
    {
        if (!IsLoaded)
        {
            Debug.Log("InboxManager is not loaded");
            return new List<MessageModel>();
        }

        // Works on a copy, so sorting (newest first) never reorders the stored lists, and callers
        // cannot change the inboxes through the result.
        List<MessageModel> allModels = new List<MessageModel>(_globalInbox.Messages);
        allModels.AddRange(PlayerInbox.Messages);
        allModels.Sort(new MessageDateComparer());

        return allModels;
    }

    #region SEND GAMEPLAY MESSAGE
    public void SendGameplayMessage(string title, string body, string summary = null, Gift gift = null, params string[] paramsString)
    {
        MessageModel message = new MessageModel();
        message.Title = title;
        message.Body = body;
        message.Gift = gift;
        
        
        // The fallback summary is the first 30 characters plus "...", and the dots are added even
        // to short bodies: a 12-character body gives 15 characters. When no summary is given, body
        // must not be null.
        message.Summary = !string.IsNullOrEmpty(summary)
            ? summary
            : body.Substring(0, Mathf.Min(body.Length, 30)) + "...";

        message.MsgType = InboxMessageType.Message;
        message.Params = paramsString;
        message.sentDate = DateTime.UtcNow;
        SendGameplayMessage(message);
    }

    public void SendGameplayMessage(MessageModel message)
    {
        // Dropped without logging when not loaded. The message is neither saved nor announced
        // through OnInboxUpdated here.
        if (IsLoaded)
        {
            PlayerInbox.AddMessage(message);
        }
    }
    #endregion

    public string GetGreetingString(GreetingType key)
    {
        // The key sent is the lower-cased enum name, e.g. GreetingHello becomes "greetinghello",
        // so renaming a member changes what recipients receive.
        return key.ToString().ToLower();
    }

    public void SendGreeting(string recipientInbox, GreetingType greetingkey)
    {
        if (IsLoaded)
        {
            MessageToSend msg = new MessageToSend();
            msg.message = GetGreetingString(greetingkey);
            msg.type = MessageToSendType.Greeting;
            msg.playerInbox = recipientInbox;

            // Params stays null when progression is not loaded, so the recipient gets no sender
            // nickname.
            if (ProgressionManager.Instance.IsLoaded)
            {
                msg.Params = new string[]{LocalizationManager.AutoCaps(ProgressionManager.Instance.PlayerProgression.nickName)};
            }

            OutBox.AddMessage(msg);
        }
        else
        {
            Debug.Log("The InboxManager is not Loaded");
        }
    }

    public void SendFriendUsedGift(string recipientInbox)
    {
        if (IsLoaded)
        {
            MessageToSend msg = new MessageToSend();
            msg.type = MessageToSendType.FriendUsedGift;
            msg.playerInbox = recipientInbox;
            if (ProgressionManager.Instance.IsLoaded)
            {
                msg.Params = new string[]{LocalizationManager.AutoCaps(ProgressionManager.Instance.PlayerProgression.nickName)};
            }

            OutBox.AddMessage(msg);
        }
        else
        {
            Debug.Log("The InboxManager is not Loaded");
        }
    }

    /// <summary>
    /// Returns true only when the friend entry was added and a sync was started with
    /// finishedCallback. Without a callback the invite is still queued and progression is saved,
    /// but false is returned.
    /// </summary>
    public bool SendInvite(Ally recipient, EventHandler finishedCallback = null)
    {
        if (IsLoaded && recipient != null && !string.IsNullOrEmpty(recipient.playerInbox))
        {
            //Remove the messages to invite him if nescessary
            for (int i = 0; i < OutBox.Messages.Count; i++)
            {
                // Leaves at most one queued invite per recipient. The i-- keeps the index on the
                // element that shifted into place.
                if (OutBox.Messages[i].type == MessageToSendType.Invite && recipient.playerInbox == OutBox.Messages[i].playerInbox)
                {
                    OutBox.Messages.RemoveAt(i--);
                }
            }
            
            MessageToSend msg = new MessageToSend();
            msg.type = MessageToSendType.Invite;
            msg.playerInbox = recipient.playerInbox;
            recipient.lastUse = DateTime.UtcNow; // temporaire, en attendant le retour du serveur

            if (ProgressionManager.Instance.IsLoaded)
            {
                msg.Params = new string[] { LocalizationManager.AutoCaps(ProgressionManager.Instance.PlayerProgression.nickName) };
            }

            // Nothing is queued when AddFriend fails, although earlier queued invites to this
            // recipient are already gone. Bots get the friend entry but no outgoing invite.
            bool addFlag = FriendManager.Instance.AddFriend(recipient,true);
            if (addFlag)
            {
                if(!recipient.bot) //We don't need to spam friend bots with invites to friends 
				    OutBox.AddMessage(msg);
                if (finishedCallback != null)
                {
                    // Pushes the outbox at once, with failure popups suppressed.
                    SyncInboxes(finishedCallback, true);
                }
                else
                {
                    ProgressionManager.Instance.SaveProgressionToDisk();
                    return false;
                }
                return true;
            }     
        }
        else
        {
            // Also reached when recipient is null or has no inbox id.
            Debug.Log("The InboxManager is not Loaded");
        }
       
        return false;
    }

    // return true when accepted
    public bool ReplyToInvite(Ally recipient, bool accept, out bool isAlreadyFriend, bool silent = false)
    {
        // recipient must not be null. A decline, or an accept downgraded below, queues
        // InviteDecline. An accept for someone who is already a friend still queues InviteAccept.
        isAlreadyFriend = false;
        if (IsLoaded)
        {  
            //Remove the messages to invite him if nescessary
            if (!accept)
            {
                // A decline drops every queued outgoing message to that inbox, of any type, not
                // only invites.
                for (int i = 0; i < OutBox.Messages.Count; i++)
                {
                    if (recipient.playerInbox == OutBox.Messages[i].playerInbox)
                    {
                        OutBox.Messages.RemoveAt(i--);
                    }
                }
            }

            if (accept)
            {
                if (!FriendManager.Instance.EnoughFriendRoom())
                {
                    if (!silent)
                    {
                        PopUpManager.Instance.ShowMessage("friendlistfull_title", "friendlistfull_body", "ok_button");
                        
                    }
                     accept = false;   
                }
                else if (FriendManager.Instance.IsFriend(recipient.objectId, false))
                {
                    isAlreadyFriend = true;
                    if (!silent)
                    {
                        PopUpManager.Instance.ShowMessage("addally_alreadyfriend_title",
                        LocalizationManager.Instance.Format("addally_alreadyfriend_body", new[] {LocalizationManager.AutoCaps(recipient.nickname)}) ,
                        "ok_button");
                    }                    
                }
                else if (!(accept = FriendManager.Instance.AddFriend(recipient,false)) )
                {
                    if (!silent)
                    {
                        PopUpManager.Instance.ShowMessage("friendlistfull_title", "friendlistfull_body", "ok_button");
                    }
                }
            }
            // We tell the friend whether we accepted or declined his invitation

            MessageToSend msg = new MessageToSend();
            msg.type = accept ? MessageToSendType.InviteAccept : MessageToSendType.InviteDecline;
            msg.playerInbox = recipient.playerInbox;
            
            if (ProgressionManager.Instance.IsLoaded)
            {
                msg.Params = new string[] { LocalizationManager.AutoCaps(ProgressionManager.Instance.PlayerProgression.nickName) };
            }
           
            // A reply is queued in every case, so the sender's invite is always answered.
            OutBox.AddMessage(msg);
            
            return accept;
        }

        Debug.Log("The InboxManager is not Loaded");
        return false;
    }
    #endregion

    /// <summary>
    /// Synchronizes the player's inbox and outbox with the server
    /// </summary>
    /// <param name="syncCompleted">Method to be called when the synchronization is over</param>
    /// <param name="failSilently">When true, no popup is shown if the synchronization fails</param>
    public void SyncInboxes(EventHandler syncCompleted = null, bool failSilently = false)
    {
        InboxSyncParam param = GetSyncInboxParam();
        _failSynchroSilently = failSilently;
        if (syncCompleted != null)
        {
            // Replaces the handler of any earlier sync still in flight, which then never fires.
            // When syncCompleted is null, an earlier handler is kept and fires when this sync
            // completes.
            _syncCompletedHandler = syncCompleted;
        }
        ConfigRegistry registry = UpdateManager.GetLocalRegistry();
        // Defaults to 10 seconds unless the server boot config supplies a timeout.
        float reqTimeOut = 10.0f;
        if (registry.ServerBootData != null && registry.ServerBootData.config != null)
        {
            reqTimeOut = registry.ServerBootData.config.RequestsValidationTimeOut;
        }
        GameCommandManager.RunGameCommand<InboxSyncResult>("SyncInbox",param,InboxSyncCallback_NewBackend,false,reqTimeOut);
    }


    /// <summary>
    /// A response that is not an InboxSyncResult reaches UpdateSyncInbox as null, which returns at
    /// once; the handler still fires.
    /// </summary>
    void InboxSyncCallback_NewBackend(object response,RequestResultType status,string error)
    {
        InboxSyncResult syncResult = response as InboxSyncResult;
        if (status == RequestResultType.Success)
        {
            UpdateSyncInbox(syncResult);

            if (_syncCompletedHandler != null)
            {
                _syncCompletedHandler(this, null);
                _syncCompletedHandler = null;
            }
        }
        else
        {
            InboxSyncFailedCallback(null);
        }
    }


    /// <summary>
    /// Handles the string response format, where a null or "(error)"-prefixed response counts as a
    /// failure. Every path that does not return early ends by invoking the handler once, even after
    /// a parse exception.
    /// </summary>
    void InboxSyncSuccessCallback(object param)
    {
        string str = param as string;

        if (str == null || str.StartsWith("(error)"))
        {
            InboxSyncFailedCallback(param);
            return;
        }

        try
        {
            InboxSyncData syncData = Utils.FromServerJson<InboxSyncData>(str);
            if (syncData != null && !syncData.authFlag)
            {
                _syncCompletedHandler = null; //We don't trigger the event.
                MessagePopUp msgPopUp = PopUpManager.Instance.ShowMessage("messagepopup_resetgame_title",
                    "messagepopup_resetgame_body", "ok_button");
                msgPopUp.PopUpClosed += ExecGameResetAndReboot;
            }
            // With an invalid client time, the server time is recorded, the cheat check runs and
            // the inbox is left unchanged.
            if (syncData.invalidClientTime)
            {
                UpdateManager.serverTime = syncData.serverTime;
                UpdateManager.Instance.IdentifyTimeCheat();
                if (_syncCompletedHandler != null)
                {
                    _syncCompletedHandler(this, null);
                    _syncCompletedHandler = null;
                }

                return;
            }

            UpdateSyncInbox(syncData.syncInboxResult);
        }
        catch (Exception e)
        {
            Debug.Log("ERROR " + e.Message);
        }
        if (_syncCompletedHandler != null)
        {
            _syncCompletedHandler(this, null);
            _syncCompletedHandler = null;
        }
    }

    /// <summary>
    /// Without silent mode, the handler runs only once the popup is closed. Either way it receives
    /// null args, so success and failure look the same to callers.
    /// </summary>
    void InboxSyncFailedCallback(object param)
    {
        if (!_failSynchroSilently)
        {
            MessagePopUp msgPopUp = PopUpManager.Instance.ShowMessage("inboxmenu_msgnotfetched_title", "inboxmenu_msgnotfetched_body", "ok_button");
            msgPopUp.PopUpClosed += new PopUpGeneric.CallbackHandler(HandleInboxFailedPopUpClosed);
        }
        else
        {
            HandleInboxFailedPopUpClosed(this);
        }
    }

    void HandleInboxFailedPopUpClosed(object sender)
    {
        if (_syncCompletedHandler != null)
        {
            _syncCompletedHandler(this, null);
            _syncCompletedHandler = null;
        }
    }

	/// <summary>
	/// When not loaded, both models must be passed. Otherwise the param comes back with null
	/// platform and msgsToSend and a MinValue date.
	/// </summary>
	public InboxSyncParam GetSyncInboxParam(InboxModel inModel = null, OutboxModel outModel = null)
	{
		InboxSyncParam param = new InboxSyncParam();
		if(IsLoaded || (inModel != null && outModel != null))
		{
			if (inModel == null)
			{
			    inModel = PlayerInbox;
			}

			if (outModel == null)
			{
			    outModel = OutBox;
			}

			param.platform = Utils.GetCurrentPlateform();
			// The server sends only personal messages after this date; MinValue asks for all of
			// them.
			param.lastPersonalMsg = inModel.LastReceived;
			param.msgsToSend = outModel;
		}
        return param;
	}

    #region UPDATE_RECEIVED_INBOX

    public void UpdateSyncInbox(InboxSyncResult result)
    {
        // A missing personal list skips everything, including outbox cleanup, saving and
        // OnInboxUpdated.
        if (result == null || result.personalMsgs == null)
        {
            return;
        }

        UpdateReferencesToBox();

        // Runs before the filters below queue replies and uninvites into the outbox.
        OutBox.Cleanup(result.lastMsgSentGID);

        //We only take care  globals message once the player has completed the tutorial, so his trainers can't advise him about weird stuff happened
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            if (result.globalMsgs != null && result.globalMsgs.Messages != null)
            {
                // We check for previously received messages
                List<int> remoteIDs = new List<int>();
                // remoteIDs keeps every GID the server sent, redeemed or not, so redeemed IDs the
                // server still lists survive the pruning below. The i-- after RemoveAt keeps the
                // index on the shifted element.
                for (int i = 0; i < result.globalMsgs.Messages.Count; i++)
                {
                    //We store the sync message ID in the list 
                    remoteIDs.Add(result.globalMsgs.Messages[i].GID);

                    if (ProgressionManager.Instance.PlayerData.RedeemedGlobalMsgs.Contains(result.globalMsgs.Messages[i].GID))
                    {
                        result.globalMsgs.Messages.RemoveAt(i--);//Since we have already received this item, we delete it
                    }
                    else
                    {
                        ProgressionManager.Instance.PlayerData.RedeemedGlobalMsgs.Add(result.globalMsgs.Messages[i].GID);//Starting for here, the message is 'Redeemed" and can safely be removed
                    }
                }


                //We got the new inboxes, now we eat all the global messages from our cache that are not in the GID the server just gave us
                _globalInbox.UpdateMessages(result.globalMsgs);

                //We copy all the known redeemed IDs
                List<int> idsToForgetAbout = new List<int>(ProgressionManager.Instance.PlayerData.RedeemedGlobalMsgs);

                //We remove the intersection of the Global message list IDs from this copy 
                foreach (int remoteID in remoteIDs)
                {
                    // The redeemed list ends as its intersection with the server's GIDs plus the
                    // new ones. Redeemed {3,5,8} and server {5,8,9} give {5,8,9}, so 3 would be
                    // accepted again if the server resends it.
                    idsToForgetAbout.Remove(remoteID);
                }

                //We remove all the Redeemed Global ID not in the Intersection from the saved ProgressionManager data
                foreach (int unusedInRemote in idsToForgetAbout)
                {
                    ProgressionManager.Instance.PlayerData.RedeemedGlobalMsgs.Remove(unusedInRemote);
                }
            }
        }

        // An empty batch leaves the inbox and its LastReceived untouched.
        if (result.personalMsgs != null && result.personalMsgs.Messages.Count > 0)
        {
            // Start of the filtering/transformations to messages.
            ManageIncomingMessage(result.personalMsgs, PlayerInbox.LastReceived);
            PlayerInbox.UpdateMessages(result.personalMsgs);
        }
        // Saved and announced even when nothing changed. The save itself obeys the tutorial gate
        // in SaveMailBoxes.
        SaveMailBoxes();

        if (OnInboxUpdated != null)
            OnInboxUpdated(this);
    }


    /// <summary>
    /// Check for any invitation we would have received and apply the badge updates.
    /// </summary>
    private void ManageIncomingMessage(InboxModel inbox, DateTime lastSupposedMail)
    {
        // Order matters. Declines and duplicates are removed before the per-sender checks, and the
        // gift filters run afterwards so they see the friend lists as changed by the switch.
        List<MessageModel> msgs = inbox.Messages;
        DeleteInvitesWithAFollowingDecline(msgs);
        // first of all we remove multiple invites
        DeleteMultipleMessages(msgs, InboxMessageType.InviteRequest);
        DeleteMultipleMessages(msgs, InboxMessageType.InviteAccept);
        DeleteMessagesWithSameGID(msgs);

        Debug.Log(msgs.Count + " msgs will be treated.");
        for (int i = 0; i < msgs.Count; i++)
        {
            Ally sender = msgs[i].Sender;
            // Messages without a sender are left untouched by every filter here.
            if (sender == null) continue;
            
            Ally friend = FriendManager.Instance.GetFriend(sender.objectId);
            Ally pending = FriendManager.Instance.GetFriend(sender.objectId,true);

            switch (msgs[i].MsgType)
            {
                case InboxMessageType.InviteAccept:

                    // The three checks are mutually exclusive, so a RemoveAt with i-- in one
                    // cannot make a later one act on the wrong element. A sender that is both
                    // friend and pending keeps the message unchanged.
                    if (friend == null && pending == null)
                    {
                        Debug.Log("Received an Invite Accept from " + sender.nickname + "(" + sender.objectId + ") but he is not a pending, removing it.");

                        //The player has declined earlier, so we make the friend lose the pending thing
                        bool isAlreadyFriend = false;
                        // Queues a decline and drops every queued outgoing message to this sender.
                        ReplyToInvite(sender, false, out isAlreadyFriend);
                        inbox.Messages.RemoveAt(i--);
                    }
                    if (friend != null && pending == null)
                    {
                        Debug.Log("Received an Invite Accept from " + sender.nickname + "(" + sender.objectId + ") but he is already a friend, we do nothing but remove the message.");
                        //The player can both Invite each other or Accept each other's invite, so we discard one of them
                        inbox.Messages.RemoveAt(i--);
                    }
                    if (friend == null && pending != null)
                    {
                        //If the sender had the recipient in his friend history, we dump the badge, this is not normal
                        if (FriendManager.Instance.IsInFriendHistoric(sender.objectId))
                        {
                            // The accept still goes through; only its gift is dropped.
                            msgs[i].Gift = null;
                        }
            
                        Debug.Log("Received InviteAccept and is pending, its normal gift removed = " + (msgs[i].Gift == null));
                        FriendManager.Instance.AddFriend(sender, false);
                    }
                    break;
                case InboxMessageType.InviteDecline:
                    bool removed = false;
                    removed |= FriendManager.Instance.RemoveFriend(sender.objectId, true);
                    removed |= FriendManager.Instance.RemoveFriend(sender.objectId, false);
                    if(removed) Debug.LogWarning("Removing " + sender.nickname + " from lists.");
                    // Declines are always removed from the batch, whether or not the sender was
                    // listed.
                    inbox.Messages.RemoveAt(i--);
                    break;
                case InboxMessageType.InviteRequest:
                    if (friend == null && pending == null)//This is the normal case - we are both not friends
                    {
                        //If the sender had the recipient in his friend historic, we dump the badge, this is not normal
                        if (FriendManager.Instance.IsInFriendHistoric(msgs[i].Sender.objectId))
                        {
                            msgs[i].Gift = null;
                        }

                        Debug.Log("Received an Invite  from " + sender.nickname + "(" + sender.objectId + ") he is nobody to me. Everything is normal. gift removed = " + (msgs[i].Gift == null));
                    }
                    if (friend != null && pending == null)
                    {
                        Debug.Log("Received Invite and is friend");
                        //HmmmMMmmmmMmmmm the player has manually removed the Friend from his list,
                        //so they need to refriend each other , we auto accept it to get the two friend entries back
                        // isAlreadyFriends is expected to be true here, as they send the invite coz they know the recipient already has them as a friend.
                        bool isAlreadyFriends = false;
                        // Silent accept: this queues InviteAccept even when the sender is already
                        // a friend.
                        ReplyToInvite(sender, true, out isAlreadyFriends, true);
                        inbox.Messages.RemoveAt(i--);
                    }
                    if (friend == null && pending != null)
                    {
                        if (FriendManager.Instance.IsInFriendHistoric(msgs[i].Sender.objectId))
                        {
                            msgs[i].Gift = null;
                        }

                        //Both players invited each other, so the invitation is accepted silently

                        bool isAlreadyFriends = false;
                        // Mutual invites are accepted silently, and the invite is rewritten as an
                        // accept notice. It keeps its gift unless the sender is in the friend
                        // history.
                        ReplyToInvite(sender, true, out isAlreadyFriends, true);

                        Debug.Log("Received Invite and is pending.");
                        //We transform the message in a instant message
                        msgs[i].MsgType = InboxMessageType.InviteAccept;
                        msgs[i].Title = "acceptinvitemsg_title";
                        msgs[i].Summary = "acceptinvitemsg_summary";
                        msgs[i].Body = "acceptinvitemsg_body";
                    }
                    break;
                default:
                    Debug.Log("Wont treat this : " + msgs[i].FormattedTitle + " from " + msgs[i].Sender.nickname);
                    break;
            }
        }

        BounceBackGiftFromUnknownSource(msgs);
        HandleFriendsEnlisting(msgs);
        TransformMultipleGift(msgs);
    }


    /// <summary>
    /// Removes the later InviteDecline messages from the same sender, not the invite itself. It
    /// does so only when the invite has a lower GID than the decline: [Invite A GID 5,
    /// Decline A GID 7] keeps only the invite.
    /// </summary>
    private void DeleteInvitesWithAFollowingDecline(List<MessageModel> msgs)
    {
        for (int i = 0; i < msgs.Count; i++)
        {
            Ally sender = msgs[i].Sender;

            if (sender == null) continue;

            if ((msgs[i].MsgType == InboxMessageType.InviteRequest || msgs[i].MsgType == InboxMessageType.InviteAccept))
            {
                for (int j = i + 1; j < msgs.Count; j++)
                {
                    //In the case we found a subsequent msg, from the same sender, with an invite decline, we remove it from the list.
                    if (msgs[j].Sender == null) continue;

                    if (sender.objectId == msgs[j].Sender.objectId &&
                        (msgs[j].MsgType == InboxMessageType.InviteDecline) &&
                        (msgs[i].GID < msgs[j].GID)) //only when Invite message is received first and decline later
                    {
                        msgs.RemoveAt(j--);
                    }
                }
            }
        }
    }

    private void HandleFriendsEnlisting(List<MessageModel> msgs)
    {
        for (int i = 0; i < msgs.Count; i++)
        {
            Ally sender = msgs[i].Sender;

            if (sender == null) continue;

            //If the message has the special title for the quests, we redirect the friend and store the message in this place
            if (msgs[i].Title == "msg_enlist_player_title")
            {
                // Enlist messages are dropped once EnlistRewardLevel reaches 4 or when
                // EnlistPlayer refuses the sender; otherwise they stay.
                if (ProgressionManager.Instance.PlayerData.EnlistRewardLevel >= 4
                    || !ProgressionManager.Instance.PlayerData.EnlistPlayer(sender)) //You can't not be enlisted by your friends and deplete the stealing of coins and food from people
                {
                    msgs.RemoveAt(i--);
                }
            }
        }
    }
    

    /// <summary>
    /// This method fix the crash cause by the deletion of people from the friendlist.
    /// It flushes all the "friend used you" messages from a source that have been removed by the recipient of the message.
    /// </summary>
    private void BounceBackGiftFromUnknownSource(List<MessageModel> msgs)
    {
        for (int i = 0; i < msgs.Count; i++)
        {
            Ally sender = msgs[i].Sender;

            if (sender == null) continue;

            //If the message is a "friend used you" message
            if (msgs[i].Title == "afriendusedyou_title")
            {
                //And this isn't a friend anymore we trash all the subsequent greetings coming from people
                //that are to be blacklisted
                if (!FriendManager.Instance.IsFriend(sender.objectId))
                {
                    // Removes the message. When the sender is not in the second friend list
                    // either, an uninvite is queued to the sender.
                    msgs.RemoveAt(i--);

                    //We make the person uninvite themselves from the player's blacklisted users immediately
                    if (!FriendManager.Instance.IsFriend(sender.objectId,true))
                    {
                        OutBox.AddMessage(MessageToSend.CreateUninvite(sender));
                    }

                }
            }
        }
    }

    /// <summary>
    /// There is a bug, where we receive multiple version of the same message from the same guy.
    /// This filter turns the duplicates into messages without coins.
    /// </summary>
    private void TransformMultipleGift(List<MessageModel> msgs)
    {
        // Only the first "friend used you" message per sender keeps its gift: three from one
        // sender leave one with coins and two NoCoin ones, with transfoCount 2. Rewriting the
        // title keeps a converted message from acting as a new first one.
        int transfoCount = 0;
        for (int i = 0; i < msgs.Count; i++)
        {
            Ally sender = msgs[i].Sender;

            if (sender == null) continue;

            if (msgs[i].Title == "afriendusedyou_title")
            {
                for (int j = i + 1; j < msgs.Count; j++)
                {
                    if (msgs[j].Sender == null) continue;

                    if (sender.objectId == msgs[j].Sender.objectId && msgs[j].Title == "afriendusedyou_title")
                    {
                        msgs[j].Gift = null;
                        msgs[j].Title = "afriendusedyou_nocoin_title";
                        msgs[j].Body = "afriendusedyou_nocoin_body";
                        msgs[j].Summary = "afriendusedyou_nocoin_summary";
                        msgs[j].Image = "Messages/NoCoin.png";
                        transfoCount++;
                    } 
                }
            }
        }
      if(transfoCount > 0)
            Debug.Log("Transformed :: " + transfoCount);
    }

    /// <summary>
    /// There is another bug, where we receive the same message from the same guy.
    /// This filter eliminates duplicates.
    /// </summary>
    private void DeleteMessagesWithSameGID(List<MessageModel> msgs)
    {
        // A duplicate needs both the same sender and the same GID. The first occurrence stays, and
        // equal GIDs from different senders are kept.
        int delCount = 0;
        for (int i = 0; i < msgs.Count; i++)
        {
            Ally sender = msgs[i].Sender;

            if (sender == null) continue;

            for (int j = i + 1; j < msgs.Count; j++)
            {
                if (msgs[j].Sender == null) continue;
                
                if (sender.objectId == msgs[j].Sender.objectId && msgs[i].GID == msgs[j].GID)
                {
                    msgs.RemoveAt(j--);
                    delCount++;
                }
            }
        }
        if(delCount > 0)
            Debug.Log("Deleted :: " + delCount + " messages with the same GID :: ");
    }

    /// <summary>
    /// Deletes all the following messages of a certain type from the same sender.
    /// </summary>
    private void DeleteMultipleMessages(List<MessageModel> msgs, InboxMessageType messageType)
    {
        // Keeps the first message of messageType per sender. It is called once per type, so one
        // Invite and one InviteAccept per sender can both remain.
        int delCount = 0;
        for (int i = 0; i < msgs.Count; i++)
        {
            if (msgs[i].MsgType == messageType)
            {
                Ally sender = msgs[i].Sender;
                if (sender == null) continue;
                for (int j = i + 1; j < msgs.Count; j++)
                {
                    if (msgs[j].Sender == null) continue;
                    
                    if (sender.objectId == msgs[j].Sender.objectId && msgs[j].MsgType == messageType)
                    {
                        msgs.RemoveAt(j--);
                        delCount++;
                    }
                }
            }
        }
        if (delCount > 0)
            Debug.Log("Deleted :: " + delCount + " messages of type :: " + messageType);
    }
    #endregion

    /// <summary>
    /// Deletes a message from the player inbox or the global inbox.
    /// Returns false if the message could not be found
    /// </summary>
    public bool DeleteMessage(MessageModel msg)
    {
        // List.IndexOf matches by MessageModel's Equals, and personal messages are searched first.
        // Nothing is saved here, and a deleted global message keeps its GID in RedeemedGlobalMsgs.
        int index = PlayerInbox.Messages.IndexOf(msg);
        if (index != -1)
        {
            PlayerInbox.Messages.RemoveAt(index);
        }
        else
        {
            index = _globalInbox.Messages.IndexOf(msg);
            if (index != -1)
            {
                _globalInbox.Messages.RemoveAt(index);
            }
            else
            {
                return false;
            }
        }

        if (OnInboxUpdated != null)
            OnInboxUpdated(this);

        return true;
    }

    /// <summary>
    /// Saves the global inbox cache using FileManager and the player progression
    /// </summary>
    public void SaveMailBoxes()
    {
        // Don't save the inbox until fusion tutorial is complete
        if (TutorialManager.Instance.StateIsHigherThan(TutorialStep.InboxMenuRail) &&
            !TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
        {
            FileManager.Instance.SaveJSONObject<InboxModel>("GlobalInboxCache.json", _globalInbox, true);
            ProgressionManager.Instance.SaveProgressionToDisk();
        }
    }

    private void ExecGameResetAndReboot(object sender)
    {
        // The reboot starts when the reset pop-up is closed.
        Utils.ProceedToGameReboot(true,true);
    }
    
    #region MESSAGE_DATE_COMPARER
    public class MessageDateComparer : IComparer<MessageModel>
    {
        public int Compare(MessageModel x, MessageModel y)
        {
            // Sorts newest first, with nulls after all messages. Example: x sent at 10:00 and y at
            // 11:00 gives a positive result, so y comes first.
            if (x == null)
            {
                return 1;
            }
            if (y == null)
            {
                return -1;
            }
            return y.sentDate.CompareTo(x.sentDate);
        }
    }
    #endregion
}
