/*
 * Shows the enlist-friends reward screen. Start fills every label once from the game config and
 * the saved count of enlisted players, and tints each reward tier that the count already reaches.
 * Configure marks the popup ready and returns it, so it can be chained after it is pushed. The
 * buttons share the player's ally code on Facebook or Twitter, log an analytics event, or open the
 * prize monster and the explanation popups on top.
 */
using UnityEngine;
using UnityEngine.UI;
using Facebook.Unity;
using UnityEngine.Events;



public class EnlistPopup : PopUpGeneric {

	public ContentImage UnitImage;
	
	public Text[] NeededTexts;
	public Text[] RewardTexts;
	public Image[] RewardBGs;
	public Text EnlistedCountText;
	
	public Button _facebook;
	public Button _twitter;
	
	// Use this for initialization
	void Start () {
		_facebook.onClick.AddListener(HandleShareOnFacebook);
		_twitter.onClick.AddListener(HandleShareOnTwitter);
		
		// The image stays hidden while the texture loads; ActivateOnLoaded has it switched on once
		// the load finishes.
		UnitImage.enabled = false;
		UnitImage.ActivateOnLoaded = true;
		UnitImage.LoadImage(Utils.MonterTextureFromId(GlobalGameConfigManager.Instance.GameConfig.EnlistUnitPrize.MonsterId));
		
		// Each reward line joins a config number, a newline and a "$" plural token into one
		// string, and that string goes to Localize.
		RewardTexts[0].text = LocalizationManager.Instance.Localize(GlobalGameConfigManager.Instance.GameConfig.EnlistNumPotions + "\n$FireBottle_plural");
		RewardTexts[1].text = LocalizationManager.Instance.Localize(GlobalGameConfigManager.Instance.GameConfig.EnlistHCPrize1 + "\n$Diamond_plural");
		RewardTexts[2].text = LocalizationManager.Instance.Localize(GlobalGameConfigManager.Instance.GameConfig.EnlistHCPrize2 + "\n$Diamond_plural");
		RewardTexts[3].text = LocalizationManager.Instance.Localize(GlobalGameConfigManager.Instance.GameConfig.EnlistUnitPrize.MonsterId);
		
		int enlistedCount = ProgressionManager.Instance.PlayerData.EnlistedPlayers.Count;
		
		// A count of 0 or 1 picks the singular key and larger counts pick the plural one; the
		// chosen text is then a format pattern that takes the count.
		string monsterCode = LocalizationManager.Instance.Localize(enlistedCount <= 1 ? "enlist_count" : "enlist_count_plural");
		EnlistedCountText.text = string.Format(monsterCode, enlistedCount);
		
		FriendManager.Instance.UpdateEnlistedFriendSeenNumber(enlistedCount);
		
		// The loop assumes that NeededTexts, RewardBGs and EnlistedNeededForRewardLevel each hold
		// at least four entries.
		for(int i = 0; i < 4; ++i)
		{
			int neededForReward = GlobalGameConfigManager.Instance.GameConfig.EnlistedNeededForRewardLevel[i];
			NeededTexts[i].text = neededForReward.ToString();
			// A tier is tinted green once it is reached. For example, with 5 enlisted players a
			// tier that needs 3 turns green, and a tier that needs 8 stays white.
			RewardBGs[i].color = (enlistedCount < neededForReward) ? Color.white : new Color(0.81f, 1, 0.66f);
		}
	}
	
	// Update is called once per frame
	void Update () {
	}
	
	public EnlistPopup Configure()
	{
		updateReadystate(true);
		return this;
	}
	
	public void QuitAction()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
	}
	
	public void HandleShareOnFacebook()
	{
		string linkUrl      = LocalizationManager.Instance.Localize("facebook_shareallycode_link");
		string name         = LocalizationManager.Instance.Localize("facebook_shareallycode_caption");
		string shareCaption = LocalizationManager.Instance.Localize("facebook_shareallycode_caption");
		// The name and caption fields both use the same caption key. The description is formatted
		// with the ally code as it is displayed to the player.
		string descript     = LocalizationManager.Instance.Format("facebook_shareallycode_description", FriendMenuScript.GenerateAllyCodeFromString(ProgressionManager.Instance.PlayerProgression.AllyCode));
		string picture      = LocalizationManager.Instance.Localize("facebook_shareallycode_picture");
		
		string url = LocalizationManager.Instance.Localize("facebook_redirct_url");
		
		SocialUtils.ShareToFacebook(linkUrl, name, shareCaption, descript, picture, url);
		AnalyticsManager.Instance.TrackDesign("FBShareAllyInvite");
	}
	
	public void HandleShareOnTwitter()
	{
		string message      = LocalizationManager.Instance.Format("twitter_shareallycode_description", FriendMenuScript.GenerateAllyCodeFromString(ProgressionManager.Instance.PlayerProgression.AllyCode));
		AnalyticsManager.Instance.TrackDesign("TwitterShareAllyInvite");
		SocialUtils.ShareToTwitter(message);
	}

	public void CheckOutMonster()
	{
		// The "as" cast returns null if the pushed popup is not a MonsterPopUp, and then the next
		// line throws.
		MonsterPopUp mp = PopUpManager.Instance.PushPopup("MonsterPopUp") as MonsterPopUp;
		mp.Configure(new PlayerMonster(GlobalGameConfigManager.Instance.GameConfig.EnlistUnitPrize));
	}
	
	public void ShowExplanation()
	{
		EnlistExplanationPopUp explanationPopup = PopUpManager.Instance.PushPopup("EnlistExplanationPopUp") as EnlistExplanationPopUp;
		explanationPopup.Configure();
	}
}
