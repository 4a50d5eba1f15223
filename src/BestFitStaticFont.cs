using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fits the font of its Text to the text's box when asked (not every frame, hence static): the
/// largest size, up to the size the Text had at first, at which the whole text fits its box,
/// down to MinSize.
/// </summary>
[RequireComponent(typeof(Text))]
public class BestFitStaticFont : MonoBehaviour
{
	public int MinSize = 8;

	// The font size the Text was made with: the largest size it takes.
	private int _maxSize = -1;

	/// <summary>
	/// Fits the font of every BestFitStaticFont under root, inactive ones included.
	/// </summary>
	public static void UpdateFontSizes(GameObject root)
	{
		if (root == null)
		{
			return;
		}
		foreach (BestFitStaticFont fit in root.GetComponentsInChildren<BestFitStaticFont>(true))
		{
			fit.UpdateSize();
		}
	}

	/// <summary>
	/// Fits the font of the text, through its BestFitStaticFont (one is added when it has none).
	/// </summary>
	public static void UpdateFontSize(Text text)
	{
		if (text == null)
		{
			return;
		}
		BestFitStaticFont fit = text.GetComponent<BestFitStaticFont>();
		if (fit == null)
		{
			fit = text.gameObject.AddComponent<BestFitStaticFont>();
		}
		fit.UpdateSize();
	}

	public void UpdateSize()
	{
		Text text = GetComponent<Text>();
		if (text == null)
		{
			return;
		}
		if (_maxSize < 0)
		{
			_maxSize = text.fontSize;
		}
		RectTransform box = text.rectTransform;
		if (box == null)
		{
			return;
		}
		// The text wraps in its box, so it fits when its wrapped height does.
		float height = box.rect.height;

		int size = _maxSize;
		text.fontSize = size;
		while (size > MinSize && text.preferredHeight > height)
		{
			size--;
			text.fontSize = size;
		}
	}
}
