using System;

/// <summary>
/// One item of the daily news (News.json), shown by DailyNewsPopup's NewsDisplay panels.
/// </summary>
public class NewsModel
{
	/// <summary>
	/// Kept in the player's LastNewsSeen once shown.
	/// </summary>
	public string id;

	/// <summary>
	/// Localization keys (a text that is no key shows as it is).
	/// </summary>
	public string title;
	public string body;

	/// <summary>
	/// The picture, a path in Content (e.g. "News/summer_event.jpg").
	/// </summary>
	public string image;

	/// <summary>
	/// The call-to-action button: its text key, and the deep link it travels to
	/// (DeepLinkManager.TravelTo, e.g. "ShopMenu/DiamondShop", "SummonMenu/premium_gacha",
	/// "Offer:StarterPack"). No deep link: the button only closes the news.
	/// </summary>
	public string callToAction;
	public string deepLink;

	/// <summary>
	/// The news shows from start (included) to end (excluded), device local time; open when left
	/// out.
	/// </summary>
	public DateTime start = DateTime.MinValue;
	public DateTime end = DateTime.MaxValue;

	public bool IsCurrent(DateTime now)
	{
		return start <= now && now < end;
	}
}
