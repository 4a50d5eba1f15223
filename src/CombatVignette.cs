using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A monster's card on the fight HUD: its portrait, its element (which abilities can change
/// during the fight), the mark of an ability affecting it, its ability badges, and the fury label
/// that pops when its skill is ready.
/// </summary>
public class CombatVignette : MonoBehaviour
{
    public ContentImage Portrait;
    public Image ElementImage;
    /// <summary>
    /// One sprite per MonsterElement value, in the enum's order.
    /// </summary>
    public List<Sprite> ElementsSprites = new List<Sprite>();
    public GameObject FuryLabel;
    public GameObject AbilityStateIcon;
    public IconGrid AbilityIconStatus;

    private PlayerMonster _monster;

    public PlayerMonster Monster
    {
        get { return _monster; }
        set
        {
            _monster = value;
            if (_monster == null)
            {
                return;
            }
            if (Portrait != null)
            {
                Portrait.ImagePath = Utils.MonterTextureFromId(_monster.MonsterId);
            }
            SetDisplayedElement(_monster.Definition.Element);
            HasAbilityState = false;
        }
    }

    /// <summary>
    /// Shows an ability's mark while one affects the monster.
    /// </summary>
    public bool HasAbilityState
    {
        set
        {
            if (AbilityStateIcon != null)
            {
                AbilityStateIcon.SetActive(value);
            }
        }
    }

    public void SetDisplayedElement(MonsterElement element)
    {
        if (ElementImage != null && (int)element < ElementsSprites.Count)
        {
            ElementImage.sprite = ElementsSprites[(int)element];
        }
    }

    public void HideFuryLabel()
    {
        if (FuryLabel != null)
        {
            Utils.KillAllTweens(FuryLabel.transform, true);
            FuryLabel.SetActive(false);
        }
    }

    /// <summary>
    /// The skill is ready: the fury label pops over the card and the card bumps.
    /// </summary>
    public void SkillReadyAnim()
    {
        if (FuryLabel != null)
        {
            FuryLabel.SetActive(true);
            Utils.KillAllTweens(FuryLabel.transform, true);
            Utils.BumpAnim(FuryLabel.transform);
        }
        Utils.BumpAnim(transform);
    }
}
