using System.Collections.Generic;

/// <summary>
/// The gachas of the content (Gachas.json, a GachasModel): which ones each summon menu shows, as
/// their promotions decide, and how many have a promotion not seen yet.
/// </summary>
public class GachaManager : InitialLoadable
{
	private static GachaManager _instance = new GachaManager();
	public static GachaManager Instance { get { return _instance; } }

	/// <summary>
	/// Raised when the gachas, or the promotions shown on them, change.
	/// </summary>
	public event Utils.CallbackHandler OnGachaOffersUpdate;

	public GachasModel GachasModel { get; private set; }

	private GachaManager()
	{
		GachasModel = new GachasModel();
	}

	public override void LoadContent()
	{
		base.LoadContent();
		FileManager.Instance.GetJSONObjectAsync<GachasModel>("Gachas.json", OnJSONLoaded, true);
	}

	private void OnJSONLoaded(string fileName, GachasModel gachas)
	{
		// A missing file leaves no gacha.
		GachasModel = gachas ?? new GachasModel();
		_isLoaded = true;

		if (OnGachaOffersUpdate != null)
		{
			OnGachaOffersUpdate(this);
		}
		OnLoadingComplete();
	}

	/// <summary>
	/// The gachas that a summon menu ("Main", "PvP") shows now, in file order: a gacha with a
	/// promotion shows while it is active, and an active promotion that replaces a gacha shows in
	/// its place (PromotionDefinition.ShouldBeDisplayed). A new list each call.
	/// </summary>
	public List<GachaModel> GetDisplayedGachas(string context)
	{
		List<GachaModel> inContext = GachasModel.gachas.FindAll(g => g.IsShownIn(context));
		List<IPromotionableContent> candidates = inContext.ConvertAll(g => (IPromotionableContent)g);

		List<GachaModel> displayed = new List<GachaModel>();
		foreach (GachaModel gacha in inContext)
		{
			IPromotionableContent substitute;
			if (PromotionDefinition.ShouldBeDisplayed(gacha, candidates, out substitute))
			{
				displayed.Add(substitute != null ? (GachaModel)substitute : gacha);
			}
		}
		return displayed;
	}

	public GachaModel GetGachaById(string id)
	{
		return GachasModel.gachas.Find(g => g.id == id);
	}

	/// <summary>
	/// The gachas shown now, in any summon menu, that can give this monster.
	/// </summary>
	public List<GachaModel> FindMonsterInGacha(string monsterId)
	{
		List<IPromotionableContent> candidates = GachasModel.gachas.ConvertAll(g => (IPromotionableContent)g);

		List<GachaModel> found = new List<GachaModel>();
		foreach (GachaModel gacha in GachasModel.gachas)
		{
			IPromotionableContent substitute;
			if (PromotionDefinition.ShouldBeDisplayed(gacha, candidates, out substitute))
			{
				GachaModel shown = substitute != null ? (GachaModel)substitute : gacha;
				if (!found.Contains(shown) && shown.loots.Exists(l => l.monsterId == monsterId))
				{
					found.Add(shown);
				}
			}
		}
		return found;
	}

	/// <summary>
	/// The number of gachas of the main summon menu whose promotion has not been seen, as a badge
	/// text. The summon menu marks them seen when it shows them.
	/// </summary>
	public string GetNewGachaOffers()
	{
		int count = 0;
		foreach (GachaModel gacha in GetDisplayedGachas("Main"))
		{
			if (gacha.Promotion != null && !ProgressionManager.Instance.PlayerData.HasPromotionBeSeen(gacha.ContentId))
			{
				count++;
			}
		}
		return count.ToString();
	}
}
