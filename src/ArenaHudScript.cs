/*
 * Holds the arena battle HUD's scene references and drives them. Each frame it pins enemy tracker
 * markers above the enemy monsters. StartSkillAnimation mirrors the skill panels according to the
 * side. ReInitFinalElements puts the end-of-match header, result text and continue button back at
 * their start positions and clears their texts. AnimateFinalElements then fills those texts and
 * slides them in. ContinueBackToMenus fades the screen and hands control back to ArenaScript.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class ArenaHudScript : MonoBehaviour
{
  public Button FastForwardButton;
  public Button ContinueButton;

  public Color WinTextColor;
  public Color LoseTextColor;

  public RectTransform HeaderBg;
  public RectTransform FooterBg;

  public RectTransform SubFinalText;
  public RectTransform ContinueButtonTransform;
  public LocalizedTextField _okButton;
  public LocalizedTextField _subFinalText;

  public PVPCombatVignette[] EnnemiesVignettes;
  public PVPCombatVignette[] Vignettes;

  public EnnemiATB[] EnnemiesAtb;
  public EnnemiATB[] PlayersAtb;

  public GameObject[] TeleportPortal;

  public Image[] PlayerWavesCrosses;
  public Image[] EnemyWavesCrosses;

  public Image PlayerSkillLighting;
  public Image EnemySkillLighting;

  public Text PlayerSkillCounter;
  public Text EnemySkillCounter;

  public Text PlayerLeaderSkill;
  public Text EnemyLeaderSkill;

  public Text YouWinText;
  public Text YouLoseText;

  public Text FastForwardText;

  public GameObject[] EnnemiesTrackers;
  public Camera PvPCamera;


  public AbilityAnimation SkillAnimation;

  public RectTransform SkillDescFrame;
  public RectTransform SkillMonster;

  public RectTransform playerTeamHolder;
  public RectTransform opponentTeamHolder;

  public Transform TeamFXHolder;

  public Image SkillSpeedBG;

  public Sprite SkillPlayerBGImage;
  public Sprite SkillOpponentBGImage;

  public ArenaCamera ArenaCamera;

  // Use this for initialization
  void Start () {
  }
  
  // Update is called once per frame
  void Update ()
  {
    // EnnemiesTrackers is indexed in step with ArenaScript.Instance.EnnemyMonsters, so it needs at
    // least as many entries as there are enemies.
    int i = 0;
    foreach (EnnemyScript ennemy in ArenaScript.Instance.EnnemyMonsters)
    {
      RectTransform canvasTransform = transform as RectTransform;
      Rect rect = canvasTransform.rect;
      if (ennemy != null)
      {
        // The point 2.5 units above the enemy is projected to viewport space, where 0 to 1 spans
        // the screen.
        Vector2 viewportPosition = PvPCamera.WorldToViewportPoint(ennemy.transform.position + new Vector3(0f, 2.5f, 0f));
        // Maps the viewport fraction onto the canvas rect; with a rect from (-540,-960) to
        // (540,960), the viewport point (0.5,0.5) gives (0,0).
        EnnemiesTrackers[i].transform.localPosition = new Vector2(
          rect.min.x + (viewportPosition.x * (rect.max.x - rect.min.x)),
          rect.min.y + (viewportPosition.y * (rect.max.y - rect.min.y))
        );
      }

      // Incremented even for null enemies, so each tracker stays tied to its own slot.
      ++i;
    }
  }

  public void StartSkillAnimation(PlayerMonster monster, bool playerSide)
  {
      // A negative x scale mirrors the panel horizontally when the opponent uses the skill.
      SkillAnimation.transform.localScale = new Vector3(playerSide ? 1f : -1f, 1f);
      SkillDescFrame.localScale = new Vector3(playerSide ? 1f : -1f, 1f);
      // The monster image keeps its 1.3 width factor, mirrored like the other panels.
      SkillMonster.localScale = new Vector3(playerSide ? 1.3f : -1.3f, 1f);
      SkillSpeedBG.sprite = playerSide ? SkillPlayerBGImage : SkillOpponentBGImage;
      SkillAnimation.StartAnimation(monster);
  }

  public void OnFastForwardClick()
  {
    ArenaScript.Instance.OnFastForwardClick();
  }

  public void ReInitFinalElements()
  {
    ContinueButton.interactable = true;
    FastForwardButton.gameObject.SetActive(true);
    // These offsets are the start positions that AnimateFinalElements animates away from.
    HeaderBg.anchoredPosition = new Vector2(0f, -102f);
    SubFinalText.anchoredPosition = new Vector2(0f, -300f);
    ContinueButtonTransform.anchoredPosition = new Vector2(0f, -300f);
    FooterBg.anchoredPosition = new Vector2(0f, 106f);

    _subFinalText.text = String.Empty;
    _okButton.text = String.Empty;
  }

  public void AnimateFinalElements(bool win, int dtPoints)
  {
    
    var winmessage = new[]{"arenaend_button_wintext1", "arenaend_button_wintext2", "arenaend_button_wintext3"};
    var failmessage = new[]{"arenaend_button_losetext1", "arenaend_button_losetext2", "arenaend_button_losetext3"};

    if (win)
    {
      // Random.Range with int arguments excludes the upper bound, so the index is 0, 1 or 2.
      _okButton.LocalizedText = winmessage[UnityEngine.Random.Range(0, winmessage.Length)];
      _subFinalText.text = "+" + dtPoints + " " + LocalizationManager.Instance.Localize("pvp_points_long");
      _subFinalText.color = WinTextColor;
      SoundManager.instance.PlaySound("Sound/SoundFX/fusion_success_medium", 1f, 1f, 0f);
    }    
    else
    {
      _okButton.LocalizedText = failmessage[UnityEngine.Random.Range(0, failmessage.Length)];
      // No sign is added on a loss; a negative dtPoints such as -12 shows its own minus.
      _subFinalText.text = dtPoints + " " + LocalizationManager.Instance.Localize("pvp_points_long");
      _subFinalText.color = LoseTextColor;
      SoundManager.instance.PlaySound("Sound/SoundFX/torch_loot", 1f, 1f, 0f);
    }

    SubFinalText.DOAnchorPos(new Vector2(0f, 630f), 0.6f).SetEase(Ease.OutBack);
    ContinueButtonTransform.DOAnchorPos(new Vector2(0f, 220f), 0.6f).SetEase(Ease.OutBounce);
    // Runs after the text is set, so the font size is fitted to the final string.
    BestFitStaticFont.UpdateFontSize(_subFinalText);
  }

  public void ContinueBackToMenus()
  {
    // Disabled so the button can't be pressed again during the fade; ReInitFinalElements turns it
    // back on.
    ContinueButton.interactable = false;
    // TransitBackToMenu is passed as the callback of the fade to black.
    UIComponentManager.Instance.AlphaFading.FadeFromTo(new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 1.1f), 0.2f,
      TransitBackToMenu, false);
  }

  private void TransitBackToMenu()
  {
    ArenaScript.Instance.TransitBackToMenu();
  }
}
