/*
 * Singleton that queues notification prefabs and shows them one at a time in the slot given to
 * BindToScene, which must be called before the first push. Each push instantiates and configures a
 * prefab, appends it, and animates it only if it is alone in the queue. A shown card slides in,
 * waits 1.5 seconds and slides out, and then DeleteNotification removes and destroys the queue
 * head before animating the next one.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class InGameNotificationsManager {

	private GameObject _notificationSlot;
	public static float AnimationDuration = 0.55f;

	List<GameObject> _notificationsToNotify = new List<GameObject>();

	static InGameNotificationsManager _instance = new InGameNotificationsManager ();

	public static InGameNotificationsManager Instance {
		get {
			return _instance;
		}
	}

	private InGameNotificationsManager ()
	{
	}

	public void BindToScene(GameObject notificationSlot)
	{
		_notificationSlot = notificationSlot;
	}

	public void PushInGameNotification(Achievement achievement)
	{
		var ignA = GameObject.Instantiate (Resources.Load<GameObject> ("IGNPrefabs/IGN_AchievementNotification"));
		ignA.GetComponent<InGameNotifcationGeneric> ().SetUpNotification (achievement);
		_notificationsToNotify.Add (ignA);
		// Later pushes just wait, and DeleteNotification starts them in order.
		if (_notificationsToNotify.Count == 1) {
			AnimateNotification (_notificationsToNotify [0]);
		}
	}

	public void PushInGameNotification(DailyChallenge dc)
	{
		var ignA = GameObject.Instantiate (Resources.Load<GameObject> ("IGNPrefabs/IGN_DailyNotification"));
		ignA.GetComponent<InGameNotifcationGeneric> ().SetUpNotification (dc);
		_notificationsToNotify.Add (ignA);
		if (_notificationsToNotify.Count == 1) {
			AnimateNotification (_notificationsToNotify [0]);
		}
	}

	public void PushInGameNotification(string title, string message, string image = null, string color = null)
	{
		var ignA = GameObject.Instantiate (Resources.Load<GameObject> ("IGNPrefabs/IGN_AchievementNotification"));
		ignA.GetComponent<IGNAchievement> ().SetUpNotification (title, message, image, color);
		_notificationsToNotify.Add (ignA);
		if (_notificationsToNotify.Count == 1) {
			AnimateNotification (_notificationsToNotify [0]);
		}
	}

	private void AnimateNotification(GameObject ign)
	{
		Transform tmpParent = null;
		tmpParent = _notificationSlot.transform;
		
		ign.transform.SetParent (tmpParent);
		ign.transform.localScale = Vector3.one;
		ign.transform.localPosition = Vector3.zero;
		
		// Fonts are fitted after parenting and scaling, and the card is then placed one rect
		// height above its rest position (height 120 gives y 120) and eased down to 0.
		BestFitStaticFont.UpdateFontSizes (ign.gameObject);
		
		(ign.transform as RectTransform).anchoredPosition = new Vector2 (0, (ign.transform as RectTransform).rect.height);
		
		// Drawn above the slot's other children.
		ign.transform.SetAsLastSibling ();
		
		var tmpIGN = ign;
		(ign.transform as RectTransform).DOAnchorPos (Vector2.zero, AnimationDuration, false).OnComplete (() => {
			RewindBack (tmpIGN);
		}).SetEase (Ease.OutBack);
	}

	/// <summary>
	/// Set only during the slide-out phase, so skipping does nothing while a card slides in.
	/// </summary>
	Tween activeNotificationTween;
	private void RewindBack(GameObject obj)
	{
		activeNotificationTween = (obj.transform as RectTransform).DOAnchorPos (new Vector2 (0, (obj.transform as RectTransform).rect.height), AnimationDuration, false).SetEase (Ease.InBack).OnComplete (DeleteNotification).SetDelay(1.5f);
	}

	private void DeleteNotification()
	{
		var obj = _notificationsToNotify[0];

		_notificationsToNotify.RemoveAt (0);
		activeNotificationTween = null;
		// Stops any tween still targeting the transform before the object is destroyed.
		DOTween.Kill (obj.transform);
		GameObject.Destroy (obj);
		
		if (_notificationsToNotify.Count > 0) {
			AnimateNotification (_notificationsToNotify [0]);
		}
	}

	public void CompleteTweenOfActiveNotification()
	{
		if (activeNotificationTween != null) {
			// The DOAnchorPos tween targets the RectTransform, so the card can be recovered from
			// it.
			var rt = (RectTransform)activeNotificationTween.target;
			activeNotificationTween.Kill ();
			// Replaces the delayed slide-out with an immediate one that still ends in
			// DeleteNotification.
			activeNotificationTween = rt.DOAnchorPos (new Vector2 (0, rt.rect.height), AnimationDuration, false).SetEase (Ease.OutQuad).OnComplete (DeleteNotification);
		}
	}
		
}
