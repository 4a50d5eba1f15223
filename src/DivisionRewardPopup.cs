/*
 * Shows the season reward of one PvP division, with spinning rays and fireworks once the opening
 * animation ends. Configure must run first. It finds the rays, sets the opening sound, shows the
 * same league image in both image slots and fills in the name and gift caption.
 */
using UnityEngine;
using UnityEngine.UI;

class DivisionRewardPopup : PopUpGeneric
{
	#region Attributes
	
	private Image _ray1;
	private Image _ray2;
	private Image _ray3;

	public ContentImage DivisionImage1;
	public ContentImage DivisionImage2;
	public Text DivisionText;
	public Text SeasonsRewardText;
	
	#endregion
	
	#region public

    long idx = 0L;

    
	#endregion
	
	#region Start / Update
	
	public DivisionRewardPopup() : base()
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
		// Nothing rotates until Configure has found the rays.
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
		LootFactory.Instance.DoFireWorks(true);
    }

    internal void Configure(int divIndex)
	{
		_ray1 = Utils.FindComponent<Image>(gameObject, "Ray1");
        _ray2 = Utils.FindComponent<Image>(gameObject, "Ray2");
        _ray3 = Utils.FindComponent<Image>(gameObject, "Ray3");

        OpeningSound = "level_up_jingle";
		DivisionImage1.ImagePath = "PvP/league_" + divIndex + ".png";
		DivisionImage2.ImagePath = "PvP/league_" + divIndex + ".png";
		DivisionText.text = LocalizationManager.Instance.Localize("league_" + divIndex);
		// divIndex indexes the configured PvP leagues directly and must be in range.
		SeasonsRewardText.text = GlobalGameConfigManager.Instance.GameConfig.PvPLeagues[divIndex].LeagueGift.GiftContentCaption;
		// Font sizes are refitted after all texts are set, and then the pop-up is marked ready.
		BestFitStaticFont.UpdateFontSizes(gameObject);
		updateReadystate(true);
	}

    
}
