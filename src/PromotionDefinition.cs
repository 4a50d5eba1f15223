/*
 * Decides whether a promotion applies to the player now, and which time period makes it apply. A
 * promotion counts only after the tutorial is complete and, for one-time promotions, only while
 * its id is not in the purchased list. After those checks its own periods are tried first, then
 * the periods that server boot data gives for the same id. ShouldBeDisplayed uses IsActive to let
 * an active promotion take the place of the item it replaces.
 */
using System.Collections.Generic;


public class PromotionDefinition
{
    public string replaces;

    public List<PromotionPeriod> timePeriods;

    public string annotation;

    public string tagText;

    public string tagImage;

    public bool oneTimePurchase;

    /// <summary>
    /// Returns the first active period, or null. A null timePeriods list returns null before server
    /// periods are looked at, whereas IsActive treats the same case as active.
    /// </summary>
    public PromotionPeriod CurrentPeriod(string promoId)
    {
        if (!TutorialManager.Instance.StateIsHigherOrEqualThan(TutorialStep.TutorialComplete))
        {
            return null;
        }

        if (oneTimePurchase && ProgressionManager.Instance.PlayerData.OneTimePromotionPurchased.Contains(promoId))
        {
            return null;
        }

        if (timePeriods == null)
        {
            return null;
        }

        foreach (PromotionPeriod promotionPeriod in timePeriods)
        {
            if (promotionPeriod.IsActive(promoId))
            {
                return promotionPeriod;
            }
        }

        // All local periods were inactive, so periods from server entries whose id equals promoId
        // are tried in order.
        List<PromotionActivation> promos = UpdateManager.GetLocalRegistry().ServerBootData.version.Promos;

        if (promos != null)
        {
            foreach (PromotionActivation promotionActivation in promos)
            {
                if (promotionActivation.promotionID == promoId && promotionActivation.timePeriods != null)
                {
                    foreach (PromotionPeriod promotionPeriod2 in promotionActivation.timePeriods)
                    {
                        if (promotionPeriod2.IsActive(promoId))
                        {
                            return promotionPeriod2;
                        }
                    }
                }
            }
        }

        return null;
    }

    public bool IsActive(string promoId)
    {
        if (!TutorialManager.Instance.StateIsHigherOrEqualThan(TutorialStep.TutorialComplete))
        {
            return false;
        }

        if (oneTimePurchase && ProgressionManager.Instance.PlayerData.OneTimePromotionPurchased.Contains(promoId))
        {
            return false;
        }

        // No local periods means no time limit, so the promotion is active once the gates above
        // pass.
        if (timePeriods == null)
        {
            return true;
        }

        foreach (PromotionPeriod promotionPeriod in timePeriods)
        {
            if (promotionPeriod.IsActive(promoId))
            {
                return true;
            }
        }

        List<PromotionActivation> promos = UpdateManager.GetLocalRegistry().ServerBootData.version.Promos;

        if (promos != null)
        {
            foreach (PromotionActivation promotionActivation in promos)
            {
                if (promotionActivation.promotionID == promoId)
                {
                    // A matching server entry with no periods also activates the promotion.
                    if (promotionActivation.timePeriods == null)
                    {
                        return true;
                    }

                    foreach (PromotionPeriod promotionPeriod2 in promotionActivation.timePeriods)
                    {
                        if (promotionPeriod2.IsActive(promoId))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// An item without a promotion is always shown, and substitute is set to the first item whose
    /// active promotion replaces it. An item with a promotion is shown only if it replaces nothing
    /// and is active. Example: for plain item A and item B whose active promotion replaces A, A
    /// gives true with substitute B, and B gives false, so B appears only in A's place.
    /// </summary>
    public static bool ShouldBeDisplayed(IPromotionableContent itemPromo, List<IPromotionableContent> items, out IPromotionableContent substitute)
    {
        substitute = null;

        if (itemPromo.Promotion == null)
        {
            foreach (IPromotionableContent content in items)
            {
                PromotionDefinition promotion = content.Promotion;
                if (promotion != null && promotion.IsActive(content.ContentId))
                {
                    string replaces = promotion.replaces;
                    if (!string.IsNullOrEmpty(replaces) && itemPromo.ContentId == replaces)
                    {
                        substitute = content;
                        return true;
                    }
                }
            }

            return true;
        }

        return string.IsNullOrEmpty(itemPromo.Promotion.replaces) && itemPromo.Promotion.IsActive(itemPromo.ContentId);
    }

    /// <summary>
    /// Returns true only when a one-time promotion's id is added for the first time; every other
    /// case returns false and changes nothing.
    /// </summary>
    public static bool RegisterPromotionConsumption(IPromotionableContent content)
    {
        if (content != null &&
            content.Promotion != null &&
            content.Promotion.oneTimePurchase &&
            !ProgressionManager.Instance.PlayerData.OneTimePromotionPurchased.Contains(content.ContentId))
        {
            ProgressionManager.Instance.PlayerData.OneTimePromotionPurchased.Add(content.ContentId);
            return true;
        }

        return false;
    }
}
