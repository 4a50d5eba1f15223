/*
 * Shows a character dialog popup whose localized text is revealed over time, with an optional
 * portrait and an optional legend image beside the text. Configure places the container at the top
 * or bottom of the frame, sets the name box and text, resets the reveal timer and requests the
 * textures, registering itself and the legend image with the loading manager so each is reported
 * once its texture callback runs. Update rebuilds the label every frame, fading in the word under
 * the cutoff and tinting the rest, until the whole text is shown. Skip first completes the text
 * and on a second call closes the popup, and textures received from the image manager are released
 * when replaced and on destroy.
 */
using UnityEngine;
using UnityEngine.UI;

public class DialogPopupScript : PopUpGeneric
{
	public Text CharacterNameText;
	public GameObject CharacterNameBox;
	public Text DialogText;
	public Image CharacterImage;
	public RectTransform PopupContainer;
	public RectTransform PopupFrame;
	public Image LegendImage;
	
	private string _imgName;
	
	/// <summary>
	/// Characters revealed per second: at 50, 0.4 s after Configure the cutoff index is 20.
	/// </summary>
	private float _speechSpeed = 50;
	private float _startTime;
	private string _dialogText;
	private Texture2D _texture;
	private Texture2D _legendTexture;
	private bool _textComplete;
	/// <summary>
	/// A value of 0 or less makes the legend use its texture's own width.
	/// </summary>
	private float _preferedWidth = -1;
	
	private bool _prettyPrint;

	public DialogPopupScript()
	{
		// Starts not ready; Configure sets it ready through updateReadystate(true) once layout and
		// requests are done.
		_isReady = false;
	}
	
	public override bool NeedBackgroundFade
	{
		get
		{
			return false;
		}
	}
	
	public override bool NeedCurrencyDisplayed
	{
		get
		{
			return false;
		}
	}
	
	public override bool NeedScalePreviousPopUps
	{
		get
		{
			return false;
		}
	}
	
	public DialogPopupScript Configure(DialogModel dialogModel)
	{
		return Configure(dialogModel.CharacterName, dialogModel.Image, dialogModel.DialogText, dialogModel.Position, dialogModel.Margin, dialogModel.Height, dialogModel.FlipImage, dialogModel.LegendImage, dialogModel.LegendWidth, dialogModel.PrettyPrint);
	}
	
	/// <summary>
	/// Returns this so a call can be chained right after creating the popup.
	/// </summary>
	public DialogPopupScript Configure(string characterName, string characterImage, string text, 
		DialogPosition position = DialogPosition.top, float margin = 30, float height = 300, bool flipImage = false, string legendImage = null, float preferedLegendWidth = -1, bool prettyPrint = false)
	{
		LoadingManager.Instance.BeginLoadingBlock();
		
		Vector2 min = PopupContainer.offsetMin;
		Vector2 max = PopupContainer.offsetMax;

		_prettyPrint = prettyPrint;

		// Top: with margin 30 and height 300 the offsets become -330 and -30. Bottom uses the
		// frame height h, e.g. h 1080 gives -1050 and -750.
		if(position == DialogPosition.top)
		{
			min.y = -(margin + height);
			max.y = -margin;
		}
		else
		{
			var h = PopupFrame.rect.height;
			min.y = -h + margin;
			max.y = -h + height + margin;
		}
		
		PopupContainer.offsetMin = min;
		PopupContainer.offsetMax = max;
		
		_dialogText = LocalizationManager.Instance.Localize(text);
		string charName = LocalizationManager.Instance.Localize(characterName);
		if (!string.IsNullOrEmpty(charName))
		{
			CharacterNameText.text = charName;
			CharacterNameBox.SetActive(true);
		}
		else
		{
			CharacterNameBox.SetActive(false);
		}
		
		SetLegendImage(legendImage, preferedLegendWidth);
		
		// Resetting the timer and flag and then calling Update fills the label now instead of on
		// the next frame.
		_startTime = Time.time;
		_textComplete = false;
		Update();
		
		// Kept hidden until onSpriteLoaded assigns the sprite.
		CharacterImage.gameObject.SetActive(false);
		
		LoadingManager.Instance.RegisterObjectToLoad(this);
		_imgName = GetCharacterImage(characterName, characterImage);
		ImageManager.Instance.GetTexture(_imgName, onSpriteLoaded, true);
		
		Transform t = CharacterImage.gameObject.transform;
		// A false value leaves the current scale as it is.
		if(flipImage)
		{
			t.localScale = new Vector3(-1, 1, 1);
		}
		
		updateReadystate(true);
		
		LoadingManager.Instance.EndLoadingBlock();
		
		return this;
	}
	
