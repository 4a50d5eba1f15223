/// <summary>
/// What MonsterDefinition.Type derives from the ability and the id: Regular monsters fight, the
/// others are material for evolution, fusion or selling.
/// </summary>
public enum MonsterType
{
    Regular,
    EvoMaterial,
    FusionMaterial,
    SellMaterial
}
