/*
 * Shows the newly unlocked difficulty with three spinning ray images. InitializeText fills the
 * texts and marks the pop-up ready, and Update rotates the rays found in Start every frame.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class DifficultyUnlockedPopupScript : PopUpGeneric
{
	#region Attributes
	
	private Image _ray1;
	private Image _ray2;
	private Image _ray3;
	public Text Body1;
	public Text Body2;
	public Text Difficulty;

	
	#endregion
	
	public override bool NeedScalePreviousPopUps
	{
		get { return false; }
	}
	#region public

	long idx = 0L;

	#endregion

	#region Start / Update

	public DifficultyUnlockedPopupScript()
		: base()
	{
		_isReady = false;
	}

	void Start()
	{
		_ray1 = Utils.FindComponent<Image>(gameObject, "Ray1");
		_ray2 = Utils.FindComponent<Image>(gameObject, "Ray2");
		_ray3 = Utils.FindComponent<Image>(gameObject, "Ray3");
	}

	void Update()
	{
		// Each ray turns clockwise at its own rate: about 2.5, 5.8 and 8.3 degrees per second.
		_ray1.transform.localEulerAngles += new Vector3(0, 0, -Time.deltaTime * 2.50f);
		_ray2.transform.localEulerAngles += new Vector3(0, 0, -Time.deltaTime * 2.321f * 2.5f);
		_ray3.transform.localEulerAngles += new Vector3(0, 0, -Time.deltaTime * 3.321f * 2.5f);
	}

	#endregion

	public void OkAction()
	{
		OnPopUpValidated();
		OnPopUpClosed();
	}

    public void InitializeText()
	{
		Body1.text = LocalizationManager.Instance.Localize("difficulty_unlocked_body1");
		Body2.text = LocalizationManager.Instance.Localize("difficulty_unlocked_body2");

		// The unlocked-difficulty value is used directly as an index into the configured
		// difficulty modes and in the mode_ localization key.
		int index = (int)(long)ProgressionManager.Instance.PlayerData.UnlockedDifficulties;
		
		Difficulty diff = GlobalGameConfigManager.Instance.GameConfig.DifficultyModes[index];

        this.Difficulty.text = LocalizationManager.Instance.Localize("mode_" + index);
        this.Difficulty.color = Utils.ParseColor(diff.color);
		updateReadystate(true);
	}

    public override void OnPopUpOpened()
    {
        // Activity is declared for 5 seconds before the base opening runs.
        FrameRateController.Instance.DeclareActivity(5.0f);
        base.OnPopUpOpened();
    }
}