	/// <summary>
	/// Examples: "Bob" that is no monster gives "Portraits/Bob.png"; "UI/bar" keeps its folder and
	/// gives "UI/bar.png"; a monster id goes through MonterCardFromId and gets ".png" only if
	/// missing. characterImage wins over characterName when both are given.
	/// </summary>
	public static string GetCharacterImage(string characterName, string characterImage)
	{
		string resource = characterImage ?? characterName;
		
		if(MonsterDefinitionManager.Instance.GetMonster(resource, false) != null)
		{
			resource = Utils.MonterCardFromId(resource);
		}
		else if(!resource.Contains("/"))
		{
			resource = "Portraits/" + resource;
		}
		
		if(!resource.EndsWith(".png"))
			resource += ".png";
		
		return resource;
	}
	
	private void onSpriteLoaded(string texName, Texture2D tex)
	{
		// The previous texture is released first so a repeated callback hands back the old one
		// before keeping the new one.
		ReleaseTexture();
		_texture = tex;
		Sprite newSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
		CharacterImage.sprite = newSprite;
		CharacterImage.gameObject.SetActive(true);
		CharacterImage.color = Color.white;
		
		LoadingManager.Instance.ReportObjectLoaded(this);
	}
	
	private void ReleaseTexture()
	{
		ImageManager.Instance.ReleaseTexture(_texture);
		_texture = null;
	}
	
	private void OnDestroy()
	{
		ReleaseTexture();
		ReleaseLegentTexture();
	}
	
	public override void OnPopUpOpened()
	{
		base.OnPopUpOpened();

		// Needs Configure to have run, since _imgName is set there.
		if(_imgName.Contains("Arianna"))
			SoundManager.instance.PlaySound("Sound/SoundFX/pop_godess");
		else
			SoundManager.instance.PlaySound("Sound/SoundFX/pop_hero");
	}
	
	public void Update()
	{
		// Nothing to show before Configure.
		if(_dialogText == null)
			return;

		float stop = Time.time - _startTime;

		int cutOff = (int)Mathf.Max(0, stop * _speechSpeed);

		// Once complete, stays complete until the next Configure; Skip can force this branch.
		if(cutOff >= _dialogText.Length-1 || _textComplete == true)
		{
			_textComplete = true;
			string text = _dialogText;
			
			if (_prettyPrint)
			{
				text = LocalizationManager.Instance.PrettyPrint(text);
			}
			
			DialogText.text = text;
		}
		else
		{
			// Bounds of the word under the cutoff. For "Hi there you" at cutoff 5, L walks back to
			// the space at 2 and R forward to the space at 8.
			int nextSignL = searchInString(_dialogText, cutOff, -1);
			int nextSignR = searchInString (_dialogText, cutOff, +1);

			int colorVal = 255;

			// When the cutoff sits on a separator both bounds match, the middle part is empty and
			// the color stays 255.
			if(nextSignL != nextSignR)
			{
				// For the example above: (5-2)/(8-2) = 0.5, so colorVal = 212 and clr is
				// "#D4D4FF".
				float lerpfac = (float)(cutOff - nextSignL) / (float)(nextSignR - nextSignL);
				colorVal = (int)Mathf.Lerp(170, 255, lerpfac);
			}

			string clr = "#" + colorVal.ToString("X2") + colorVal.ToString("X2") + "FF";
			// The whole string is always in the label; only colors change. Example gives
			// "Hi<color=#D4D4FF> there</color><color=#AAAAFF> you</color>", the revealed part
			// keeping the label's own color.
			string text = _dialogText.Substring(0, nextSignL) + "<color="+clr+">" + _dialogText.Substring(nextSignL, nextSignR - nextSignL) + "</color><color=#AAAAFF>" + _dialogText.Substring(nextSignR, (_dialogText.Length - nextSignR)) + "</color>";

			// PrettyPrint runs after the color tags are inserted, so it sees them in the string.
			if (_prettyPrint)
			{
				text = LocalizationManager.Instance.PrettyPrint(text);
			}

			DialogText.text = text;
		}
	}
	
