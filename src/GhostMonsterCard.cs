/*
 * Animates a swap between two menu monster cards. A pooled copy showing the first card's monster
 * moves from the first card to the second over 0.2 seconds. It then goes back to the pool and the
 * second card is shown again. The second card is hidden during the move unless the caller passes
 * false.
 */
using UnityEngine;
using DG.Tweening;

public class GhostMonsterCard
{
    public static void ShowGhostMonsterCard(MenuMonsterCardScript card1, MenuMonsterCardScript card2, bool disableTargetDuringAnim = true)
    {
        SoundManager.instance.PlaySoundOnce("Sound/SoundFX/card_swap");

        // The swap sound plays even when either card is missing.
        if (card2 == null || card1 == null)
            return;

        GameObject ghostCard = PoolManager.Instance.Instantiate("MenuMonsterCard");
        MenuMonsterCardScript ghostMMC = ghostCard.GetComponent<MenuMonsterCardScript>();
        ghostMMC.SetMonster(card1.PlayerMonster);
        ghostCard.SetInputEventsEnables(false);
        GameObject canvas = GameObject.Find("Canvas");
        ghostCard.transform.SetParent(canvas.transform, false);
        ghostCard.transform.position = card1.transform.position;

        if (disableTargetDuringAnim)
            card2.gameObject.SetActive(false);

        GameObject ghostCard_tmp = ghostCard;
        MenuMonsterCardScript card2_tmp = card2;

        ghostCard.transform.DOMove(card2.transform.position, .2f).SetEase(Ease.OutQuad).OnComplete(() => { onGhostArrived(ghostCard_tmp, card2_tmp); });

        FrameRateController.Instance.DeclareActivity();
    }

    private static void onGhostArrived(GameObject ghostCard,  MenuMonsterCardScript card)
    {
        PoolManager.Instance.Release(ghostCard);
        // The target is reactivated even if it was never hidden.
        card.gameObject.SetActive(true);
    }
}
