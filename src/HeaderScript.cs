/*
 * Keeps the top-of-screen player header in step with the player's progression data: gold, gems,
 * gold keys, raid tickets, XP level and bar, energy with its refill timer, player name and VIP
 * badge. UI references are found once by hierarchy path in ResolveComponent, and the other methods
 * use those cached references. Each counter keeps a cached value, and the plain setters rewrite
 * text only when that value changes. The *Anim setters add a bump tween, and UpdateHeader drives
 * the gold and gem ones through DOTween. Update polls energy each frame, refreshes the timer text
 * about once a second and calls UpdateHeader unless an energy animation is running. Listeners
 * learn of each refresh through HeaderUpdated.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class HeaderScript : MonoBehaviour
{
    #region private members
    /// <summary>
    /// The counters start at -1 so that the first real count (zero or more) always differs from the
    /// cached value. That difference makes the setters write the text on first use.
    /// </summary>
    private long _gems = -1;
    private long _golds = -1;
    private long _goldKeys = -1;
    private long _raidTickets = -1;


    /// <summary>
    /// Holds the energy value on screen. Both the EnergyDisplay setter and Update's polling write
    /// it.
    /// </summary>
    private long _remainingEnergy = -1;

    private Text _playerName;
    private Text _goldsText;
    private Text _gemsText;
   
    private Text  _goldKeysText;
    private Text  _raidTicketsText;
    private Text  _levelText;
    private Text  _levelTextDetail;
    private ProgressBar _progressBar;
    private Text  _energyText;
    private Text  _energyTimer;
    private ProgressBar _energyProgress;

    private Button _addGoldButton;
    private Button _addDiamondButton;
    private GameObject _goldPlus;
    private GameObject _diamondPlus;

    private GameObject _vipButton;
    private Text _vipLevelText;
    private GameObject _vipCallToAction;
    
    /// <summary>
    /// This is set while AnimateEnergyDisplay's tween runs. Update then skips its energy polling
    /// and its UpdateHeader call, so it does not overwrite the tweened value. OnAnimFinished clears
    /// it.
    /// </summary>
    private bool currentlyAnimatingEnergy = false;
    #endregion

    #region public members
    /// <summary>
    /// UpdateHeader shows this button only while the displayed name equals
    /// EnterNamePopUp.DefaultName.
    /// </summary>
    private Button _modifyNameBtn;
    public GameObject CustomizableLogo;
     #endregion
    
    #region events
    /// <summary>
    /// UpdateHeader raises this at the end of every call, with this header as sender and null
    /// arguments.
    /// </summary>
    public event EventHandler HeaderUpdated;
    #endregion

    #region Properties
    /// <summary>
    /// DOTween calls this setter for each intermediate value while the gold count animates. The
    /// bump plays only when the value changes and is even. A count stepping 100, 101, 102, 103
    /// therefore pulses at 102 only, giving a pulse on every other step. Golds then stores and
    /// displays the value.
    /// </summary>
    public long GoldsAnim
    {
        get
        {
            return _golds;
        }
        set
        {
            if (_golds != value)
            {
                if ((value % 2) ==0)
                { 
                    Utils.KillAllTweens(_goldsText.transform);
                    Utils.BumpAnim(_goldsText.transform);
                }

            }
            Golds = value;
        }
    }

    /// <summary>
    /// This works the same way as GoldsAnim, but for gems. The bump plays on changed even values,
    /// and the value is then handed to Gems.
    /// </summary>
    public long GemsAnim
    {
        get
        {
            return _gems;
        }
        set
        {
            if (_gems != value)
            {
                if ((value % 2) == 0)
                 {
                     Utils.KillAllTweens(_gemsText.transform);
                     Utils.BumpAnim(_gemsText.transform);
                 }
            }
            Gems = value;
        }
    }

    /// <summary>
    /// This setter is write-only. The text is rewritten, and the font refitted, only when the value
    /// differs from the cached one.
    /// </summary>
    public long Golds
    {
        set
        {
            if (_golds != value)
            {
                _golds = value;
                _goldsText.text = value.ToString();
                BestFitStaticFont.UpdateFontSize(_goldsText);
            }
        }
    }

    public long Gems
    {
        set
        {
            if (_gems != value)
            {
                _gems = value;
                _gemsText.text = value.ToString();
                BestFitStaticFont.UpdateFontSize(_gemsText);
            }
        }
    }


    
    /// <summary>
    /// Unlike GoldsAnim, this bumps on every assignment, even when the value is unchanged.
    /// UpdateHeader calls it only when the ticket count has changed.
    /// </summary>
    public long RaidTicketsAnim
    {
        get
        {
            return _raidTickets;
        }
        set
        {
            Utils.KillAllTweens(_raidTicketsText.transform);
            Utils.BumpAnim(_raidTicketsText.transform);

            RaidTickets = value;
        }
    }

    /// <summary>
    /// This bumps on every assignment. UpdateHeader calls it only when the gold key count has
    /// changed, and it sets the value at once with no count-up tween.
    /// </summary>
    public long GoldKeysAnim
    {
        get
        {
            return _goldKeys;
        }
        set
        {
            Utils.KillAllTweens(_goldKeysText.transform);
            Utils.BumpAnim(_goldKeysText.transform);

            GoldKeys = value;
        }
    }

    public long GoldKeys
    {
        set
        {
            if (_goldKeys != value)
            {
                _goldKeys = value;
                _goldKeysText.text = value.ToString();
                BestFitStaticFont.UpdateFontSize(_goldKeysText);
            }
        }
    }

    public long RaidTickets
    {
        set
        {
            if (_raidTickets != value)
            {
                _raidTickets = value;
                _raidTicketsText.text = value.ToString();
                BestFitStaticFont.UpdateFontSize(_raidTicketsText);
            }
        }
    }
    #endregion

    #region MonoBehaviour
    /// <summary>
    /// ResolveComponent must run before SetHeader, because SetHeader uses the cached references
    /// without resolving them. UpdateHeader(0) makes any gold or gem tween last zero seconds, so
    /// values jump straight to their targets.
    /// </summary>
    private void Start()
    {
        ResolveComponent();
        SetHeader();
        UpdateHeader(0);        //no anim, set data
        CustomizableLogo.SetActive(true);
    }

    /// <summary>
    /// The lookups run only while _playerName is null, so the whole block runs once. Every path
    /// must match the header's child hierarchy, because the FindChild results are dereferenced with
    /// .gameObject straight away.
    /// </summary>
    private void ResolveComponent()
    {
        if (_playerName == null)
        {
            // Strings
            _playerName = Utils.FindComponent<Text>(gameObject, "HeaderBG/LeftInfos/PlayerName");
            _modifyNameBtn = Utils.FindComponent<Button>(gameObject, "HeaderBG/LeftInfos/ChangeName");
            
            // Numbers
            _gemsText = Utils.FindComponent<Text>(gameObject, "HeaderBG/RightInfos/GemsText");
            _goldsText = Utils.FindComponent<Text>(gameObject, "HeaderBG/RightInfos/GoldsText");
            _goldKeysText = Utils.FindComponent<Text>(gameObject, "HeaderBG/RightInfos/GoldKeysText");
            _raidTicketsText = Utils.FindComponent<Text>(gameObject, "HeaderBG/RightInfos/RaidTicketsText");
            _levelText = Utils.FindComponent<Text>(gameObject, "HeaderBG/LeftInfos/XPBarBG/LevelLabel");
            _levelTextDetail = Utils.FindComponent<Text>(gameObject, "HeaderBG/LeftInfos/XPBarBG/XPRatioText");
            _progressBar = Utils.FindComponent<ProgressBar>(gameObject, "HeaderBG/LeftInfos/XPBarBG/Gauge");
            _energyText = Utils.FindComponent<Text>(gameObject, "HeaderBG/LeftInfos/EnergyRatioText");
            _energyTimer = Utils.FindComponent<Text>(gameObject, "HeaderBG/LeftInfos/EnergyTimer");
            _energyProgress = Utils.FindComponent<ProgressBar>(gameObject, "HeaderBG/LeftInfos/EnergyBarBG/Gauge");

            _addGoldButton = Utils.FindComponent<Button>(gameObject, "HeaderBG/RightInfos/ButtonMoreGold");
            _addDiamondButton = Utils.FindComponent<Button>(gameObject, "HeaderBG/RightInfos/ButtonMoreDiamonds");
            _goldPlus = transform.FindChild("HeaderBG/RightInfos/GoldPlus").gameObject;
            _diamondPlus = transform.FindChild("HeaderBG/RightInfos/DiamondsPlus").gameObject;

            _vipButton = transform.FindChild("HeaderBG/VIPButton").gameObject;
            // The VIP level text is looked up under the VIP button, so _vipButton must be assigned
            // on the line before.
            _vipLevelText = Utils.FindComponent<Text>(_vipButton,"VIPLevel");
            _vipCallToAction = transform.FindChild("HeaderBG/VIPButton/CallToAction").gameObject;
        }
    }

    /// <summary>
    /// Refreshes the header from ProgressionManager. duration is the length of the gold and gem
    /// tweens, so 0 makes them jump. Update calls this every frame with 0.5, so a tween starts only
    /// when the cached value differs from the new count. When progression is not loaded, only the
    /// purchase controls, the XP display and the event are updated.
    /// </summary>
    public void UpdateHeader(float duration = 0.5f)
    {
        ResolveComponent();
        
        // In the FTU version, the buy-more-gold and buy-more-diamonds buttons and both plus icons
        // are hidden. Otherwise they are shown. SetHeader repeats the same block.
        if (UpdateManager.GetLocalRegistry().IsFTUVersion)
        {
            _addGoldButton.gameObject.SetActive(false);
            _addDiamondButton.gameObject.SetActive(false);
            _goldPlus.SetActive(false);
            _diamondPlus.SetActive(false);
        }
        else
        {
            _addGoldButton.gameObject.SetActive(true);
            _addDiamondButton.gameObject.SetActive(true);
            _goldPlus.SetActive(true);
            _diamondPlus.SetActive(true);
        }
        
        if (ProgressionManager.Instance.IsLoaded)
        {
            long newCoins = ProgressionManager.Instance.PlayerProgression.Coins;
            long newGems = ProgressionManager.Instance.PlayerProgression.Gems;
            long newGoldKeys = ProgressionManager.Instance.PlayerData.GetSpecialItemCount(ChestSpecialItem.GoldKey);
            long newRaidTickets = ProgressionManager.Instance.PlayerData.GetSpecialItemCount("RaidTicket");

			if (newCoins != _golds)
			{
				// The tween reads the current value through GoldsAnim and writes each step back
				// through it. It moves linearly to newCoins over duration seconds.
				DOTween.To(() => GoldsAnim, val => {GoldsAnim = val;}, newCoins, duration)
				.SetEase(Ease.Linear);
			}
                       
            //hack alert: this is because when you have a steam pack, at the end of the pack animation you get back a raid ticket
            //however there is no inapp notification on the device to of the 
            //reward of a raid ticket that's why I added an assignment right away
            if (newGoldKeys != _goldKeys)
            {
                GoldKeysAnim = newGoldKeys;
            }
            
            if (newRaidTickets != _raidTickets)
            {
                RaidTicketsAnim = newRaidTickets;
            }
            
            if (newGems != _gems)
            {
				DOTween.To(() => GemsAnim, val => {GemsAnim = val;}, newGems, duration)
				.SetEase(Ease.Linear);
                // The gem count is also written at once, with no tween, into the "Text" child of
                // the OwnedCurrency element.
                Text text = Utils.FindComponent<Text>(UIComponentManager.Instance.OwnedCurrency, "Text");
                text.text = newGems.ToString();
                BestFitStaticFont.UpdateFontSize(text);
            }

            string pName = LocalizationManager.AutoCaps(ProgressionManager.Instance.PlayerProgression.nickName);
            // This only switches between the level label and the call-to-action. Whether the VIP
            // button is visible at all is decided in SetHeader from the game config.
            if (ProgressionManager.Instance.PlayerData.CurrentVIPLevel > 0)
            {
                _vipCallToAction.gameObject.SetActive(false);
                _vipLevelText.gameObject.SetActive(true);
                _vipLevelText.text = "VIP "+ProgressionManager.Instance.PlayerData.CurrentVIPLevel;
                _vipLevelText.GetComponent<BestFitStaticFont>().UpdateSize();
            }
            else
            {
                
                _vipCallToAction.gameObject.SetActive(true);
                _vipLevelText.gameObject.SetActive(false);

            }
            
            // The name is compared after AutoCaps, so the font is refitted only when the shown
            // text actually changes.
            if (_playerName.text != pName)
            {
                _playerName.text = pName;
                BestFitStaticFont.UpdateFontSize(_playerName);
            }

            // The rename button appears only while the displayed name, after AutoCaps, is exactly
            // the default name.
            if(_playerName.text == EnterNamePopUp.DefaultName)
            {
                _modifyNameBtn.gameObject.SetActive(true);
            }
            else
            {
                _modifyNameBtn.gameObject.SetActive(false);
            }
        }

        // This runs even when progression is not loaded. UpdateXPDisplay has its own null check.
        UpdateXPDisplay();

        if(HeaderUpdated != null)
            HeaderUpdated(this, null);
    }

    /// <summary>
    /// Opens the name-entry popup by its registered name, using the scale-up animation.
    /// </summary>
    public void OpenChangeNamePopUp()
    {
        PopUpManager.Instance.PushPopup("EnterNamePopUp", 0, PopUpManager.EPopUpAnimation.ScaleUp);
    }

    /// <summary>
    /// Sets every counter directly through the non-animated setters, with no bumps or tweens. It
    /// relies on ResolveComponent having already run, and does nothing when PlayerProgression is
    /// null. It also decides whether the VIP button exists in the header.
    /// </summary>
    public void SetHeader()
    {
        if (ProgressionManager.Instance.PlayerProgression == null)
            return;

        if (UpdateManager.GetLocalRegistry().IsFTUVersion)
        {
            _addGoldButton.gameObject.SetActive(false);
            _addDiamondButton.gameObject.SetActive(false);
            _goldPlus.SetActive(false);
            _diamondPlus.SetActive(false);
        }
        else
        {
            _addGoldButton.gameObject.SetActive(true);
            _addDiamondButton.gameObject.SetActive(true);
            _goldPlus.SetActive(true);
            _diamondPlus.SetActive(true);
        }
        

        Golds = ProgressionManager.Instance.PlayerProgression.Coins;
        GoldKeys = ProgressionManager.Instance.PlayerData.GetSpecialItemCount(ChestSpecialItem.GoldKey);
        RaidTickets = ProgressionManager.Instance.PlayerData.GetSpecialItemCount("RaidTicket");
        Gems = ProgressionManager.Instance.PlayerProgression.Gems;

        // The VIP button is shown only when the game config defines at least one VIP level. With a
        // null or empty array it is hidden.
        VIPLevel[] lVIPLevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;
        if (lVIPLevels != null && lVIPLevels.Length > 0)
        {
            _vipButton.SetActive(true);
            if (ProgressionManager.Instance.PlayerData.CurrentVIPLevel > 0)
            {
                _vipCallToAction.gameObject.SetActive(false);
                _vipLevelText.gameObject.SetActive(true);
                _vipLevelText.text = "VIP "+ProgressionManager.Instance.PlayerData.CurrentVIPLevel;
                _vipLevelText.GetComponent<BestFitStaticFont>().UpdateSize();
            }
            else
            {
                
                _vipCallToAction.gameObject.SetActive(true);
                _vipLevelText.gameObject.SetActive(false);

            }
        }
        else
        {
            _vipButton.SetActive(false);
        }
        UpdateXPDisplay();
    }

    /// <summary>
    /// Example: with Xp 250 and XpMax 1000, the detail shows "250 / 1000" and the bar is set to
    /// 0.25. An XpMax of 0 makes the float division give Infinity or NaN instead of throwing.
    /// </summary>
    private void UpdateXPDisplay()
    {
        if (ProgressionManager.Instance.PlayerProgression == null)
            return;

        _levelText.text = ProgressionManager.Instance.PlayerProgression.XpLevel.ToString();
        _levelTextDetail.text = ProgressionManager.Instance.PlayerData.Xp.ToString() + " / " + ProgressionManager.Instance.PlayerData.XpMax.ToString();
        BestFitStaticFont.UpdateFontSize(_levelTextDetail);
        _progressBar.Value = (float)ProgressionManager.Instance.PlayerData.Xp / (float)ProgressionManager.Instance.PlayerData.XpMax;
    }

    /// <summary>
    /// Animates the energy display toward the new count, capped at the maximum. For example, a
    /// count of 120 with a maximum of 100 tweens to 100. A colour fade plays on the AddFading
    /// component at the same time. The flag keeps Update from overwriting the tween until
    /// OnAnimFinished runs.
    /// </summary>
    public void AnimateEnergyDisplay(long newEnergyCount)
    {
        long maxEnergy = ProgressionManager.Instance.PlayerData.EnergyMaximum;

        currentlyAnimatingEnergy = true;
        UIComponentManager.Instance.AddFading.FadeFromTo(new Color(0.9f, 0.9f, 0.7f, 0.7f), new Color(1f, 1f, 0f, 0f), 0.7f);
        DOTween.To(() => EnergyDisplay, val => {EnergyDisplay = val;}, Math.Min(newEnergyCount, maxEnergy), 0.5f)
        .SetEase(Ease.OutCirc)
        .OnComplete(OnAnimFinished);
        
    }

    void OnAnimFinished()
    {
        currentlyAnimatingEnergy = false;
    }

    /// <summary>
    /// The setter refreshes the ratio text, bar and timer visibility only on change. Example: 30 of
    /// 60 gives "30 / 60", a bar at 0.5 and a visible timer, since the value is below the maximum.
    /// At 60 of 60 the timer is hidden.
    /// </summary>
    public long EnergyDisplay
    {
        get
        {
            return _remainingEnergy;
        }
        set
        {
            if (_remainingEnergy != value)
            {
                long maxEnergy = ProgressionManager.Instance.PlayerData.EnergyMaximum;
                _remainingEnergy = value;
                _energyText.text = _remainingEnergy.ToString() + " / " + maxEnergy.ToString();
                BestFitStaticFont.UpdateFontSize(_energyText);
                _energyProgress.Value = (float)_remainingEnergy / (float)maxEnergy;
                _energyTimer.gameObject.SetActive(_remainingEnergy < maxEnergy);
            }
        }
    }

    /// <summary>
    /// This starts at 1, so the first Update pushes it past 1 and the refill timer text is written
    /// on the first frame.
    /// </summary>
    private float _lastTimerUpdate = 1;
    private void Update()
    {
        if (ProgressionManager.Instance.PlayerProgression == null)
            return;

        if(!currentlyAnimatingEnergy)
        {
            ResolveComponent();
            CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
            long currentEnergy = data.CurrentEnergy;
            // This repeats the EnergyDisplay setter's work, but writes _remainingEnergy directly.
            // It follows the live CurrentEnergy whenever no animation is running.
            if (_remainingEnergy != currentEnergy)
            {
                _remainingEnergy = currentEnergy;
                long maxEnergy = ProgressionManager.Instance.PlayerData.EnergyMaximum;
                _energyText.text = currentEnergy.ToString() + " / " + maxEnergy.ToString();
                BestFitStaticFont.UpdateFontSize(_energyText);
                _energyProgress.Value = (float)currentEnergy / (float)maxEnergy;
                _energyTimer.gameObject.SetActive(_remainingEnergy < maxEnergy);
            }

            //auto update every second
            _lastTimerUpdate += Time.deltaTime;
            // The counter is reset to 0 rather than reduced by 1, so the timer refreshes at most
            // once per frame and roughly once per second.
            if(_lastTimerUpdate > 1f)
            {
                TimeSpan time = ProgressionManager.Instance.PlayerData.TimeRemainingToFill;
				string text = string.Format(LocalizationManager.Instance.Localize("header_full_in"), LocalizationManager.Instance.LocalizeTime(time, true, true));

                _lastTimerUpdate = 0f;
                _energyTimer.text = text;
                BestFitStaticFont.UpdateFontSize(_energyTimer);
            }

            // This call is made on every frame in which Update gets past the animation check.
            data.Challenges.ResetChallengesAndVIPValues();

            // UpdateHeader is called every frame while no energy animation runs, so currency, name
            // and VIP changes show up within a frame.
            UpdateHeader(0.5f);
        }
    }
    #endregion

    /// <summary>
    /// Slides the HeaderShadow child to y 0 when shown, or to 40 times MenuManager.ReScaleFactor
    /// when hidden. The header moves with it. Earlier tweens on that transform are killed first, so
    /// quick repeated calls do not stack.
    /// </summary>
    public void ShowTrespassingHeader(bool show, float duration = 0.2f, float delay = 0f)
    {
        RectTransform rt = transform.FindChild("HeaderShadow") as RectTransform;        //the header has been put in the header shadow item because of anchoring issues
        Utils.KillAllTweens(rt);
        float y = show ? 0f : 40f;
        rt.DOAnchorPos(new Vector2(0f, y * MenuManager.ReScaleFactor), duration).SetDelay(delay).SetEase(Ease.OutCirc);
    }


    /// <summary>
    /// Pushes the VIP popup by name and configures it straight away. The result is cast with as, so
    /// it is null if the pushed popup is not a VIPPopUp.
    /// </summary>
    public void ClickOnVIPButton()
    {
        VIPPopUp popup = PopUpManager.Instance.PushPopup("VIPPopup", 0, PopUpManager.EPopUpAnimation.ScaleUp) as VIPPopUp;
        popup.Configure();
    }
}
