/*
 * Plays a one-shot flash on a UI shard: after a random delay of up to 0.3 s, it scales to 20–40
 * while going briefly grey, then back to black, and finally removes this component.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

public class StarBoxShard : MonoBehaviour
{
	// Use this for initialization
	void Start()
	{
		var image = GetComponent<Image>();

		image.color = new Color(0, 0, 0);
		float delay = Random.Range(0f, 0.3f);
		float zoom = Random.Range(2f, 4f);
		transform.DOScale(zoom * 10, 0.25f).SetDelay(delay).SetEase(Ease.InQuad);
		image.DOColor(new Color(0.3f, 0.3f, 0.3f), 0.05f).SetDelay(delay);

		image.DOColor(new Color(0f, 0f, 0f), 0.2f).SetDelay(delay + 0.05f).OnComplete(() => OnAnimComplete());
	}

	void OnAnimComplete()
	{
		if (gameObject != null)
		{
			// Destroys only this component, not its GameObject.
			Destroy(this);
		}
	}

}
