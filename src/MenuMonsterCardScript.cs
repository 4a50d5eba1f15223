/*
 * A pooled UI card that shows one PlayerMonster. It draws an element frame and picto, a rarity
 * badge, a star row, a level or index number, and a card image fetched asynchronously from
 * ImageManager. SetMonster is the main entry: it resolves child references, resets the tags, and
 * requests the texture; the callback builds the sprite and reports back to LoadingManager. A press
 * arms a 0.5 s DOTween timer, and finishing it or a 3D touch opens MonsterPopUp. Releasing earlier
 * counts as a click that raises CardClicked. The pool calls BeginService to reset tags and
 * EndService to drop the held texture.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;
using System;

public class MenuMonsterCardScript : PoolableMonoBehaviour
{
  #region Public Fields...
  /// <summary>
  /// When true, LaunchPopUp returns at once, both for long presses and for short clicks.
  /// </summary>
  public bool BlockMonsterPopupOpening;

  /// <summary>
  /// Indexed by the definition's Element cast to int; ElementsSprites uses the same index and
  /// RaritySprites is indexed by Rarity.
  /// </summary>
  public List<Sprite> CardsBGSprites = new List<Sprite>();
  public List<Sprite> ElementsSprites = new List<Sprite>();
  public List<Sprite> RaritySprites = new List<Sprite>();
  /// <summary>
  /// Set by LaunchPopUp and cleared each time ResolveGameObjects runs.
  /// </summary>
  public MonsterPopUp GeneratedPopUp;
  public Text IndexText;
  public Image PictoImage;
  #endregion

  #region Private Fields...
  /// <summary>
  /// When true, a short click also opens the popup before CardClicked is raised.
  /// </summary>
  private bool _openInfoOnShortClick;
  private PlayerMonster _playerMonster;
  /// <summary>
  /// Keeps the rarity badge hidden and makes DisplaySpecialText use the PvP text instead of the
  /// leader or friend text.
  /// </summary>
  public bool IsSetUpForPvpMenus = false;
  #endregion

  #region Boolean Tags...
  /// <summary>
  /// When set, UpdateMonsterVisual shows FriendCardSprite and hides the rarity, picto and index
  /// instead of the element visuals.
  /// </summary>
  private bool _hidden;
  private bool _leader;
  private bool _friend;
  private MonsterFusability _inTeam;
  private bool _ticked;
  private bool _discovered = true;
  #endregion

  #region References...
  private Image _bgImage;
  private Image _rarityImage;
  private Image _monsterImage;

  private LocalizedTextField _bottomText;
  private LocalizedTextField _specialText;
  /// <summary>
  /// Children of "Stars"; code indexes entries 0 to 4, so it needs at least five.
  /// </summary>
  private List<Transform> _listOfStars;
  [SerializeField]
  private LocalizedTextField _pvpSpecialText;
  private Image _label;
  private LocalizedTextField _labelText;

  private Button _LaunchPopUpButton;

  private Image _questionMark;
  private Image _tickImage;

  public Sprite FriendCardSprite;

  public MonsterBox BoxOrigin;
  public TeamPanelScript TeamPanelOrigin;
  #endregion

  #region Coroutine Field...
  /// <summary>
  /// The texture this card currently holds; ReleaseTexture hands it back to ImageManager before it
  /// is replaced or the card goes away.
  /// </summary>
  private Texture2D _texture;
  private float _pointerDownTime;
  /// <summary>
  /// Static, so all cards share one pending timer: pressing one card kills any other card's timer.
  /// </summary>
  private static Tween _invokePopUpTween = null;
  /// <summary>
  /// Also set by OnPointerExit, so that releasing after leaving the card is not taken as a click.
  /// </summary>
  private bool _didPopUpOpened;
  /// <summary>
  /// Only serves as the value the tween animates from 0 to 1; the tween is a timer.
  /// </summary>
  private float FakeParamForTween;
  #endregion

  #region Events
  public delegate void CardClickedEvent(MenuMonsterCardScript sender);
  public event CardClickedEvent CardClicked;
  #endregion

  #region Unity CallBacks
  private void Start()
  {
    ResolveGameObjects();
  }

  private void ResolveGameObjects()
  {
    // Cleared on every call, including the early calls made by SetMonster and UpdateMonsterVisual.
    GeneratedPopUp = null;
    // _bottomText being null marks that lookups have not run yet. After the first pass, later
    // calls only reset GeneratedPopUp.
    if (_bottomText == null)
    {
      Transform specialText = transform.FindChild("SpecialText");
      if (specialText != null)
      {
        if (_specialText == null)
        {
          _specialText = specialText.GetComponent<LocalizedTextField>();
        }
      }

      _bottomText = Utils.FindComponent<LocalizedTextField>(gameObject, "BottomText");
      _bgImage = Utils.FindComponent<Image>(gameObject, "CardFrame");
      _rarityImage = Utils.FindComponent<Image>(gameObject, "RarityAnchor/Rarity");
      _monsterImage = Utils.FindComponent<Image>(gameObject, "MonsterImage");

      // Label and Stars are optional children; QuestionMark and Tick are looked up and used
      // without a null check.
      if (transform.FindChild("Label") != null)
      {
        _label = Utils.FindComponent<Image>(gameObject, "Label");
        _labelText = Utils.FindComponent<LocalizedTextField>(_label.gameObject, "Text");
        _label.gameObject.SetActive(false);
      }

      if (transform.FindChild("Stars") != null)
      {

        _listOfStars = new List<Transform>();
        foreach (Transform star in transform.FindChild("Stars"))
        {
          _listOfStars.Add(star);
        }
      }

      _LaunchPopUpButton = transform.GetComponent<Button>();

      _questionMark = Utils.FindComponent<Image>(gameObject, "QuestionMark");
      _questionMark.gameObject.SetActive(false);

      _tickImage = Utils.FindComponent<Image>(gameObject, "Tick");
      _tickImage.gameObject.SetActive(false);
    }
  }

  private void ClickedCard()
  {

  }
  #endregion UnityCallBacks

  #region Accessors...

  public MonsterFusability InTeam
  {
    get
    {
      return _inTeam;
    }
  }

  public bool Leader { get { return _leader; } }

  public bool Friend { get { return _friend; } }

  public bool Ticked { get { return _ticked; } }

  public bool Discovered { get { return _discovered; } }

  public PlayerMonster PlayerMonster { get { return _playerMonster; } }

  public MonsterDefinition Monsterdef
  {
    get
    {
      if (_playerMonster != null)
      {
        return _playerMonster.Definition;
      }

      return null;
    }
  }

  #endregion

  #region Changers...
  /// <summary>
  /// Refits the font after the text changes; anim adds a bump on the number.
  /// </summary>
  public void LevelUp(int level, bool anim = true)
  {
    _bottomText.text = level.ToString();
    BestFitStaticFont.UpdateFontSize(_bottomText);
    if (anim)
    {
      Utils.BumpAnim(_bottomText.transform);
    }
  }

  public void UpdateMonsterVisual()
  {
    ResolveGameObjects();
    // With no monster set, nothing is drawn, since Monsterdef would be null.
    if (_playerMonster == null)
    {
      return;
    }

    if (_hidden)
    {
      _bgImage.sprite = FriendCardSprite;
      _rarityImage.gameObject.SetActive(false);
      PictoImage.gameObject.SetActive(false);
      IndexText.gameObject.SetActive(false);
    }
    else
    {
      _bgImage.sprite = CardsBGSprites[(int) Monsterdef.Element];
      PictoImage.sprite = ElementsSprites[(int) Monsterdef.Element];
      Sprite raritySprite = RaritySprites[(int) Monsterdef.Rarity];
      // The badge is sized to the sprite's texture rect so it shows at the sprite's pixel size.
      if (Discovered && !IsSetUpForPvpMenus)
      {
        _rarityImage.gameObject.SetActive(true);
        _rarityImage.rectTransform.sizeDelta = new Vector2(raritySprite.textureRect.width, raritySprite.textureRect.height);
        _rarityImage.rectTransform.anchoredPosition = Vector2.zero;
        _rarityImage.sprite = raritySprite;
      }

      // For example, Stars = 3 turns on stars 0, 1 and 2 and turns off 3 and 4.
      for (int i = 0; i < 5; i++)
      {
        _listOfStars[i].gameObject.SetActive(i < _playerMonster.Stars);
      }
    }
  }

  public void DisplaySpecialText(int specialIndex = -1)
  {
    // Outside PvP, leader text takes priority over friend text; with neither, the text is cleared.
    if (_specialText != null && !IsSetUpForPvpMenus)
    {
      _specialText.gameObject.SetActive(true);
      if (_leader)
      {
        _specialText.LocalizedText = "teampanel_leader";
      }
      else if (_friend)
      {
        _specialText.LocalizedText = "teampanel_friend";
      }
      else
      {
        _specialText.text = string.Empty;
      }
    }
    else
    {
      // Also reached when _specialText is null, which is then skipped.
      if (_specialText != null)
      {
        _specialText.gameObject.SetActive(false);
      }
      if (IsSetUpForPvpMenus)
      {
        // specialIndex is compared with TailModel.EffectType values: Leader shows red text and
        // Ability shows blue. Any other index shows an empty text in red; -1 only clears the text.
        if (specialIndex != -1)
        {
          string specialText = string.Empty;
          Color color = Color.red;
          if (specialIndex == (int) TailModel.EffectType.Leader)
          {
            specialText = LocalizationManager.Instance.Localize("pvp_leader");
          }
          else if (specialIndex == (int) TailModel.EffectType.Ability)
          {
            specialText = LocalizationManager.Instance.Localize("pvp_caster");
            color = Color.blue;
          }

          _pvpSpecialText.gameObject.SetActive(true);
          _pvpSpecialText.text = specialText;
          _pvpSpecialText.color = color;
          BestFitStaticFont.UpdateFontSize(_pvpSpecialText);
        }
        else
        {
          _pvpSpecialText.text = string.Empty;
        }
      }
    }
  }

  public void SetMonster(NPCMonster def, bool showIndex = false, bool hidden = false)
  {
    // Wraps the NPC monster in a new PlayerMonster. A null def leaves the card unchanged.
    if (def != null)
    {
      SetMonster(new PlayerMonster(def), showIndex, hidden);
    }
  }
  #endregion Accessors...

  public void SetMonsterWithTeamPanel(PlayerMonster def, TeamPanelScript tpOrigin)
  {
    TeamPanelOrigin = tpOrigin;
    SetMonster(def);
  }

  // Main set fonction
  public void SetMonster(PlayerMonster def, bool showIndex = false, bool hidden = false, MonsterFusability inTeam = MonsterFusability.Available, bool discovered = true, MonsterBox origin = null)
  {
    // Resolves children first, because SetMonster can run before Start has.
    ResolveGameObjects();
    BoxOrigin = origin;
    // showIndex swaps the bottom level number for the picto and "#index" display.
    PictoImage.gameObject.SetActive(showIndex);
    IndexText.gameObject.SetActive(showIndex);
    _bottomText.gameObject.SetActive(!showIndex);
    // The tag setters run before _playerMonster is assigned. Visuals that need the monster are
    // redrawn by UpdateMonsterVisual at the end.
    SetDiscovered(discovered);
    SetTicked(false, false);
    SetInTeam(inTeam);
    _playerMonster = def;
    _hidden = hidden;

    if (def != null)
    {
      if (showIndex)
      {
        IndexText.text = "#" + MonsterDefinitionManager.Instance.GetMonster(def.MonsterId).Index;
      }
      else
      {
        int lvl = 0;
        if (_playerMonster != null)
        {
          // The level is derived from the monster's Xp by its definition's LevelForXP.
          lvl = def.Definition.LevelForXP(_playerMonster.Xp);
        }
        _bottomText.text = lvl.ToString();
        BestFitStaticFont.UpdateFontSize(_bottomText);
      }

      // Hides and drops the previous monster's image before requesting the new one, so the old art
      // never shows while loading.
      _monsterImage.enabled = false;
      _monsterImage.sprite = null;
      ReleaseTexture();
      if (discovered)
      {
        // Each registration is matched by ReportObjectLoaded in onMonsterCardReceived.
        // Undiscovered cards request nothing and their image stays disabled.
        LoadingManager.Instance.RegisterObjectToLoad(this);
        ImageManager.Instance.GetTexture(Utils.MonterCardFromId(def.MonsterId), onMonsterCardReceived, true);
      }
      _LaunchPopUpButton.enabled = true;
    }

    // Runs last so the visuals and special text use the state set above.
    UpdateMonsterVisual();
    DisplaySpecialText();
  }

  private void onMonsterCardReceived(string texName, Texture2D tex)
  {
    // Unity's overloaded check is true once the card has been destroyed. The texture is then
    // handed straight back and the load is still reported.
    if (this == null)
    {
      ImageManager.Instance.ReleaseTexture(tex);
      LoadingManager.Instance.ReportObjectLoaded(this);
      return;
    }
    // Each arriving texture replaces the held one, which is released first.
    ReleaseTexture();
    _texture = tex;
    ResolveGameObjects();
    if (tex != null)
    {
      // Pivot (0.5, 0) anchors the sprite at its bottom centre.
      Sprite newSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0));
      _monsterImage.sprite = newSprite;
      if (Discovered)
      {
        _monsterImage.enabled = true;
      }
    }
    LoadingManager.Instance.ReportObjectLoaded(this);
  }

  private void ReleaseTexture()
  {
    ImageManager.Instance.ReleaseTexture(_texture);
    _texture = null;
  }

  private void OnDestroy()
  {
    KillPopUpTween();
    ReleaseTexture();
  }

  /// <summary>
  /// Puts every tag back to its default so a reused pooled card shows none of its previous state.
  /// </summary>
  private void InitializeValue()
  {
    SetTicked(false, false);
    SetHidden(false);
    SetDiscovered(true);
    SetFriend(false);
    SetInTeam(MonsterFusability.Available);
    SetLeader(false);
    SetLabelText(string.Empty, false);
    _openInfoOnShortClick = true;
    _rarityImage.gameObject.SetActive(!IsSetUpForPvpMenus);
    _LaunchPopUpButton.enabled = true;
  }

  public void SetTicked(bool isTarget, bool isPresentInFood)
  {
    // Acts only when the combined ticked state changes. A target tick is tinted (1, 0.55, 0.55)
    // and a food tick is white.
    if (_ticked != (isTarget || isPresentInFood))
    {
      _ticked = isTarget || isPresentInFood;
      _tickImage.gameObject.SetActive(isTarget || isPresentInFood);
      if (isTarget)
      {
        _tickImage.color = new Color(1.0f, 0.55f, 0.55f, 1);
      }
      else
      {
        _tickImage.color = new Color(1.0f, 1.0f, 1.0f, 1);
      }
    }
  }

  public void SetLeader(bool Is)
  {
    // Redraws the special text only when the flag actually changes; SetFriend does the same.
    if (_leader != Is)
    {
      _leader = Is;
      DisplaySpecialText();
    }
  }

  public void SetFriend(bool Is)
  {
    if (Is != _friend)
    {
      _friend = Is;
      DisplaySpecialText();
    }
  }

  public void SetInTeam(MonsterFusability Is)
  {
    if (Is != _inTeam)
    {
      _inTeam = Is;
      // InPvp shows "monstercard_pvp", other values "monstercard_team"; the label shows for
      // anything but Available.
      SetLabelText(Is == MonsterFusability.InPvp ? "monstercard_pvp" : "monstercard_team", Is != MonsterFusability.Available);
    }
  }

  public void SetLabelText(string text, bool enable = true)
  {
    // Cards without a Label child ignore this call.
    if (_label != null)
    {
      _labelText.LocalizedText = text;
      if (_label.gameObject.activeSelf != enable)
      {
        _label.gameObject.SetActive(enable);
      }
    }
  }

  /// <summary>
  /// Turns the card into a face-down friend slot with the friend frame, no stars, no art and a
  /// disabled button. _friend is set directly, and DisplaySpecialText then shows the friend text
  /// unless the card is a leader or in PvP.
  /// </summary>
  public void SetMysteryFriend()
  {
    ResolveGameObjects();
    SetInTeam(MonsterFusability.Available);
    _bgImage.sprite = FriendCardSprite;
    _rarityImage.gameObject.SetActive(false);
    IndexText.gameObject.SetActive(false);
    PictoImage.gameObject.SetActive(false);
    for (int i = 0; i < 5; i++)
    {
      _listOfStars[i].gameObject.SetActive(false);
    }
    _monsterImage.sprite = null;
    ReleaseTexture();

    _LaunchPopUpButton.enabled = false;
    _LaunchPopUpButton.interactable = false;

    _bottomText.text = string.Empty;
    _friend = true;
    DisplaySpecialText();
  }

  public void SetShortClick()
  {
    _openInfoOnShortClick = true;
  }

  public void SetHidden(bool Is)
  {
    // Always redraws, even when the value is unchanged.
    _hidden = Is;
    UpdateMonsterVisual();
    DisplaySpecialText();
  }

  public void SetDiscovered(bool discovered)
  {
    // An undiscovered card shows only the question mark: frame, rarity, art, root Image and popup
    // button are all turned off.
    _discovered = discovered;
    _LaunchPopUpButton.enabled = discovered;
    _bgImage.gameObject.SetActive(discovered);
    _rarityImage.gameObject.SetActive(discovered && !IsSetUpForPvpMenus);
    _monsterImage.gameObject.SetActive(discovered);
    _questionMark.gameObject.SetActive(!discovered);
    gameObject.GetComponent<Image>().enabled = discovered;
  }

  #region Invoke Overrides...
  // Other stuff
  public void OnPointerDown(UnityEngine.EventSystems.BaseEventData data)
  {
    // Each press starts a fresh 0.5 s timer. Finishing it opens the popup; releasing earlier falls
    // through to OnPointerUp as a click.
    _didPopUpOpened = false;
    KillPopUpTween();
    FakeParamForTween = 0;
    _invokePopUpTween = DOTween.To(() => FakeParamForTween, (val) => FakeParamForTween = val, 1, 0.5f)
      .OnComplete(LaunchPopUp)
      .OnUpdate(CheckForceTouch);
  }

  private void CheckForceTouch()
  {
    // Checked on every tween update, so a 3D touch opens the popup without waiting for the timer.
    if (Utils.Is3DTouch())
    {
      KillPopUpTween();
      LaunchPopUp();
    }
  }

  public void OnPointerExit(UnityEngine.EventSystems.BaseEventData data)
  {
    KillPopUpTween();
    // Marks the press as handled so the later pointer up does not count as a click.
    _didPopUpOpened = true;
  }

  public void OnPointerUp(UnityEngine.EventSystems.BaseEventData data)
  {
    KillPopUpTween();
    // A popup opened by the long press sets _didPopUpOpened, so that press does not also raise a
    // click.
    if (!_didPopUpOpened)
    {
      HandleOnClick();
    }
  }

  public void KillPopUpTween()
  {
    if (_invokePopUpTween != null)
    {
      _invokePopUpTween.Kill();
      _invokePopUpTween = null;
    }
  }

  private void LaunchPopUp()
  {
    if (BlockMonsterPopupOpening)
    {
      return;
    }
    // While the tutorial mask is on, only the first-time monster linker step may open the popup.
    if (UIComponentManager.Instance.TutorialMask.MaskEnabled)
    {
      if (!TutorialManager.Instance.DoingFirstTimeMonsterLinker)
      {
        return;
      }
    }

    
    // Needs a monster and a discovered card. Setting _didPopUpOpened stops the pending press from
    // also counting as a click.
    if (_playerMonster != null && _discovered) // Avoid scandal if the card is locked
    {
      _didPopUpOpened = true;
      MonsterPopUp popUp = PopUpManager.Instance.PushPopup("MonsterPopUp") as MonsterPopUp;

      popUp.Configure(_playerMonster, BoxOrigin, TeamPanelOrigin);
      GeneratedPopUp = popUp;
    }
  }

  public void HandleOnClick()
  {
    // The popup, if allowed, opens before CardClicked listeners run; the event is raised whether
    // or not it opened.
    if (_openInfoOnShortClick)
    {
      LaunchPopUp();
    }

    if (CardClicked != null)
    {
      CardClicked(this);
    }
  }
  #endregion Invoke Overrides...

  #region Class Instancers...
  public static MenuMonsterCardScript Instantiate(PlayerMonster monster = null, bool openOnShortClick = true
    , TeamPanelScript tpOrigin = null, bool pooled = true, bool setUpForPvpMenus = false)
  {
    // The prefab is chosen by openOnShortClick. Pooled cards come from PoolManager, others from
    // Resources.Load.
    string prefabName = openOnShortClick ? "MenuMonsterCardShortClick" : "MenuMonsterCard";
    MenuMonsterCardScript NewCard;
    if (pooled)
    {
      NewCard = PoolManager.Instance.Instantiate(prefabName).GetComponent<MenuMonsterCardScript>();
    }
    else
    {
      NewCard = ((GameObject) GameObject.Instantiate(Resources.Load(prefabName) as GameObject, Vector3.zero, Quaternion.identity)).GetComponent<MenuMonsterCardScript>();
    }
    // Set before SetMonster so the rarity badge and special text follow the PvP mode.
    NewCard.IsSetUpForPvpMenus = setUpForPvpMenus;

    if (monster != null)
    {
      NewCard.SetMonsterWithTeamPanel(monster, tpOrigin);
    }

    // Set after SetMonster, so this value is the one the card keeps.
    NewCard._openInfoOnShortClick = openOnShortClick;

    return NewCard;
  }
  #endregion Class Instancers...

  #region Pool Item Logic...
  public override void BeginService()
  {
    // A reused card is re-resolved, gets input events back and has its tags reset before it is
    // shown.
    ResolveGameObjects();
    Utils.SetInputEventsEnables(gameObject, true);
    InitializeValue();
  }

  public override void EndService()
  {
    // The sprite is cleared before the texture behind it is released.
    _monsterImage.sprite = null;
    ReleaseTexture();
  }
  #endregion Pool Item Logic...
}
