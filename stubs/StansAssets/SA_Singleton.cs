// Stand-in for Stan's Assets (foundation): SA_Singleton<T>, the shared instance of a service.
public abstract class SA_Singleton<T> where T : class, new()
{
    static T _instance;

    public static T Instance
    {
        get { return _instance ?? (_instance = new T()); }
    }
}
