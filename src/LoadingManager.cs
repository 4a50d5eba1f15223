using System.Collections.Generic;

/// <summary>
/// Keeps the loads in progress (images, lists being filled...) so that a screen shows only once
/// everything it waits for is there. An object registers before its load and reports when done;
/// a block holds completion off while loads are still being registered. LoadingComplete is raised
/// each time the last pending load ends outside any block.
/// </summary>
public class LoadingManager
{
	public delegate void LoadingCompleteHandler();

	private static LoadingManager _instance = new LoadingManager();

	// Pending loads per object; an object may register several loads.
	private readonly Dictionary<object, int> _pending = new Dictionary<object, int>();
	private int _blocks;

	private LoadingManager()
	{
	}

	public static LoadingManager Instance
	{
		get { return _instance; }
	}

	public event LoadingCompleteHandler LoadingComplete;

	public bool EverythingLoaded
	{
		get { return _pending.Count == 0 && _blocks == 0; }
	}

	public bool IsLoaded(object obj)
	{
		return obj == null || !_pending.ContainsKey(obj);
	}

	public void RegisterObjectToLoad(object obj)
	{
		int count;
		_pending.TryGetValue(obj, out count);
		_pending[obj] = count + 1;
	}

	/// <summary>
	/// Ends one load of obj; a report for an object with no load pending is ignored.
	/// </summary>
	public void ReportObjectLoaded(object obj)
	{
		int count;
		if (!_pending.TryGetValue(obj, out count))
		{
			return;
		}
		if (count > 1)
		{
			_pending[obj] = count - 1;
			return;
		}
		_pending.Remove(obj);
		CheckComplete();
	}

	public void BeginLoadingBlock()
	{
		_blocks++;
	}

	public void EndLoadingBlock()
	{
		if (_blocks > 0)
		{
			_blocks--;
		}
		CheckComplete();
	}

	/// <summary>
	/// Calls handler now when nothing is loading; otherwise subscribes it to LoadingComplete, once
	/// however often it waits (it unsubscribes itself, or through Unsubscribe).
	/// </summary>
	public void WaitEverythingLoaded(LoadingCompleteHandler handler)
	{
		if (EverythingLoaded)
		{
			handler();
		}
		else
		{
			LoadingComplete -= handler;
			LoadingComplete += handler;
		}
	}

	public void Unsubscribe(LoadingCompleteHandler handler)
	{
		LoadingComplete -= handler;
	}

	private void CheckComplete()
	{
		if (EverythingLoaded && LoadingComplete != null)
		{
			LoadingComplete();
		}
	}
}