	public void SetLegendImage(string image, float preferedWidth)
	{
		// Without a legend the text takes its parent's width again and the legend is hidden.
		if (string.IsNullOrEmpty(image))
		{
			(DialogText.transform as RectTransform).sizeDelta = new Vector2((DialogText.transform.parent as RectTransform).sizeDelta.x, (DialogText.transform as RectTransform).sizeDelta.y);
			LegendImage.gameObject.SetActive(false);
			_preferedWidth = -1;
		}
		else
		{
			_preferedWidth = preferedWidth;
			// Registered so loading waits for OnLegendImageReceived to report it.
			LoadingManager.Instance.RegisterObjectToLoad(LegendImage);
			ImageManager.Instance.GetTexture(image, OnLegendImageReceived, true);
		}
	}
	
	private void ReleaseLegentTexture()
	{
		ImageManager.Instance.ReleaseTexture(_legendTexture);
		_legendTexture = null;
	}
	
	private void OnLegendImageReceived(string texName, Texture2D tex)
	{
		ReleaseLegentTexture();
		_legendTexture = tex;
		Sprite newSprite = Sprite.Create(tex, new Rect(0,0,tex.width, tex.height), new Vector2(0.5f,0.5f));
		LegendImage.sprite = newSprite;
		LegendImage.color = Color.white;
		
		RectTransform RTransform = DialogText.transform.parent as RectTransform;
		Vector2 targetSize = new Vector2(RTransform.rect.width, RTransform.rect.height);
		
		float w = 0, h = 0;
		
		// Keeps the aspect ratio and clamps to the parent's height. Texture 200x100, no preferred
		// width, parent 600x80: w 200, h 100 > 80, so h 80 and w 160; the text then gets 600 - 165
		// = 435.
		w = (_preferedWidth <= 0 ? tex.width : _preferedWidth);
		h = w * tex.height / tex.width;
		if(h > targetSize.y)
		{
			h = targetSize.y;
			w = h * tex.width / tex.height;
		}
		
		LegendImage.rectTransform.sizeDelta = new Vector2(w, h);
		DialogText.rectTransform.sizeDelta = new Vector2(targetSize.x - (w + 5), DialogText.rectTransform.sizeDelta.y);
		LegendImage.gameObject.SetActive(true);
		
		LoadingManager.Instance.ReportObjectLoaded(LegendImage);
	}

	/// <summary>
	/// Returns the index of the first space or newline from start in the step direction, start
	/// included; running past the end gives Length-1 and before the start gives 0.
	/// </summary>
	public int searchInString(string str, int start, int offset)
	{
		int i = start;
		while(true)
		{
			if(i >= str.Length)
				return str.Length-1;
			if(i < 0)
				return 0;

			if(str[i] == ' ' || str[i] == '\n')
				return i;

			i = i + offset;
		}
	}

	/// <summary>
	/// First call only sets the flag; Update shows the full text next frame. A second call closes
	/// the popup.
	/// </summary>
	public void Skip()
	{
		if(!_textComplete)
		{
			_textComplete = true;
		}
		else
		{
			ValidateAndClose();
		}
	}
}
