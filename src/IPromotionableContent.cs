//-------------------------------------------------------------------------
// Capture of common members/properties
//-------------------------------------------------------------------------
public interface IPromotionableContent
{
    /// <summary>
    /// Has a setter, so each implementer must accept an assigned promotion.
    /// </summary>
    PromotionDefinition Promotion { get; set; }
    string ContentId { get; }
}
