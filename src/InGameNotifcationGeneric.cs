/*
 * Base for in-game notifications: opening plays the clip under Sound/SoundFX/ when OpeningSound is
 * non-empty and raises NotificationOpened, while Close raises NotificationClosed only once until
 * the next opening resets the flag.
 */
using UnityEngine;

public class InGameNotifcationGeneric : MonoBehaviour
{

	public string OpeningSound = "ign_standard_daily_challenge";

	public delegate void CallbackHandler(object sender);
	public event CallbackHandler NotificationOpened;
	public event CallbackHandler NotificationClosed;

	private bool _closed = false;

	virtual public void OnNotificationOpened()
	{
		_closed = false;
		if (!string.IsNullOrEmpty(OpeningSound)) {
			SoundManager.instance.PlaySound ("Sound/SoundFX/" + OpeningSound, 1f, 1f, 0f);
		}
		if (NotificationOpened != null) {
			NotificationOpened (this);
		}
	}

	protected void OnNotificationClosed()
	{
		_closed = true;
		if (NotificationClosed != null) {
			NotificationClosed (this);
		}
	}

	public void Close()
	{
		if (!_closed) {
			OnNotificationClosed ();
		}
	}

	/// <summary>
	/// Matches the CallbackHandler signature, so it can be subscribed directly to an event.
	/// </summary>
	public void Close(object sender)
	{
		Close ();
	}

	virtual internal void SetUpNotification(DailyChallenge dc)
	{

	}

}
