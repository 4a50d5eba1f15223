/// <summary>
/// Gacha payment kinds and chest special items; None is 0.
/// </summary>
public enum GachaType
{
    HardCurrency,
    Cristal,
    SpecialItem
}

public enum ChestSpecialItem
{
    None,
    GoldKey,
    BlueCristal,
    GreenCristal,
    RedCristal
}
