/*
 * Each enable tweens the anchored position to (104, -70) over two seconds, easing OutBack.
 */
using UnityEngine;
using DG.Tweening;

public class AnimateDeviceTransferButton : MonoBehaviour 
{
	void OnEnable()
	{
		ShortcutExtensions46.DOAnchorPos((transform as RectTransform), new Vector2(104f, -70f), 2f).SetEase(Ease.OutBack);
	}
}
