/*
 * Keeps the player's confirmed friends, pending invites and a history of removed friend ids, all
 * stored on ProgressionManager's PlayerData and reached through one static instance. Add, remove
 * and lookup calls match allies by objectId against one of those lists. The add-by-code flow sends
 * an "AskAllyByCode" game command, handles the answer in a callback that shows popups, and on
 * confirmation counts the daily add and sends an invite through InboxManager. _loadingPopUp and
 * _allyFound carry state between these asynchronous steps, so a second lookup started before the
 * first finishes overwrites them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FriendManager
{
	private Ally _selectedAlly;
	/// <summary>
	/// Loading popup currently shown by the code lookup or invite step; each callback closes it and
	/// sets it back to null.
	/// </summary>
	private LoadingPopUp _loadingPopUp;
	/// <summary>
	/// Ally returned by the last code lookup, read later by HandleAskCodeInviteFriend and
	/// InviteSentCallback once the user confirms.
	/// </summary>
	private Ally _allyFound;
	private bool _initialized;

	/// <summary>
	/// Created eagerly, and the constructor runs Initialize, which reads
	/// ProgressionManager.Instance, so that must be usable when this class is first touched.
	/// </summary>
	private static FriendManager _instance = new FriendManager();

    public event Utils.CallbackHandler OnEnlistedFriendSeenNumberUpdated;

	private FriendManager()
	{
		Initialize();
	}

	/// <summary>
	/// These properties read and write PlayerData directly and hold no copy, so replacing
	/// PlayerData changes what they return.
	/// </summary>
	public List<Ally> PendingInvites
	{
		set { ProgressionManager.Instance.PlayerData.PendingInvites = value; } 
		get { return ProgressionManager.Instance.PlayerData.PendingInvites; }
	}
	
	public List<Ally> Friends
    {
        set { ProgressionManager.Instance.PlayerData.Friends = value; } 
		get { return ProgressionManager.Instance.PlayerData.Friends; }
    }

	public List<string> FriendHistoric
	{
		set { ProgressionManager.Instance.PlayerData.FriendHistoric = value; }
		get { return ProgressionManager.Instance.PlayerData.FriendHistoric; }
	}

	public long FriendsMax
	{
		get { return ProgressionManager.Instance.PlayerData.FriendsMax;}
	}

	/// <summary>
	/// Replaces null lists with empty ones so later Count, Add and Contains calls need no null
	/// checks. It runs only once; lists that become null after that are not recreated here.
	/// </summary>
	public void Initialize()
    {
		if (_initialized)
            return;

        _selectedAlly = null;
		_loadingPopUp = null;
		_allyFound = null;

		if (PendingInvites == null)
        {
	        PendingInvites = new List<Ally>();
        }
		
		if (FriendHistoric == null)
		{
			FriendHistoric = new List<string>();
		}
		
		if (Friends == null)
		{
			Friends = new List<Ally>();
		}
		
        _initialized = true;
    }

    public static FriendManager Instance
    {
        get { return _instance; }
    }

	public Ally SelectedAlly 
	{
		get { return _selectedAlly;}
		set
        {
			// The passed ally is changed in place: its leader monster id is overwritten with the
			// generic ally id. Passing null clears the selection.
			if(value != null)
				value.leaderMonster.Id = TeamDefinition.AllyMonsterGenericID;
            _selectedAlly = value;
        }
	}

	/// <summary>
	/// Has a side effect: on the first call of a new day, the stored counter is reset to 0 before
	/// the comparison. For example, with MaxAddFriendByDay 3 and a counter left at 3 yesterday, the
	/// reset makes this return true.
	/// </summary>
	public bool CanAddMoreFriendByCodeToday()
	{
		if (ProgressionManager.Instance.PlayerData.LastAddedFriendByCodeDate < DateTime.Today)
		{
			ProgressionManager.Instance.PlayerData.NumberFriendAddedByCodeToday = 0;
		}

		return GlobalGameConfigManager.Instance.GameConfig.MaxAddFriendByDay > ProgressionManager.Instance.PlayerData.NumberFriendAddedByCodeToday;
	}

	public bool EnoughFriendRoom()
	{
		// Pending invites count against the limit, e.g. 18 friends plus 2 invites with FriendsMax
		// 20 gives false.
		return CountFriend(true) < FriendsMax;
	}

	/// <summary>
	/// With pending true, the ally is added to invites only if it is in neither list. Otherwise, if
	/// it is not already a friend, a matching pending invite is moved out, its id is dropped from
	/// the history and the ally is appended. Returns true only when a list changed; FriendsMax is
	/// not checked here.
	/// </summary>
	public bool AddFriend (Ally newFriend, bool pending = false)
	{
		bool returnValue = false;
		if (pending)
		{
			if (!IsFriend(newFriend.objectId, true) && !IsFriend(newFriend.objectId, false))
			{
				newFriend.addedDate = DateTime.UtcNow;
				PendingInvites.Add (newFriend);
				returnValue = true;
			}
		}
		else if (!IsFriend(newFriend.objectId, false))
		{
			var pendingAlly = GetFriend(newFriend.objectId, true);
			if (pendingAlly != null)
			{
				// Keeps the more recent lastUse of the two records for the same ally.
				if (pendingAlly.lastUse > newFriend.lastUse)
				{
					newFriend.lastUse = pendingAlly.lastUse;
				}
				PendingInvites.Remove (pendingAlly);
			}

			// A friend who is added again no longer counts as previously removed for
			// IsInFriendHistoric.
			FriendHistoric.Remove(newFriend.objectId);

            Friends.Add (newFriend);
			returnValue = true;
		}
		return returnValue;
	}

	/// <summary>
	/// Removes the friend.
	/// </summary>
	/// <returns><c>true</c>, if friend was removed, <c>false</c> otherwise.</returns>
	/// <param name="objId">Object identifier.</param>
	/// <param name="pending">If set to <c>true</c> pending.</param>
	public bool RemoveFriend (string objId, bool pending = false)
	{
		var result = false;

		var friend = GetFriend (objId, pending);
		if(friend != null)
		{
			var index = FriendHistoric.IndexOf(objId);

			// Checking the index first keeps each id in the history at most once.
			if(index < 0 && pending == false)
			{
				FriendHistoric.Add (objId);
			}

			// Drops the oldest ids from the front until the limit holds, e.g. limit 2 with [a, b]
			// and removing c gives [a, b, c] and then [b, c].
			while(FriendHistoric.Count > GlobalGameConfigManager.Instance.GameConfig.MaxRemovedFriendInHistoric)
			{
				FriendHistoric.RemoveAt(0);
			}

			if(pending == false)
			{
				result = Friends.Remove(friend);
			}
			else
			{
				result = PendingInvites.Remove(friend);
			}
		}
		else
		{
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Determines whether the specified objectId is a friend.
	/// </summary>
	/// <returns><c>true</c> if this instance is friend the specified objectId pending; otherwise, <c>false</c>.</returns>
	/// <param name="objectId">Object identifier.</param>
	public bool IsFriend(string objectId, bool pending = false)
	{
		Initialize();

		return GetFriend(objectId, pending) != null;
	}

	public bool IsInFriendHistoric(string objectId)
	{
		return FriendHistoric.Contains(objectId);
	}

	/// <summary>
	/// Counts the active friend, +pending if includePending is true.
	/// </summary>
	/// <returns>The active friend count.</returns>
	/// <param name="includePending">If set to <c>true</c> include pending.</param>
	public int CountFriend(bool includePending = false)
	{
		// Confirmed friends only by default; includePending adds the invite count.
		return Friends.Count + (includePending == false ? 0 : PendingInvites.Count);
	}

	/// <summary>
	/// Linear scan that returns the first ally whose objectId equals objId by string equality, or
	/// null when none does.
	/// </summary>
	public Ally GetFriendByList(string objId, List<Ally> list)
	{
		foreach (var friend in list) 
		{
			if(friend.objectId == objId)
			{
				return friend;
			}
		}
		return null;
	}

	public Ally GetFriend (string objectId, bool pending = false)
	{
		Ally result = null;
		
		if (pending)
		{
			result = GetFriendByList(objectId, PendingInvites); 
		}
		else
		{
			result = GetFriendByList(objectId, Friends); 
		}
		
		return  result;
	}
	
	public void CreditUsedFriendBonus(Ally ally)
	{
		// Only confirmed friends qualify; a pending invite gets no gift or bonus.
		if (IsFriend(ally.objectId, false))
		{
			InboxManager.Instance.SendFriendUsedGift(ally.playerInbox);

			// The same UseFriendSelfCoinBonus amount is logged here and credited below as a
			// "FriendCoin" special item.
			AnalyticsManager.Instance.TrackResource (TransactionType.Credit,
				"FriendCoin",
				GlobalGameConfigManager.Instance.GameConfig.UseFriendSelfCoinBonus,
				"PlayWithAlly",
				"FriendCoin"
			);

			OfferManager.Instance.CreditValuable(new Valuable(ValuableType.SpecialItem,
				                                 GlobalGameConfigManager.Instance.GameConfig.UseFriendSelfCoinBonus,
				                                 "FriendCoin"));
		}
	}

	/// <summary>
	/// The loading popup is shown before the request. The timeout is 10 unless the local server
	/// boot config supplies one. The answer arrives in AskAllyRequestCallback_NewBackend.
	/// </summary>
	public void SendAskAllyByCode (string withoutDash)
	{
		Initialize ();
		
		_loadingPopUp = (PopUpManager.Instance.PushPopup ("LoadingPopUp") as LoadingPopUp).Configure ("askally_checkingcodevalidity");

		var requestValdiationTimeout = 10f;
		ConfigRegistry configRegistryLocal = UpdateManager.GetLocalRegistry ();
		if (configRegistryLocal.ServerBootData != null &&
			configRegistryLocal.ServerBootData.config != null) {
			requestValdiationTimeout = configRegistryLocal.ServerBootData.config.RequestsValidationTimeOut;
		}
		
		Dictionary<string, object> parameters = new Dictionary<string, object>();
		parameters.Add("clientTime", DateTime.UtcNow);
		parameters.Add("allyCode", withoutDash);
		
		GameCommandManager.RunGameCommand<Ally>("AskAllyByCode", parameters, AskAllyRequestCallback_NewBackend, false, requestValdiationTimeout);
	}
	
	private void AskAllyRequestCallback_NewBackend(object response, RequestResultType status, string error)
	{
		Initialize();
		
		// Any non-empty error takes the request-failure path, which closes the loading popup.
		if(!string.IsNullOrEmpty(error))
		{
			AskAllyRequestFailed(null);
		}
		else
		{
			// A response that is not an Ally becomes null and is reported as not found.
			_allyFound = response as Ally;
			
			if (_allyFound == null)
			{
				PopUpManager.Instance.ClosePopup (_loadingPopUp);
				_loadingPopUp = null;
				
				AnalyticsManager.Instance.TrackDesign ("AttemptAddAllyByCode", new string[] { "Success", "false", "Reason", "NotFound" });
				
				PopUpManager.Instance.ShowMessage ("addally_friendnotfound_title", "addally_friendnotfound_body");
			}
			else
			{
				// A match on the player's own nickname is only logged; the flow continues.
				if(_allyFound.nickname == ProgressionManager.Instance.PlayerProgression.nickName)
				{
					Debug.Log ("Not supposed to happen");
				}
				
				PopUpManager.Instance.ClosePopup (_loadingPopUp);
				_loadingPopUp = null;
				
				// Only confirmed friends count as already added, so an ally with a pending invite
				// still reaches the invite popup.
				if(Instance.IsFriend(_allyFound.objectId))
				{
					AnalyticsManager.Instance.TrackDesign ("AttemptAddAllyByCode", new string[] { "Success", "false", "Reason", "AllReadyAdded" });
					
					PopUpManager.Instance.ShowMessage ("addally_alreadyfriend_title", LocalizationManager.Instance.Format ("addally_alreadyfriend_body", _allyFound.nickname));
				}
				else
				{
					AnalyticsManager.Instance.TrackDesign ("AttemptAddAllyByCode", new string[] { "Success", "true", "Reason", "null" });
					
					var popup = PopUpManager.Instance.PushPopup ("AllyInvitePopUp") as AllyInvitePopUp;
					popup.Configure (HandleAskCodeInviteFriend, HandleAskCodeInviteFriendDeclined, true, "allybycodefoundpopup_title", "allybycodefoundpopup_body", _allyFound);
				}
			}
		}
	}

	/// <summary>
	/// Follows the same steps as the newer callback for an AskAllyResult. It also handles a
	/// rejected client time by setting the server time, flagging a time cheat and running an update
	/// once the cheat popup closes.
	/// </summary>
	private void AskAllyRequestSuccess(object param)
	{
		var result = param as AskAllyResult;
		if (result != null)
		{
			if (result.invalidClientTime)
			{
				AnalyticsManager.Instance.TrackDesign ("AttemptAddAllyByCode", new string[] { "Success", "false", "Reason", "RequestError" });
				
				UpdateManager.serverTime = result.serverTime;
				UpdateManager.Instance.IdentifyTimeCheat(false);
				
				TimeCheatPopUp timeCheatPopUp = PopUpManager.Instance.PushPopup("TimeCheatErrorPopUp") as TimeCheatPopUp;
				timeCheatPopUp.SetRefTime(result.serverTime);
				
				timeCheatPopUp.PopUpClosed += UpdateManager.Instance.CallUpdateAfterTimeCheat;
			}
			else
			{
				_allyFound = result.requestedAlly;
				
				if (_allyFound == null) 
				{
					PopUpManager.Instance.ClosePopup (_loadingPopUp);
					_loadingPopUp = null;
					
					AnalyticsManager.Instance.TrackDesign ("AttemptAddAllyByCode", new string[] { "Success", "false", "Reason", "NotFound" });
					
					PopUpManager.Instance.ShowMessage ("addally_friendnotfound_title", "addally_friendnotfound_body");
				} 
				else
				{
					if(_allyFound.nickname == ProgressionManager.Instance.PlayerProgression.nickName)
					{
						Debug.Log ("Not supposed to happen");
					}
					
					PopUpManager.Instance.ClosePopup (_loadingPopUp);
					_loadingPopUp = null;
					
					if(Instance.IsFriend(_allyFound.objectId))
					{
						AnalyticsManager.Instance.TrackDesign ("AttemptAddAllyByCode", new string[] { "Success", "false", "Reason", "AllReadyAdded" });
						
						PopUpManager.Instance.ShowMessage ("addally_alreadyfriend_title", LocalizationManager.Instance.Format ("addally_alreadyfriend_body", _allyFound.nickname));
					}
					else
					{
						AnalyticsManager.Instance.TrackDesign ("AttemptAddAllyByCode", new string[] { "Success", "true", "Reason", "null" });
						
						var popup = PopUpManager.Instance.PushPopup ("AllyInvitePopUp") as AllyInvitePopUp;
						popup.Configure (HandleAskCodeInviteFriend, HandleAskCodeInviteFriendDeclined, true, "allybycodefoundpopup_title", "allybycodefoundpopup_body", _allyFound);
					}
				}
			}
		}
		else
		{
			AskAllyRequestFailed(null);
		}
	}


	/// <summary>
	/// Does nothing; it is also attached as the close handler of message popups, so closing them
	/// has no further effect.
	/// </summary>
	private void HandleAskCodeInviteFriendDeclined (object sender) {}
	
	private void HandleAskCodeInviteFriend (object sender)
	{
		// Room is checked with pending invites included, matching EnoughFriendRoom.
		if (Instance.CountFriend (true) < Instance.FriendsMax)
		{
			// The daily counter restarts at 1 on a new day, otherwise it grows by 1. The date is
			// stamped before SendInvite runs, so a refused invite is still counted.
			if (ProgressionManager.Instance.PlayerData.LastAddedFriendByCodeDate < DateTime.Today)
			{
				ProgressionManager.Instance.PlayerData.NumberFriendAddedByCodeToday = 1;
			}
			else
			{
				ProgressionManager.Instance.PlayerData.NumberFriendAddedByCodeToday += 1;
			}
			ProgressionManager.Instance.PlayerData.LastAddedFriendByCodeDate = DateTime.Today;
			
			PopUpManager.Instance.ClosePopup(sender as PopUpGeneric);
			
			// When SendInvite returns false, the daily-limit message is shown. Otherwise a loading
			// popup waits for InviteSentCallback to close it.
			if (!InboxManager.Instance.SendInvite (_allyFound, InviteSentCallback))
			{
				var messagePopup = PopUpManager.Instance.ShowMessage ("friendpopup_toomanyfriendtoday_title", LocalizationManager.Instance.Format("friendpopup_toomanyfriendtoday_body", GlobalGameConfigManager.Instance.GameConfig.MaxAddFriendByDay.ToString()));
				messagePopup.PopUpClosed += HandleAskCodeInviteFriendDeclined;
			}
			else
			{
				_loadingPopUp = (PopUpManager.Instance.PushPopup ("LoadingPopUp") as LoadingPopUp).Configure ("askally_sendinvite");
			}
		}
		else
		{
			var popup = PopUpManager.Instance.ShowMessage("inboxmessage_nomorefriendroom_title", "inboxmessage_nomorefriendroom_body");
			popup.PopUpClosed += HandleAskCodeInviteFriendDeclined;
		}
	}

	private void InviteSentCallback(object sender, EventArgs e)
	{
		// The friend list is refreshed only if the friend menu is the current menu.
		var currentFriendMenu = MenuManager.Instance.CurrentMenu as FriendMenuScript;
		
		if (currentFriendMenu != null)
			currentFriendMenu.RefreshFriendList(null);
		
		PopUpManager.Instance.ClosePopup (_loadingPopUp);
		_loadingPopUp = null;
		PopUpManager.Instance.ShowMessage ("addally_invitesent_title", LocalizationManager.Instance.Format ("addally_invitesent_body",  _allyFound.nickname));
	}

	private void AskAllyRequestFailed(object param)
	{
		AnalyticsManager.Instance.TrackDesign ("AttemptAddAllyByCode", new string[] { "Success", "false", "Reason", "RequestError" });
		
		PopUpManager.Instance.ClosePopup (_loadingPopUp);
		_loadingPopUp = null;
		
		PopUpManager.Instance.ShowMessage ("askallymenu_notconnected_title", "askallymenu_notconnected_body");
	}

	/// <summary>
	/// Updates the friend ally reg.
	/// </summary>
	public void UpdateFriendAllyReg (Ally friend)
	{
		// Expects the ally to be in the confirmed friends list. Find returns null when it is not,
		// and the next line then throws.
		var allyInFriend = ProgressionManager.Instance.PlayerData.Friends.Find(O => O.objectId == friend.objectId);
		allyInFriend.UpdateInfos(friend);
	}

	/// <summary>
	/// Removes a confirmed friend, recording the id in the history, and queues an uninvite message
	/// in the outbox. It does nothing if the ally is not a confirmed friend.
	/// </summary>
	public void Unfriend(Ally ally)
	{
		Initialize ();
		
		if(IsFriend(ally.objectId))
		{
			RemoveFriend(ally.objectId);
			ProgressionManager.Instance.PlayerProgression.CompressedData.Outbox.AddMessage(MessageToSend.CreateUninvite(ally));
		}
	}

	public void UpdateEnlistedFriendSeenNumber(int seenNumber)
	{
        // The value is saved to disk before subscribers are notified, so handlers see the stored
        // number.
        ProgressionManager.Instance.PlayerData.LastEnlistNumberSeen = seenNumber;
        ProgressionManager.Instance.SaveProgressionToDisk(false);
        if(OnEnlistedFriendSeenNumberUpdated != null)
            OnEnlistedFriendSeenNumberUpdated(this);
	}
}
