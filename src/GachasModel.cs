using System.Collections.Generic;

/// <summary>
/// Root object of the gachas JSON (Gachas.json): the gachas of the summon menus, the one the
/// tutorial summons from, and the one star boxes draw from.
/// </summary>
public class GachasModel
{
	public List<GachaModel> gachas = new List<GachaModel>();
	public GachaModel tutoGacha;
	public GachaModel starBoxGacha;
}
