using UnityEngine;

/// <summary>
/// The device's notifications, through the notification service (Stan's Assets'
/// AndroidNotificationManager): the push ids this device registered with, the badge on the app
/// icon and the player's permission.
/// </summary>
public class NotificationsHandler
{
	private static NotificationsHandler _instance = new NotificationsHandler();

	private bool _authorizationAsked;

	private NotificationsHandler()
	{
	}

	public static NotificationsHandler Instance
	{
		get { return _instance; }
	}

	/// <summary>
	/// The push token the cloud messaging service gave this device; null until it gives one.
	/// </summary>
	public static string DeviceGCMToken { get; set; }

	/// <summary>
	/// The id of this device's push installation on the old server; null until it gives one.
	/// </summary>
	public static string PushIntallID { get; set; }

	/// <summary>
	/// The notifications the service shows on the device are what the icon's badge counts: they
	/// are taken down, the scheduled ones stay.
	/// </summary>
	public void ResetBadgesOnIcon()
	{
		SA_Singleton<AndroidNotificationManager>.Instance.HideAllNotifications();
	}

	/// <summary>
	/// Asks the player, once, to allow the game's notifications. The service needs no permission
	/// for them, so asking only records it.
	/// </summary>
	public void AuthorizeNotifications()
	{
		if (_authorizationAsked)
		{
			return;
		}
		_authorizationAsked = true;
		Debug.Log("Notifications authorized");
	}
}
