/*
 * Announces a move to another PvP division, up or down, and for a move up offers to share it on
 * Facebook. Configure must run before display. It finds the rays, hides the parts that do not fit
 * the direction, sets the opening sound, and fills the division image, name and season reward. The
 * rays spin only once found, and the end of the opening animation plays fireworks and a bump only
 * for a move up.
 */
using UnityEngine;
using UnityEngine.UI;

class DivisionChangePopup : PopUpGeneric
{
	#region Attributes
	
	private Image _ray1;
	private Image _ray2;
	private Image _ray3;

	public ContentImage DivisionImage;
	public Text DivisionText;
	public Text UpTitleText;
	public Text DownTitleText;
    public Text SeasonsRewardHeaderText;
	public Text SeasonsRewardText;

    public Button ShareButton;
    private bool _divisionUp = false;
    private int _divisionIndex;

	
	#endregion
	
	#region public

	long idx = 0L;

    public void OnShare()
    {
        string linkToApp = LocalizationManager.Instance.Localize("facebook_divisionup_link");
        // Caption and summary are the same formatted text naming the division; the description
        // carries the player's ally code in generated form.
        string legendSummary = LocalizationManager.Instance.Format("facebook_divisionup_caption", LocalizationManager.Instance.Localize("league_" + _divisionIndex));
        string caption = legendSummary;
        string description = LocalizationManager.Instance.Format("facebook_divisionup_description",FriendMenuScript.GenerateAllyCodeFromString(ProgressionManager.Instance.PlayerProgression.AllyCode));
        // The picture key is itself a format string that receives the division index.
        string imageURL = LocalizationManager.Instance.Format(LocalizationManager.Instance.Localize("facebook_divisionup_picture"), _divisionIndex.ToString());
        string redirectURI = LocalizationManager.Instance.Localize("facebook_redirct_url");
        SocialUtils.ShareToFacebook(linkToApp, caption,legendSummary, description, imageURL, redirectURI);
    }

	#endregion
	
	#region Start / Update
	
	public DivisionChangePopup() : base()
	{
		_isReady = false;
	}

    public override bool NeedScalePreviousPopUps
    {
        get { return false; }
    }

    void Start()
	{
		

	}
	
	void Update()
	{
		// The rays are found in Configure, so until then Update does nothing.
		if (_ray1 != null)
		{
			_ray1.transform.localEulerAngles += new Vector3(0, 0, -Time.deltaTime * 2.50f);
			_ray2.transform.localEulerAngles += new Vector3(0, 0, -Time.deltaTime * 2.321f * 2.5f);
			_ray3.transform.localEulerAngles += new Vector3(0, 0, -Time.deltaTime * 3.321f * 2.5f);
		}
	}
	
	#endregion
	
	public void OkAction()
	{
		OnPopUpValidated();
		OnPopUpClosed();
	}

	public override void OnPopUpOpened()
	{
		FrameRateController.Instance.DeclareActivity(5.0f);
		base.OnPopUpOpened();
		

	}

    public override void OnPopUpAnimationEnded()
    {
        if(_divisionUp)
        {
			LootFactory.Instance.DoFireWorks(true);
            Utils.BumpAnim(DivisionImage.transform, 0);
        }
    }

    internal void Configure(int divIndex, bool up)
	{
		_ray1 = Utils.FindComponent<Image>(gameObject, "Ray1");
		_ray2 = Utils.FindComponent<Image>(gameObject, "Ray2");
		_ray3 = Utils.FindComponent<Image>(gameObject, "Ray3");
        _divisionIndex = divIndex;
        _divisionUp = up;

		// A move down hides the rays, the share button and the up title, and uses a different
		// opening sound; a move up only hides the down title.
		if(!_divisionUp)
		{
			_ray1.gameObject.SetActive(false);
			_ray2.gameObject.SetActive(false);
			_ray3.gameObject.SetActive(false);
			ShareButton.gameObject.SetActive(false);
			UpTitleText.gameObject.SetActive(false);
			OpeningSound = "out_of_hp";
		}
		else
		{
			DownTitleText.gameObject.SetActive(false);
			OpeningSound = "level_up_jingle";
		}

		DivisionImage.ImagePath = "PvP/league_" + divIndex + ".png";
		// The shown rank is one-based: index 0 gives a text starting with #1.
		DivisionText.text = "#" + (divIndex+1) + " - " + LocalizationManager.Instance.Localize("league_" + divIndex);
        SeasonsRewardHeaderText.text = LocalizationManager.Instance.Localize("division_change_popup_reward");
		// divIndex indexes the configured PvP leagues directly, so it must be within their range.
		SeasonsRewardText.text = GlobalGameConfigManager.Instance.GameConfig.PvPLeagues[divIndex].LeagueGift.GiftContentCaption;
		BestFitStaticFont.UpdateFontSizes(gameObject);
		updateReadystate(true);
	}

}
