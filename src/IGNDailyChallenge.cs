/*
 * Daily-challenge notification: Start plays the opening sound, raises NotificationOpened and, if
 * the button is unassigned, finds the button and both texts by child path. SetUpNotification fills
 * title and body from keys built from the challenge id, for example id 7 gives
 * daily_challenge_7_title, and SkipNotification hurries the manager's slide-out.
 */
using UnityEngine;
using UnityEngine.UI;


public class IGNDailyChallenge : InGameNotifcationGeneric
{

	[SerializeField] private LocalizedTextField _title;
	[SerializeField] private LocalizedTextField _body;
	[SerializeField] private Button _bigButton;

	void Start ()
	{
		OnNotificationOpened ();
		ResolveComponents ();
	}

	private void ResolveComponents()
	{
		if (_bigButton == null) {
			_bigButton = Utils.FindComponent<Button> (gameObject, "BigButton");
			_title = Utils.FindComponent<LocalizedTextField> (gameObject, "BigButton/Title");
			_body = Utils.FindComponent<LocalizedTextField> (gameObject, "BigButton/Body");
		}
	}

	public void SkipNotification()
	{
		InGameNotificationsManager.Instance.CompleteTweenOfActiveNotification ();
	}

	override internal void SetUpNotification(DailyChallenge dc)
	{
		_title.text = LocalizationManager.Instance.Localize("daily_challenge_prefix_notification") + ": " + LocalizationManager.Instance.Localize("daily_challenge_" + dc.Id + "_title");
		// The localized body is a format string whose first placeholder receives dc.Goal.
		_body.text = string.Format(LocalizationManager.Instance.Localize("daily_challenge_" + dc.Id + "_body"), dc.Goal);
		BestFitStaticFont.UpdateFontSizes (gameObject);
	}
}
