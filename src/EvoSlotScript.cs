using UnityEngine;

/// <summary>
/// A fuel slot of the evolution screen (prefab "CardSlotEvo", beside its DropSlot). It either
/// shows, under the fuel card that fills it, the card of the monster the evolution needs there,
/// or is blocked when the evolution needs no monster in it.
/// </summary>
public class EvoSlotScript : MonoBehaviour
{
    /// <summary>
    /// Shown while the slot is blocked.
    /// </summary>
    public GameObject BlockedVisual;

    private MenuMonsterCardScript _card;
    private bool _isBlock;

    /// <summary>
    /// The card of the monster needed here (null when blocked).
    /// </summary>
    public MenuMonsterCardScript Card
    {
        get { return _card; }
    }

    public bool IsBlock
    {
        get { return _isBlock; }
    }

    public bool IsCard
    {
        get { return _card != null; }
    }

    /// <summary>
    /// Shows the card of the monster needed. A placeholder card stays under the fuel card, and a
    /// tap on it opens the monster's pop-up (where to find it).
    /// </summary>
    public void SetCard(PlayerMonster monster, bool placeholder)
    {
        ClearCard();
        _isBlock = false;
        if (BlockedVisual != null)
        {
            BlockedVisual.SetActive(false);
        }

        _card = MenuMonsterCardScript.Instantiate(monster, placeholder);
        // Fuel cards are placed after it, so they cover it.
        Utils.KeepSizeButChangeParent(_card.transform, transform, Vector3.zero);
    }

    /// <summary>
    /// No monster is needed in this slot.
    /// </summary>
    public void SetBlock()
    {
        ClearCard();
        _isBlock = true;
        if (BlockedVisual != null)
        {
            BlockedVisual.SetActive(true);
        }
    }

    private void ClearCard()
    {
        if (_card != null)
        {
            PoolManager.Instance.Release(_card.gameObject);
            _card = null;
        }
    }

    void OnDestroy()
    {
        _card = null;
    }
}
