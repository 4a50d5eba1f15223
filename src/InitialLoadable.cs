using UnityEngine;

/// <summary>
/// Initial loadable
/// Generic Initialiser for manager classes that has primary setup functions before loading
/// </summary>
public abstract class InitialLoadable
{
    /// <summary>
    /// Subclasses set IsLoaded and then call OnLoadingComplete once their content is ready.
    /// </summary>
    protected bool _isLoaded;


	#region CALL BACK
	public delegate void SimpleCallBack();
	private SimpleCallBack _loadingComplete;
	public event SimpleCallBack LoadingComplete
	{
		[System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		add { _loadingComplete += value; }
		[System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		remove { _loadingComplete -= value; }
	}
	#endregion


	#region PROPERTY
	public bool IsLoaded
	{
		get { return _isLoaded; }
		set { _isLoaded = value; }
	}
	#endregion

    /// <summary>
    /// loads from file (cache) 
    /// </summary>
    public virtual void LoadContent()
    {

    }

    protected void OnLoadingComplete()
    {
        // Only subscribers present at this call are notified; later ones are never called
        // retroactively.
        if (_loadingComplete != null)
            _loadingComplete();
    }

}
