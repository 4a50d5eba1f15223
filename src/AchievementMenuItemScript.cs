/*
 * Fills one pooled row of the achievement list with its texts, progress counter, checked state,
 * reward preview and star row. The static Instantiate takes a row from PoolManager and calls
 * SetChallenge. SetChallenge reads the player's challenge counters and completion state from
 * ProgressionManager. Because rows come back from the pool, SetChallenge resets the amount label
 * and rebuilds the stars on every call instead of relying on the prefab's state.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class AchievementMenuItemScript : PoolableMonoBehaviour 
{
    public Sprite NotCheked;
    public Sprite ChekedSprite;
    public Color NotChekedColor;
    public Color ChekedColor;

    public Sprite OnStar;
    public Sprite OffStar;
    
    [SerializeField]
    LocalizedTextField _body;
    [SerializeField]
    LocalizedTextField _title;
    [SerializeField]
    Text _progression;
    [SerializeField]
    GameObject _picto;
    [SerializeField]
    Image _chekedSlot;
    
    [SerializeField]
    LocalizedTextField _amount;
    
    [SerializeField]
    Transform _starsHolder;

	void SetChallenge(Achievement achievement, int completedAchievements, int totalAchievements, ChallengeMenuScript menu)
	{
	    // The body string is localized here and then formatted with the goal, so its placeholder
	    // receives achievement.Goal; the title, by contrast, is given the bare key.
	    _body.LocalizedText = string.Format(LocalizationManager.Instance.Localize("achievement_" + achievement.Id + "_body"), achievement.Goal);
        _title.LocalizedText = "achievement_" + achievement.Id + "_title";

	    // Shows the player's current counter for the achievement's signal against its goal, for
	    // example 3/10; this text is hidden below once the achievement is completed.
	    _progression.text = string.Format("{0}/{1}", ProgressionManager.Instance.PlayerData.Challenges.GetValueOfChallengeCounter(achievement.Signal), achievement.Goal);
        BestFitStaticFont.UpdateFontSize(_progression);

        if(ProgressionManager.Instance.PlayerData.Challenges.IsAchievementCompleted(achievement.Id))
        {
            _chekedSlot.sprite = ChekedSprite;
            _chekedSlot.color = ChekedColor;
            _progression.gameObject.SetActive(false);
        }
        else
        {
            _chekedSlot.sprite = NotCheked;
            _chekedSlot.color = NotChekedColor;
            _progression.gameObject.SetActive(true);
        }

	    // Rows are reused from the pool, so the amount label is cleared and hidden first; it stays
	    // hidden when the achievement has no reward.
	    _amount.text = string.Empty;
		_amount.gameObject.SetActive (false);
		if (achievement.Reward != null) 
		{
			gameObject.GetComponent<OfferDisplay>().InitWithValuable(achievement.Reward.Items[0]);
			// Only the first reward item is previewed, and its amount is shown only when it is the
			// single item and its amount is not 1.
			if(achievement.Reward.Items.Count > 1 || achievement.Reward.Items[0].Amount.Value == 1)
			{
				_amount.gameObject.SetActive(false);
			}
			else
			{
				_amount.gameObject.SetActive(true);
				float tmpAmount = (long)achievement.Reward.Items[0].Amount;
				// Amounts of 10000 or more are shortened to thousands: 25000 becomes 25 and then
				// "25K", and 12500 becomes "12.5K"; smaller amounts are printed in full.
				_amount.text = (tmpAmount >= 10000)? (tmpAmount/1000).ToString("#.#") + "K" : achievement.Reward.Items[0].Amount.ToString();
			}
			if(achievement.Reward.Items[0].MonsterValuable == null)
			{
				_picto.transform.localScale = new Vector3(1.2f,1.2f,1f);
				_picto.transform.localPosition = new Vector3(-7f,1f,0f);
			}
		}
	    
        // create stars, after removing those of the row's previous use
	    for (int i = _starsHolder.childCount - 1; i >= 0; i--)
	        Destroy(_starsHolder.GetChild(i).gameObject);
	    // Creates one star per achievement in the group, lighting the first completedAchievements
	    // of them; 2 completed out of 3 gives on, on, off.
	    for (int i = 0; i < totalAchievements; i++)
	    {
            GameObject go = Utils.InstantiatePrefab("ScreenPrefabs/MenuStar");
            Utils.KeepSizeButChangeParent(go.transform, _starsHolder);
	        if (i < completedAchievements)
                go.GetComponent<Image>().sprite = OnStar;
	        else
                go.GetComponent<Image>().sprite = OffStar;
	    }
	}

	public static AchievementMenuItemScript Instantiate(Achievement achievement, int completedAchievements, int totalAchievements, ChallengeMenuScript menu)
	{
		// Takes a row from PoolManager rather than creating a new one, then fills it before
		// returning it.
		AchievementMenuItemScript achievementComponent = PoolManager.Instance.Instantiate("ScreenPrefabs/AchievementMenuItem").GetComponent<AchievementMenuItemScript>();
		achievementComponent.SetChallenge(achievement, completedAchievements, totalAchievements, menu);
		return achievementComponent;
	}

	public override void BeginService()
	{
	    
	}

	public override void EndService()
	{
	   
	}
}
