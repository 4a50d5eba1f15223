using System;
using System.Collections.Generic;

/// <summary>
/// The daily news of the content (News.json, a list of NewsModel) and which of them the player has
/// seen.
/// </summary>
public class NewsManager : InitialLoadable
{
	private static NewsManager _instance = new NewsManager();
	public static NewsManager Instance { get { return _instance; } }

	/// <summary>
	/// Raised when news are marked as seen.
	/// </summary>
	public event Utils.CallbackHandler OnLastNewsSeenUpdated;

	private List<NewsModel> _news = new List<NewsModel>();

	private NewsManager() { }

	public override void LoadContent()
	{
		base.LoadContent();
		FileManager.Instance.GetJSONObjectAsync<List<NewsModel>>("News.json", OnJSONLoaded, true);
	}

	private void OnJSONLoaded(string fileName, List<NewsModel> news)
	{
		// A missing file means no news.
		_news = news ?? new List<NewsModel>();
		_isLoaded = true;
		OnLoadingComplete();
	}

	/// <summary>
	/// The news showing now, in file order; never null.
	/// </summary>
	public List<NewsModel> GetCurrentDailyNews()
	{
		DateTime now = DateTime.Now;
		return _news.FindAll(n => n.IsCurrent(now));
	}

	/// <summary>
	/// Marks the news as seen. Ids of news no longer showing are forgotten.
	/// </summary>
	public void UpdateLastNewsSeen(List<NewsModel> newsList)
	{
		List<string> seen = ProgressionManager.Instance.PlayerData.LastNewsSeen;
		foreach (NewsModel news in newsList)
		{
			if (!seen.Contains(news.id))
			{
				seen.Add(news.id);
			}
		}

		List<NewsModel> current = GetCurrentDailyNews();
		seen.RemoveAll(id => !current.Exists(n => n.id == id));

		if (OnLastNewsSeenUpdated != null)
		{
			OnLastNewsSeenUpdated(this);
		}
	}
}
