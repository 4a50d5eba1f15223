/*
 * Links a promotion id to extra time periods that can activate it.
 */
using System.Collections.Generic;

public class PromotionActivation
{
    public string promotionID;

    public List<PromotionPeriod> timePeriods;
}
