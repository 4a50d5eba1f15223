/*
 * Shows the scrolling credits screen. Start loads credits.txt, localizes it, and turns [[...]]
 * spans into a coloured rich-text span. It then tweens the text upward over 90 seconds, with the
 * return button placed below the text. The screen is kept awake while the credits run, and
 * OnMenuLeaving restores the system sleep setting and the menu music.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class CreditsMenu : MenuMonoBehaviour
{
	public Text ScrollerObject;
	public RectTransform ScrollContainer;
	public Transform ButtonTransform;
	
	// Use this for initialization
	void Start ()
    {        
        string _datString = FileManager.Instance.GetTextFile("credits.txt",true);
        
        // Localize the credits.
        _datString = LocalizationManager.Instance.Localize(_datString);
        
        _datString = _datString.Replace("[[", "<color=#FFFFBB>");
        _datString = _datString.Replace("]]", "</color>");
        
		ScrollerObject.text = _datString;
		
		// Worked example: a ContentHeight of 1400 with a rescale factor of 1 leaves 850. With a
		// preferred text height of 3000, the text scrolls to 3000 + 850 + 50 = 3900, and the
		// button sits at -(3000 + 425 + 25) = -3450.
		float _usedMiddleHieght = ContentHeight / MenuManager.ReScaleFactor - 550.0f;
		
		float _height = ScrollerObject.preferredHeight + _usedMiddleHieght + 50f;
		
		float _returnButtonHeight = -(ScrollerObject.preferredHeight + (_usedMiddleHieght)*0.5f + 25.0f);
		
		ScrollerObject.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
		ScrollerObject.transform.DOLocalMoveY(_height, 90.0f);
		ButtonTransform.transform.localPosition = new Vector3(0.0f, _returnButtonHeight, 0.0f);
         
        // Keeps the device from dimming or locking during the 90-second scroll; OnMenuLeaving sets
        // it back.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        updateReadystate(true);
    }
    

	public override void OnDisplayed()
	{
        base.OnDisplayed();
        SoundManager.instance.PlayMusic("Fanfare", false, 1f, 0.2f, 0f, false);
    }
    
    public override void OnMenuLeaving()
    {
        MenuManager.Instance.PlayMenuMusic(false);
         Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }
    
    public override bool NeedHeader
    {
        get
        {
            return false;
        }
    }
    
    public override bool NeedFooter
    {
        get
        {
            return false;
        }
    }
    
    // Use this to indicate if the alternative background should be used.
    public override GameObject AlternativeBackground
    {
        get
        {
            return base.AlternativeBackground;
        }
    }
}
