using System;
using System.Collections.Generic;

/// <summary>
/// Loads the content managers (the InitialLoadable ones) from the installed content, one after
/// the other in the order their dependencies need: the game config and the texts first, then the
/// definitions, the player's progression, and what builds on it. LoadingComplete is raised when
/// the last one has loaded.
/// </summary>
public class BootLoaderManager
{
	private static BootLoaderManager _instance = new BootLoaderManager();

	private List<InitialLoadable> _toLoad;
	private int _current = -1;
	private bool _loading;

	private BootLoaderManager()
	{
	}

	public static BootLoaderManager Instance
	{
		get { return _instance; }
	}

	public event EventHandler LoadingComplete;

	/// <summary>
	/// The managers, in load order.
	/// </summary>
	private static List<InitialLoadable> Managers()
	{
		return new List<InitialLoadable>
		{
			GlobalGameConfigManager.Instance,
			LocalizationManager.Instance,
			MonsterDefinitionManager.Instance,
			AbilityDefinitionsManager.Instance,
			CampaignsDefinitionManager.Instance,
			ProgressionManager.Instance,
			InboxManager.Instance,
			AlliesCacheManager.Instance,
			InAppManager.Instance,
			OfferManager.Instance,
			GachaManager.Instance,
			NewsManager.Instance,
		};
	}

	/// <summary>
	/// Subscribes onComplete to LoadingComplete (the caller unsubscribes it) and loads the
	/// managers: all of them with forceReload (fresh content), else only those not loaded yet.
	/// While a load runs, a new call only subscribes.
	/// </summary>
	public void LoadContent(EventHandler onComplete, bool forceReload = false)
	{
		if (onComplete != null)
		{
			LoadingComplete -= onComplete;
			LoadingComplete += onComplete;
		}
		if (_loading)
		{
			return;
		}

		_loading = true;
		_toLoad = Managers();
		if (!forceReload)
		{
			_toLoad.RemoveAll(m => m.IsLoaded);
		}
		_current = -1;
		LoadNext();
	}

	private void LoadNext()
	{
		_current++;
		if (_current >= _toLoad.Count)
		{
			_loading = false;
			_toLoad = null;
			if (LoadingComplete != null)
			{
				LoadingComplete(this, EventArgs.Empty);
			}
			return;
		}

		InitialLoadable manager = _toLoad[_current];
		Debug.Log("Loading " + manager.GetType().Name);
		manager.LoadingComplete += OnManagerLoaded;
		try
		{
			manager.LoadContent();
		}
		catch (Exception)
		{
			// The load stops here; a later call starts over.
			manager.LoadingComplete -= OnManagerLoaded;
			_loading = false;
			throw;
		}
	}

	private void OnManagerLoaded()
	{
		// Managers raise their event again on later reloads (a sync reloads the game config), so
		// the loader listens only while it waits for this one.
		_toLoad[_current].LoadingComplete -= OnManagerLoaded;
		LoadNext();
	}
}
