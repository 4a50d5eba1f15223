/*
 * Routes deep-link strings to in-game destinations. External URLs open in the browser. "Offer:",
 * "Code:" and "MonsterCard:" links show popups. Slash-separated paths such as
 * "CampaignMenu/Events" are checked by LinkIsContextValid and then handed to MenuManager. Links
 * that arrive while the loaded level is not "Game" are parked in dlOnStandBy until
 * ExecuteStandByLinkers replays them. Event links first trigger an event sync and re-enter
 * TravelTo through OnEventsSyncComplete, and campaign or event targets may load data
 * asynchronously and navigate from callbacks.
 */
using UnityEngine;
using System.Collections.Generic;

public class DeepLinkManager
{
	/// <summary>
	/// Fallback passed to ExecuteStandByLinkers. It is invoked once when no link runs or
	/// LinkIsContextValid rejects the link, and then cleared. Branches that start their own
	/// navigation clear it so that it doesn't also fire.
	/// </summary>
	private Utils.CallbackHandler _noDeepLinkToExecute;
	/// <summary>
	/// Set while an event link waits for the event sync. It makes the re-entrant TravelTo call skip
	/// the sync branch.
	/// </summary>
	private bool _isCheckingEvents = false;
	/// <summary>
	/// Event link held across the sync. While it is non-empty, other path links passed to TravelTo
	/// are dropped.
	/// </summary>
	private string _eventsCallBackDL = null;
	/// <summary>
	/// Full link replayed by OnEventStarted once the player starts an event from EventBeginPopUp.
	/// </summary>
	private string _popUpCallBackData = null;
	
	/// <summary>
	/// Link received outside the "Game" level, waiting for ExecuteStandByLinkers.
	/// </summary>
	public static string dlOnStandBy = null;
	
	/// <summary>
	/// The first path segment must be one of these, or LinkIsContextValid rejects the link.
	/// </summary>
	public List<string> validLinks = new List<string> {"InnMenu", "InboxMenu", "ChallengeMenu", "CampaignMenu", "CampaignDetailMenu", "MonsterMenu", "TeamMenu", "XpFuseMenu", "EvoMenu", "SellMenu", "BestiaryMenu", "ShopMenu", "SummonMenu", "MiscMenu", "PVP"};
	
	// Singleton stuff down here
	private static DeepLinkManager _instance = new DeepLinkManager();
	
	private DeepLinkManager() {}
	
	public static DeepLinkManager Instance 
	{
		get
		{
			return _instance;
		}
	}
	
	
	public void ResetForReboot()
	{
		_noDeepLinkToExecute = null;
		dlOnStandBy = null;
		_isCheckingEvents = false;
		_eventsCallBackDL = null;
		_popUpCallBackData = null;
	}
	
	/// <summary>
	/// StringCheckPart matches "Offer:" case-insensitively anywhere in the string and requires
	/// exactly one occurrence. Replace then strips that text to leave the id, so "Offer:starter"
	/// gives "starter". Non-offer links return null.
	/// </summary>
	public Offer ParseOffer(string offerLink)
	{
		if(StringCheckPart(offerLink, "Offer:") == 1)
		{
			string offerId = offerLink.Replace("Offer:", string.Empty);
			return OfferManager.Instance.GetOfferById(offerId);
		}
		
		return null;
	}
	
