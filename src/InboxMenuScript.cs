/*
 * Drives an inbox screen built on a list menu. On Start it either syncs inboxes behind a loading
 * popup or calls the completion handler directly, and that handler builds one item object per
 * message and updates the counters and buttons. The cached _messageList is the state every button
 * handler reads: RefreshMessageList replaces it only when the manager's inbox differs as a
 * multiset, and DeleteMessage trims it in place when a single item is removed. Accept All claims
 * claimable gifts, then accepts invites while friend room remains, and shows a popup when room
 * runs out. Delete All declines invites and removes giftless messages. Tutorial state decides when
 * progress is saved and which tutorial flows start, and on leaving, pending outbox messages are
 * synced before enlist rewards are given.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InboxMenuScript : MenuListScript
{
	[SerializeField]
	private GameObject _noMessagePanel;

	[SerializeField]
	private LocalizedTextField _noMessagePanelText;

	private List<MessageModel> _messageList;

	public LocalizedTextField MessageCounter;

	public LocalizedTextField InviteCounter;

	public Button AcceptAllGiftButton;

	public Button DeleteAllButton;

	/// <summary>
	/// Set to true once the allies-full popup has been shown by AcceptAllGift, and nothing in this
	/// class sets it back to false. UpdateButtonStatus reads it to offer Delete All when the only
	/// thing left is invites that cannot be accepted.
	/// </summary>
	private bool _alliesFullPrompted;

	public override bool NeedHeader
	{
		get
		{
			return false;
		}
	}

	public override bool NeedFooter
	{
		get
		{
			return true;
		}
	}

	public override float ContentHeight
	{
		get
		{
			// The base height is returned unchanged.
			float contentHeight = base.ContentHeight;
			return contentHeight;
		}
	}

	private void Awake()
	{
		// The sub-header is instantiated once per menu instance, and OnDestroy destroys it.
		GameObject objB = Resources.Load("ScreenPrefabs/InboxMenuSubHeader") as GameObject;
		this._subHeader = (UnityEngine.Object.Instantiate(objB) as GameObject);
	}

	private void Start()
	{
		ConfigRegistry localRegistry = UpdateManager.GetLocalRegistry();
		// With this set, the first ContentUpdated call, made by the initial list build, skips the
		// tutorial trigger checks.
		this._firstUpdate = true;
		this.AcceptAllGiftButton.onClick.AddListener(new UnityAction(this.HandleAcceptAllGiftClick));
		this.DeleteAllButton.onClick.AddListener(new UnityAction(this.HandleDeleteAllButtonClick));
		// Delete All stays hidden until UpdateButtonStatus chooses which of the two buttons to
		// show.
		this.DeleteAllButton.gameObject.SetActive(false);
		// The server sync only runs once the tutorial has reached WaitForEnoughMonsters and is not
		// on the fusion tutorial rail. Otherwise the completion handler runs at once on the local
		// inbox, and _syncLoadingPopUp stays null.
		if (TutorialManager.Instance.StateIsHigherOrEqualThan(TutorialStep.WaitForEnoughMonsters) && !TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
		{
			this._syncLoadingPopUp = (PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp).Configure("check_inbox_info");
			InboxManager.Instance.SyncInboxes(new EventHandler(this.InboxSyncComplete), true);
		}
		else
		{
			this.InboxSyncComplete(null, null);
		}
	}

	public override void OnDisplayed()
	{
		base.OnDisplayed();
		if (TutorialManager.Instance.StateIs(TutorialStep.InboxMenuRail))
		{
			TutorialManager.Instance.OnArrivedInInboxMenu();
		}
		if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
		{
			TutorialManager.Instance.OnArrivedInInboxMenuForFusionTuto();
		}
		if (TutorialManager.Instance.StateIs(TutorialStep.GachaRail))
		{
			TutorialManager.Instance.StartChangeToGachaTuto();
		}
	}

	private void HandleAcceptAllGiftClick()
	{
		// An empty inbox makes the click do nothing.
		if (this._messageList.Count > 0)
		{
			AnalyticsManager.Instance.TrackDesign("AceeptAllMsgs", new string[0]);
			// On the inbox and fusion tutorial rails, gifts are accepted without the slot check in
			// CallAcceptAllGift, and the tutorial is advanced right after.
			if (TutorialManager.Instance.StateIs(TutorialStep.InboxMenuRail))
			{
				this.AcceptAllGift(true);
				TutorialManager.Instance.StartChangeToGachaTuto();
				return;
			}
			if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
			{
				this.AcceptAllGift(true);
				TutorialManager.Instance.AcceptAllInboxGiftsInFusionTuto();
				return;
			}
			this.CallAcceptAllGift(this);
		}
	}

	private void HandleDeleteAllButtonClick()
	{
		if (this._messageList.Count > 0)
		{
			// Deletion runs at once, with no confirmation popup.
			this.HandleDeleteYes(this);
		}
	}

	private void HandleDeleteYes(object sender)
	{
		// Non-invite messages that still carry a gift are kept, so Delete All does not drop
		// unclaimed gifts. An invite is declined and tracked only when its deletion succeeded.
		foreach (MessageModel current in this._messageList)
		{
			if (current.MsgType == InboxMessageType.InviteRequest)
			{
				if (InboxManager.Instance.DeleteMessage(current))
				{
					bool isAlreadyFriend = false;
					InboxManager.Instance.ReplyToInvite(current.Sender, false, out isAlreadyFriend, false);
					AnalyticsManager.Instance.TrackDesign("AnswerReceivedInvite", new string[]
					{
						"Confirm",
						"false"
					});
				}
			}
			else if (current.Gift == null)
			{
				InboxManager.Instance.DeleteMessage(current);
			}
		}
		// RefreshMessageList reloads the list from the manager before progress is saved.
		this.RefreshMessageList(null);
		ProgressionManager.Instance.SaveProgressionToDisk(false);
		this.UpdateButtonStatus();
	}

	private void UpdateButtonStatus()
	{
		bool hasInvites = false;
		bool noGiftLeft = true;
		bool showDeleteAll = true;
		bool enoughFriendRoom = FriendManager.Instance.EnoughFriendRoom();
		foreach (MessageModel current in this._messageList)
		{
			if (current.MsgType == InboxMessageType.InviteRequest)
			{
				hasInvites = true;
			}
			else if (current.Gift != null)
			{
				noGiftLeft = false;
			}
		}
		// Delete All replaces Accept All when no non-invite gift remains and either there are no
		// invites, or invites remain, friend room is full and the allies-full popup was already
		// shown. Example: one invite, no gifts, room full, not yet prompted gives false, so Accept
		// All stays and a tap on it brings up the popup. An empty list shows Delete All, but the
		// button is not interactable.
		showDeleteAll = ((noGiftLeft && !hasInvites) || (noGiftLeft && hasInvites && !enoughFriendRoom && this._alliesFullPrompted));
		this.AcceptAllGiftButton.gameObject.SetActive(!showDeleteAll);
		this.DeleteAllButton.gameObject.SetActive(showDeleteAll);
		this.AcceptAllGiftButton.interactable = (this._messageList.Count > 0);
		this.DeleteAllButton.interactable = (this._messageList.Count > 0);
	}

	private void CallAcceptAllGift(object sender)
	{
		// Every gift is counted, including gifts on invites and gifts that may not be claimable.
		// Example: 5 monsters against 3 free slots formats the popup body with "2".
		int monsterCount = this.CountMonstersInInbox();
		if (ProgressionManager.Instance.PlayerData.NbRemainingSlot < monsterCount)
		{
			string text = LocalizationManager.Instance.Format("inboxmenu_notenoughunitroom_body", new string[]
			{
				(monsterCount - ProgressionManager.Instance.PlayerData.NbRemainingSlot).ToString()
			});
			MiniShopPopUp miniShopPopUp = PopUpManager.Instance.ShowMiniShop("inboxmenu_notenoughunitroom_title", text, "BoxSlotMiniShop", "NotEnoughSlotInAcceptAll", PopUpManager.EPopUpAnimation.ScaleUp, 0f);
			// Validating the mini-shop runs the slot check again, while declining still goes ahead
			// with accepting everything.
			miniShopPopUp.PopUpValidated += new PopUpGeneric.CallbackHandler(this.CallAcceptAllGift);
			miniShopPopUp.PopUpDeclined += new PopUpGeneric.CallbackHandler(this.AcceptAllGift);
		}
		else
		{
			this.AcceptAllGift(this);
		}
	}

	private void AcceptAllGift(object sender)
	{
		// The VIP level is captured before any claim so that a level gained from the gifts shows a
		// popup, which is given the old level.
		long currentVIPLevel = ProgressionManager.Instance.PlayerData.CurrentVIPLevel;
		// This closes the mini-shop when the call comes from its callbacks, and it runs on every
		// path into this method.
		PopUpManager.Instance.CloseTopPopup();
		bool alliesListFull = false;
		UIComponentManager.Instance.AddFading.FadeFromTo(new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 0f, 0f), 0.5f, null, true, false);
		// First pass: gifts on non-invite messages are claimed, and giftless InviteAccept messages
		// are deleted. Other giftless messages stay.
		foreach (MessageModel current in this._messageList)
		{
			if (current.MsgType != InboxMessageType.InviteRequest && current.Gift != null)
			{
				this.TryClaimGift(current);
			}
			else if (current.MsgType == InboxMessageType.InviteAccept && current.Gift == null)
			{
				InboxManager.Instance.DeleteMessage(current);
			}
		}
		if (ProgressionManager.Instance.PlayerData.CurrentVIPLevel > currentVIPLevel)
		{
			VIPLevelUpPopup vIPLevelUpPopup = PopUpManager.Instance.PushPopup("VIPLevelUpPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as VIPLevelUpPopup;
			vIPLevelUpPopup.InitializeText((int)currentVIPLevel);
		}
		// Second pass: friend room is checked again for each invite, so room can run out part-way
		// and leave the remaining invites unanswered.
		foreach (MessageModel message in this._messageList)
		{
			if (message.MsgType == InboxMessageType.InviteRequest)
			{
				if (FriendManager.Instance.EnoughFriendRoom())
				{
					bool isAlreadyFriend = false;
					// This is read before replying. A sender already in the friend history has the
					// invite gift cleared instead of credited.
					bool inFriendHistoric = FriendManager.Instance.IsInFriendHistoric(message.Sender.objectId);
					if (InboxManager.Instance.ReplyToInvite(message.Sender, true, out isAlreadyFriend, true))
					{
						AnalyticsManager.Instance.TrackDesign("AnswerReceivedInvite", new string[]
						{
							"Confirm",
							"true"
						});
						if (InboxManager.Instance.DeleteMessage(message))
						{
							if (inFriendHistoric)
							{
								message.Gift = null;
							}
							else if (message.Gift != null && message.Gift.Items != null)
							{
								foreach (Valuable valuable in message.Gift.Items)
								{
									OfferManager.Instance.CreditValuable(valuable, true, true);
								}
							}
						}
					}
					// isAlreadyFriend is filled in by ReplyToInvite. When it is set, the invite message is
					// deleted even if the reply itself returned false.
					if (isAlreadyFriend)
					{
						InboxManager.Instance.DeleteMessage(message);
					}
				}
				else
				{
					alliesListFull = true;
				}
			}
		}
		// When any invite was skipped, the method returns early, so the sound, the save and the
		// quest notification do not run. HandleAlliesFullOkClicked does the refresh, the save and
		// the button update later.
		if (alliesListFull)
		{
			this.RefreshMessageList(null);
			this._alliesFullPrompted = true;
			AlliesListFullPopUp alliesListFullPopUp = PopUpManager.Instance.PushPopup("AlliesListFullPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as AlliesListFullPopUp;
			alliesListFullPopUp.Configure(new PopUpGeneric.CallbackHandler(this.HandleAlliesFullOkClicked), new PopUpGeneric.CallbackHandler(this.HandleAlliesFullGotoAllies), "inboxmessage_nomorefriendroom_title", "inboxmenu_acceptallgift_friendsnotadded_body");
			return;
		}
		SoundManager.instance.PlaySound("Sound/SoundFX/sell_item", 1f, 1f, 0f);
		this.RefreshMessageList(null);
		if (this._messageList.Count == 0)
		{
			this._noMessagePanelText.LocalizedText = "inboxmenu_allmessageclaimed";
		}
		// Progress is saved only past InboxMenuRail and outside the fusion tutorial rail.
		if (TutorialManager.Instance.StateIsHigherThan(TutorialStep.InboxMenuRail) && !TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
		{
			ProgressionManager.Instance.SaveProgressionToDisk(false);
		}
		this.UpdateButtonStatus();
		ProgressionManager.Instance.PlayerData.NotifyQuestCompletion();
	}

	/// <summary>
	/// Repeats the tail of AcceptAllGift, without the sound or the quest notification.
	/// </summary>
	private void HandleAlliesFullOkClicked(object sender)
	{
		this.RefreshMessageList(null);
		if (this._messageList.Count == 0)
		{
			this._noMessagePanelText.LocalizedText = "inboxmenu_allmessageclaimed";
		}
		if (TutorialManager.Instance.StateIsHigherThan(TutorialStep.InboxMenuRail) && !TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
		{
			ProgressionManager.Instance.SaveProgressionToDisk(false);
		}
		this.UpdateButtonStatus();
	}

	private void HandleAlliesFullGotoAllies(object sender)
	{
		MenuManager.Instance.GotoMenu("FriendMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
	}

	/// <summary>
	/// Counts monster entries, not their Amount. Example: items [Monster, Gold, Monster] add 2.
	/// </summary>
	private int CountMonstersInInbox()
	{
		int monsterCount = 0;
		for (int i = 0; i < this._messageList.Count; i++)
		{
			Gift gift = this._messageList[i].Gift;
			if (gift != null && gift.Items != null)
			{
				for (int j = 0; j < gift.Items.Count; j++)
				{
					if (gift.Items[j].ItemType == ValuableType.Monster)
					{
						monsterCount++;
					}
				}
			}
		}
		return monsterCount;
	}

	/// <summary>
	/// Returns true whenever the gift is claimable, even if DeleteMessage fails and nothing is
	/// credited. Items are credited only after deletion succeeds, and non-monster items are also
	/// tracked as resource credits under the message title.
	/// </summary>
	private bool TryClaimGift(MessageModel msg)
	{
		if (msg.Gift != null && msg.Gift.CanClaim())
		{
			if (InboxManager.Instance.DeleteMessage(msg))
			{
				foreach (Valuable current in msg.Gift.Items)
				{
					if (current.ItemType != ValuableType.Monster)
					{
						AnalyticsManager.Instance.TrackResource(TransactionType.Credit, current.ItemString, (long)current.Amount, "InboxGift", msg.Title);
					}
					OfferManager.Instance.CreditValuable(current, true, true);
				}
			}
			return true;
		}
		return false;
	}

	private void OnDestroy()
	{
		// Mailboxes are saved before the sub-header object is destroyed.
		InboxManager.Instance.SaveMailBoxes();
		if (this._subHeader != null)
		{
			UnityEngine.Object.Destroy(this._subHeader);
			this._subHeader = null;
		}
	}

	private bool _firstUpdate = true;

	private void InboxSyncComplete(object sender, EventArgs e)
	{
		// When the sync was skipped in Start, this is passed null.
		PopUpManager.Instance.ClosePopup(this._syncLoadingPopUp);
		this.RefreshMessageList(null);
		this.updateReadystate(true);
	}

	public void RefreshMessageList(object sender)
	{
		// Pending invites are cleaned before the inbox is read, so the comparison sees the cleaned
		// list.
		ProgressionManager.Instance.CleanPendingInvites();
		List<MessageModel> inbox = InboxManager.Instance.GetInbox();
		List<GameObject> list = new List<GameObject>();
		// Item objects are rebuilt only when the contents differ. Otherwise the existing items
		// stay and list stays empty.
		if (this.CheckIfMessageListDifferent(this._messageList, inbox))
		{
			this._messageList = inbox;
			foreach (MessageModel current in this._messageList)
			{
				GameObject gameObject = InboxMessageItem.Instantiate(current, this).gameObject;
				gameObject.name = "InboxMenuItem";
				list.Add(gameObject);
			}
			this.ChangeList(list, MenuListScript.ChangeListAnim.None, false);
		}
		this.RefreshSubHeader();
		// Whenever the inbox is empty, list holds no objects on either path, so this clears the
		// grid with a swipe.
		if (this._messageList.Count == 0)
		{
			this.ChangeList(list, MenuListScript.ChangeListAnim.SwipeToLeft, false);
		}
		this._noMessagePanel.SetActive(this._messageList.Count == 0);
		this.UpdateButtonStatus();
		this.ContentUpdated();
	}

	public void RefreshSubHeader()
	{
		int inviteCount = 0;
		int messageCount = 0;
		for (int i = 0; i < this._messageList.Count; i++)
		{
			if (this._messageList[i].MsgType == InboxMessageType.InviteRequest)
			{
				inviteCount++;
			}
			else
			{
				messageCount++;
			}
		}
		// The count picks the localized string and is also passed as the format argument.
		this.InviteCounter.LocalizedText = string.Format(LocalizationManager.Instance.Localize("inboxmenu_invitescount", inviteCount, false), inviteCount);
		this.MessageCounter.LocalizedText = string.Format(LocalizationManager.Instance.Localize("inboxmenu_messagescount", messageCount, false), messageCount);
	}

	private bool _isATutoPlaying = false;

	/// <summary>
	/// Later calls check three tutorial triggers in priority order and start only the first that
	/// matches. _isATutoPlaying records whether one started, and OnMenuLeaving reads it.
	/// </summary>
	public void ContentUpdated()
	{
		if (this._firstUpdate)
		{
			this._firstUpdate = false;
			return;
		}
		this._isATutoPlaying = true;
		if (TutorialManager.Instance.CheckStarEvoTriggerCondition(true))
		{
			TutorialManager.Instance.StartStarEvoTuto();
		}
		else if (TutorialManager.Instance.CheckCristalGachaTutorialTrigger(true))
		{
			TutorialManager.Instance.StartCristalGachaTutorial();
		}
		else if (TutorialManager.Instance.CheckFriendGachaTutorialTrigger(true))
		{
			TutorialManager.Instance.StartFriendsGachaTutorial();
		}
		else
		{
			this._isATutoPlaying = false;
		}
	}

	public bool CheckIfMessageListDifferent(List<MessageModel> oldList, List<MessageModel> newList)
	{
		// A null list on both sides gets past the first two checks and then throws on oldList.Count.
		// The first call from RefreshMessageList passes a null _messageList with a non-null inbox,
		// which returns true before Count is read.
		if ((oldList == null && newList != null) || (oldList != null && newList == null) || oldList.Count != newList.Count)
		{
			return true;
		}
		// This is a multiset comparison: each item in newList removes one matching entry from a copy
		// of oldList, so order does not matter but duplicate counts do. Example: {A,A,B} against
		// {A,B,B} fails on the second B.
		List<MessageModel> remaining = new List<MessageModel>(oldList);
		foreach (MessageModel current in newList)
		{
			if (!remaining.Remove(current))
			{
				return true;
			}
		}
		return remaining.Count != 0;
	}

	/// <summary>
	/// Called from an item: it removes the message from the cached list and the item object from
	/// the grid, with no new read from the manager.
	/// </summary>
	public void DeleteMessage(MessageModel _message, InboxMessageItem inboxMessageItem)
	{
		this._messageList.Remove(_message);
		inboxMessageItem.gameObject.SetActive(false);
		inboxMessageItem.gameObject.SetActive(false);
		this._itemGOList.Remove(inboxMessageItem.gameObject);
		UnityEngine.Object.Destroy(inboxMessageItem.gameObject);
		if (this._messageList.Count == 0)
		{
			// Removing the last message swaps the list with a swipe. Otherwise only the grid size
			// is recomputed.
			this.ChangeList(this._itemGOList, MenuListScript.ChangeListAnim.SwipeToLeft, false);
		}
		else
		{
			this.UpdateGridSize(0);
		}
		this._noMessagePanel.SetActive(this._messageList.Count == 0);
		this.RefreshSubHeader();
		this.UpdateButtonStatus();
		this.ContentUpdated();
	}

	private LoadingPopUp _syncLoadingPopUp;

	public override void OnMenuLeaving()
	{
		// A non-empty outbox is synced before enlist rewards unless a tutorial was started.
		// CloseSyncPopup then closes all popups and gives the rewards, so both branches give them.
		if (InboxManager.Instance.OutBox.Messages.Count > 0 && !this._isATutoPlaying)
		{
			(PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp).Configure("synchronization_info");
			InboxManager.Instance.SyncInboxes(new EventHandler(this.CloseSyncPopup), true);
		}
		else
		{
			InnMenuScript.GiveEnlistRewards();
		}
	}

	private void CloseSyncPopup(object sender, EventArgs e)
	{
		PopUpManager.Instance.CloseAllPopUps();
		InnMenuScript.GiveEnlistRewards();
	}
}
