/// <summary>
/// Tells the player they are out of fight tokens, filling localized texts with the player's maximum
/// token count. Both buttons end by reporting the popup declined and then closed; the action button
/// can first push a VIP popup.
/// </summary>
public class NoMoreFightTokensPopup : PopUpGeneric
{
	[UnityEngine.SerializeField]
	private LocalizedTextField _description;

	[UnityEngine.SerializeField]
	private UnityEngine.UI.Text _advertisement;

	[UnityEngine.SerializeField]
	private UnityEngine.UI.Button _actionButton;

	[UnityEngine.SerializeField]
	private UnityEngine.UI.Button _closeButton;

	private new bool _destroyed;

	public override bool NeedScalePreviousPopUps => true;

	private void Start()
	{
		_actionButton.onClick.AddListener(ValidateAction);
		_closeButton.onClick.AddListener(QuitAction);
		_description.text = LocalizationManager.Instance.Format("pvp_notenoughfighttokenspopup_description", ProgressionManager.Instance.PlayerProgression.MaxFightTokens.ToString());
		_advertisement.text = LocalizationManager.Instance.Localize("pvp_notenoughfighttokenspopup_ad");
		// Marks the popup ready only after both listeners and texts are set.
		updateReadystate(ready: true);
	}

	public void QuitAction()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
	}

	public void ValidateAction()
	{
		VIPLevel[] vIPLevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;
		// A null or empty VIP level list sends the action down the same path as the close button.
		if (vIPLevels != null && vIPLevels.Length != 0)
		{
			(PopUpManager.Instance.PushPopup("VIPLowStatusPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as VIPLowStatusPopUp).Configure();
			// The VIP popup is pushed before this one reports declined and closed.
			OnPopUpDeclined();
			OnPopUpClosed();
		}
		else
		{
			QuitAction();
		}
	}
}