	public void TravelTo(string dl, MenuManager.EMenuAnimation anim = MenuManager.EMenuAnimation.OLDLEFTNEWUP)
	{
		if(dl == null)
		{
			return;
		}
		
		// A URL is opened externally, and the game then also moves to InnMenu.
		if(IsTheStringAURL(dl))
		{
			ExecuteExternalTravel(dl);
			TravelTo("InnMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
		}
		else if (Application.loadedLevelName == "Game")
		{
			// Clearing here marks a link replayed by ExecuteStandByLinkers as consumed.
			dlOnStandBy = null;
			
			if(StringCheckPart(dl, "Offer:") == 1)
			{
				// Offer links do nothing unless the server enables IAP and the store is ready.
				// Otherwise the shop opens and the offer popup is shown over it.
				if(UpdateManager.GetLocalRegistry().ServerBootData.version.IAPEnabled && InAppManager.Instance.IAPReady)
				{
					string offerId = dl.Replace("Offer:", string.Empty);
					TravelTo("ShopMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
					PopUpManager.Instance.ShowOffer(OfferManager.Instance.GetOfferById(offerId), 
					                        PopUpManager.EPopUpAnimation.ScaleUp, 0f, "DeepLink");
				}
			}
			else if (StringCheckPart(dl, "Code:") == 1)
			{
				string code = dl.Replace("Code:", string.Empty);
				RedeemCodePopUp popup = PopUpManager.Instance.PushPopup("RedeemCodePopUp", 0f) as RedeemCodePopUp;
				// Codes are upper-cased before filling the redeem popup, so "abc12" is shown as
				// "ABC12".
				popup.Configure(code.ToUpper());
			}
			else if (StringCheckPart(dl, "MonsterCard:") == 1)
			{
				string monsterId = dl.Replace("MonsterCard:", string.Empty);
				// The card is previewed from a PlayerMonster built from the id with fixed
				// arguments.
				PlayerMonster monster = new PlayerMonster(monsterId, 0, 1, 0, MonsterStarGrowthModel.HPAndDP);
				MonsterPopUp popup = PopUpManager.Instance.PushPopup("MonsterPopUp", 0f) as MonsterPopUp;
				popup.Configure(monster);
				popup.gameObject.name = "MonsterPopUp";
			}
			else
			{
				// Path links are split on '/': "CampaignDetailMenu/Campaigns/d12" gives three
				// segments, and the second one selects the Events branch below.
				string[] links = dl.Split('/');
				// On the first pass of an event link, the link is remembered and events are synced
				// if needed. OnEventsSyncComplete then calls TravelTo again, and because
				// _isCheckingEvents is now true, that call reaches the else branch.
				if(!_isCheckingEvents && links.Length > 1 && links[1] == "Events")
				{
					this._eventsCallBackDL = dl;
					_isCheckingEvents = true;
					if(CampaignsDefinitionManager.Instance.EventsNeedSync())
					{
						UpdateManager.Instance.CheckUpdateInGame(false, false, OnEventsSyncComplete);
					}
					else
					{
						OnEventsSyncComplete();
					}
				}
				else
				{
					// A non-empty _eventsCallBackDL means a sync is still pending, so this link is
					// ignored.
					if(string.IsNullOrEmpty(_eventsCallBackDL))
					{
						// LinkIsContextValid may itself navigate or start async loads. Only a true
						// result leads to the routing below.
						if(LinkIsContextValid(links))
						{
							if(links.Length > 0)
							{
								if(links[0] == "PVP")
								{
									OpenPvP();
								}
								else
								{
									dlOnStandBy = null;
									// Navigation ends the event flow, so the flag is reset for the
									// next event link.
									_isCheckingEvents = false;
									
									MenuManager.Instance.GoToMenuByDeepLink(links, anim);
								}
							}
						}
						else if(_noDeepLinkToExecute != null)
						{
							_noDeepLinkToExecute(this);
							_noDeepLinkToExecute = null;
						}
					}
				}
			}
		}
		else
		{
			// Outside the "Game" level the link is only stored, and ThereIsADeepLinkToProcess
			// reports it.
			dlOnStandBy = dl;
		}
	}
	
	/// <summary>
	/// Isolated players and players still in the tutorial get nothing. Otherwise PvP opens only if
	/// the server enables it, the level minimum is met and enough monsters are owned; the first
	/// failed check shows a message popup.
	/// </summary>
	void OpenPvP ()
	{
		ConfigRegistry localRegistry = UpdateManager.GetLocalRegistry();
		
		if (ProgressionManager.Instance.PlayerProgression.Isolated || 
		    !TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
		{
			dlOnStandBy = null;
			_isCheckingEvents = false;
			return;
		}
		
		if(!localRegistry.ServerBootData.version.PvPEnabled)
		{
			// show pop up informing pvp is not enabled
			PopUpManager.Instance.ShowMessage("pvp_notavailable_title", "pvp_notavailable_body", "ok_button");
		}
		else if(ProgressionManager.Instance.PlayerProgression.XpLevel < GlobalGameConfigManager.Instance.GameConfig.MinPvPLevel)
		{
			// show pop up informing you cant enter
			PopUpManager.Instance.ShowMessage("pvp_cantenterpvplevel_title", 
			                                  LocalizationManager.Instance.Format("pvp_cantenterpvplevel_body", GlobalGameConfigManager.Instance.GameConfig.MinPvPLevel.ToString()),
			                                  "ok_button");
		}
		else if(!ProgressionManager.Instance.HasEnoughMonstersToEnterPVP())
		{
			// show pop up informing you need more monsters to enter
			PopUpManager.Instance.ShowMessage("pvp_cantenterpvpmonster_title", "pvp_cantenterpvpmonster_body", "ok_button");
		}
		else
		{
			// great lets open the pvp menu
			PvPManager.Instance.OpenPvPHomeMenu();
		}
	}
	
	void OnEventsSyncComplete(object sender = null)
	{
		if(!string.IsNullOrEmpty(_eventsCallBackDL))
		{
			string linkToGo = _eventsCallBackDL;
			// The field is cleared before re-entering TravelTo, which treats a non-empty value as
			// a pending sync and would otherwise drop the link.
			_eventsCallBackDL = null;
			TravelTo(linkToGo);
		}	
	}
	
	/// <summary>
	/// Returns true only when TravelTo should route the link through MenuManager itself. False
	/// covers both rejection and links handled here, such as loading a dungeon or opening the
	/// events menu. If false is returned while _noDeepLinkToExecute is still set, TravelTo runs
	/// that fallback.
	/// </summary>
	private bool LinkIsContextValid(string[] link)
	{
		if( validLinks.IndexOf(link[0]) == -1)
		{
			return false;
		}
		
		List<ChapterProgression> progressions =  ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression();
		int linkLength = link.Length;
		
		if(link[0] == "CampaignDetailMenu")
		{
			// With no dungeon id, the target is the last chapter, the last campaign in it, and a
			// dungeon index equal to the progressed dungeon count minus one. For example, two
			// chapters, three campaigns and four dungeons give chapter 1, campaign 2 and dungeon
			// 3.
			if(linkLength == 2 && link[1] == "Campaigns")
			{
				int chapterIndex = -1;
				int campaignIndex = -1;
				int dungeonCount = -1;
				
				chapterIndex = progressions.Count -1;
				ChapterProgression prog = progressions[ chapterIndex ];
				campaignIndex = prog.Campaigns.Count -1;
				CampaignProgression campaignProg = prog.Campaigns[ campaignIndex ];
				dungeonCount = campaignProg.Dungeons.Count -1;
				
				CampaignDefinition camp = 
					CampaignsDefinitionManager.Instance.AllChapters[chapterIndex].Campaigns[campaignIndex];
				
				CampaignsDefinitionManager.Instance.LoadCampaign(camp);
				_noDeepLinkToExecute = null;
				CampaignsDefinitionManager.Instance.LoadDungeon(camp.Dungeons[dungeonCount].Id,
				                                                camp, DungeonLoaded);
				// Navigation happens later in DungeonLoaded, so returning false keeps TravelTo
				// from routing.
				return false;
				
			}
			else if (linkLength > 2 && link[1] == "Campaigns")
			{
				CampaignDefinition camp = CampaignsDefinitionManager.Instance.StoryCampaigns.GetCampaignByDungeonID(link[2]);
				if(camp != null)
				{
					// A locked campaign returns false with the fallback still set, so TravelTo
					// invokes the fallback.
					if(ProgressionManager.Instance.PlayerData.IsCampaignUnlocked(camp.Id, ProgressionManager.Instance.PlayerData.SelectedDifficulty))
					{
						CampaignsDefinitionManager.Instance.LoadCampaign(camp);
						_noDeepLinkToExecute = null;
						CampaignsDefinitionManager.Instance.LoadDungeon(link[2], camp, DungeonLoaded);
					}
					return false;
				}
				return false;
			}
			// Event
			else if (linkLength > 2 && link[1] == "Events")
			{
				EventDefinition eventDef = CampaignsDefinitionManager.Instance.GetEventByID(link[2]);
				if(eventDef != null)
				{
					//if event progression is registered and the event is still running load the event
					EventProgression eventProg = ProgressionManager.Instance.PlayerData.GetEventProgression(eventDef.Id, false);
					if(eventProg != null)
					{
						// Running events, and timed events whose time is not over for this
						// progression, load the campaign and let TravelTo route the original link.
						if(eventDef.CurrentlyActive() || (eventDef.HoursToComplete > 0 && eventProg != null && !eventProg.IsTimeOver(eventDef)))
						{
							CampaignsDefinitionManager.Instance.LoadCampaign(eventDef);
							_noDeepLinkToExecute = null;
							return true;
						}
						else
						{
							// the event is over so go to the events menu.
							TravelTo("CampaignMenu/Events");
							return false;
						}
					}
					else
					{
						// event not started so go to the events menu and then start the event
						_noDeepLinkToExecute = null;
						// With no progression yet, the events menu is shown and then the player is
						// offered the chance to start the event. OnEventStarted replays the joined
						// link afterwards.
						TravelTo("CampaignMenu/Events");
						_popUpCallBackData = string.Join("/",link);
						EventBeginPopUp popup = PopUpManager.Instance.PushPopup("EventBeginPopUp", 0f) as EventBeginPopUp;
						popup.Configure(eventDef,OnEventStarted);
					}
				}
			}
			return false;
		}
		else if (link[0] == "MonsterMenu")
		{
			// MonsterMenu alone or "MonsterMenu/TeamMenu" is always allowed. Any other submenu,
			// such as "MonsterMenu/EvoMenu", needs the tutorial to be past WaitForEnoughMonsters.
			return !(linkLength>1 && link[1]!="TeamMenu") || TutorialManager.Instance.StateIsHigherThan(TutorialStep.WaitForEnoughMonsters);
		}
		else
		{
			return true;
		}
	}
	
	/// <summary>
	/// Callback for LoadDungeon. It sets a MissionRecord for the loaded dungeon that is not marked
	/// as just cleared, then opens the dungeon's detail page.
	/// </summary>
	private void DungeonLoaded(object sender)
	{
		MissionRecord dungeonMissionRecord = new MissionRecord(0, 0, 0, false, null, 
		                                                       CampaignsDefinitionManager.Instance.CurrentDungeon,
		                                                       null, null, null);
		dungeonMissionRecord.JustBeenCleared = false;
		dungeonMissionRecord.DungeonReturnFlowPassed = false;
		MenuManager.Instance.CurrentMissionRecord = dungeonMissionRecord;
		
		string[] links = new string[] {"CampaignDetailMenu", "Campaigns", CampaignsDefinitionManager.Instance.CurrentDungeon.Id};
		MenuManager.Instance.GoToMenuByDeepLink(links);
	}
	
	public void GotoChapter(ChapterDefinition chapter)
	{
		DungeonDefinition firstDungeon = chapter.Campaigns[0].Dungeons[0];
		MissionRecord dungeonMissionRecord = new MissionRecord(0, 0, 0, false, null, firstDungeon,
		                                                       null, null, null);
		dungeonMissionRecord.JustBeenCleared = false;
		dungeonMissionRecord.DungeonReturnFlowPassed = false;
		MenuManager.Instance.CurrentMissionRecord = dungeonMissionRecord;
		
		// Chapters open the campaign menu, not the detail menu, with the id of their first campaign.
		string[] links = new string[] {"CampaignMenu", "Campaigns", chapter.Campaigns[0].Id};
		MenuManager.Instance.GoToMenuByDeepLink(links);
	}
	
	public void GotoCampaign(CampaignDefinition campaign)
	{
		// Campaigns open on their last dungeon. The second segment is "Events" for EventDefinition
		// instances and "Campaigns" otherwise.
		DungeonDefinition lastDungeon = campaign.Dungeons[campaign.Dungeons.Count-1];
		
		MissionRecord dungeonMissionRecord = new MissionRecord(0, 0, 0, false, null, lastDungeon,
		                                                       null, null, null);
		dungeonMissionRecord.JustBeenCleared = false;
		dungeonMissionRecord.DungeonReturnFlowPassed = false;
		MenuManager.Instance.CurrentMissionRecord = dungeonMissionRecord;
		
		string[] links = new string[] {"CampaignDetailMenu", (campaign is EventDefinition)?"Events":"Campaigns", lastDungeon.Id};
		MenuManager.Instance.GoToMenuByDeepLink(links);
	}
	
	/// <summary>
	/// The caller's isEvent flag alone chooses the Events or Campaigns segment.
	/// </summary>
	public void GotoDungeon(DungeonDefinition dungeon, bool isEvent)
	{
		MissionRecord dungeonMissionRecord = new MissionRecord(0, 0, 0, false, null, dungeon,
		                                                       null, null, null);
		dungeonMissionRecord.JustBeenCleared = false;
		dungeonMissionRecord.DungeonReturnFlowPassed = false;
		
		MenuManager.Instance.CurrentMissionRecord = dungeonMissionRecord;
		
		string[] links = new string[] {"CampaignDetailMenu", (isEvent)?"Events":"Campaigns", dungeon.Id};
		MenuManager.Instance.GoToMenuByDeepLink(links);
	}
	
	/// <summary>
	/// Replaying the saved link runs LinkIsContextValid again, which now follows the
	/// event-progression branch if GetEventProgression returns a record.
	/// </summary>
	void OnEventStarted(object sender)
	{
		EventBeginPopUp popup = sender as EventBeginPopUp;
		ProgressionManager.Instance.SaveProgressionToDisk();
		CampaignsDefinitionManager.Instance.LoadCampaign(popup.EventDef);
		TravelTo(_popUpCallBackData);
		_popUpCallBackData = null;
	}
	
	public bool ThereIsADeepLinkToProcess()
	{
		return !string.IsNullOrEmpty(dlOnStandBy);
	}
	
	/// <summary>
	/// Entry point for parked links. The callback becomes the fallback and fires at once when
	/// nothing is parked; otherwise TravelTo may fire it if the link is rejected.
	/// </summary>
	public void ExecuteStandByLinkers(Utils.CallbackHandler callback = null)
	{
		_noDeepLinkToExecute = callback;
		
		if(!string.IsNullOrEmpty(dlOnStandBy))
		{
			TravelTo(dlOnStandBy);
		}
		else
		{
			if(_noDeepLinkToExecute != null)
			{
				_noDeepLinkToExecute(this);
				_noDeepLinkToExecute = null;
			}
		}	
	}
	
	
	private void ExecuteExternalTravel(string url)
	{
		Application.OpenURL(url);
	}
	
	private bool IsTheStringAURL(string urlString)
	{
		System.Uri uri;
		
		if(System.Uri.TryCreate(urlString, System.UriKind.Absolute, out uri))
		{
			if(uri.Scheme == System.Uri.UriSchemeHttp && StringCheckPart(urlString.ToLower(), "http://") == 1)
			{
				return true;
			}
			else if(uri.Scheme == System.Uri.UriSchemeHttps && StringCheckPart(urlString.ToLower(), "https://") == 1)
			{
				return true;
			}
			else if(uri.Scheme == System.Uri.UriSchemeMailto && StringCheckPart(urlString.ToLower(), "mailto:") == 1)
			{
				return true;
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Counts case-insensitive occurrences of stringToCheck by splitting on it. "Offer:1" split on
	/// "offer:" gives two pieces, so the result is 1; the position of the match is not checked.
	/// </summary>
	private int StringCheckPart(string inputString, string stringToCheck)
	{
		return inputString.ToLower().Split(new string[] { stringToCheck.ToLower() }, System.StringSplitOptions.None).Length - 1;
	}
}
