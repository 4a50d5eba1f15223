/*
 * Pools GameObjects loaded from Resources so that repeated spawns reuse inactive instances instead
 * of creating new ones. Instantiate takes an object from the queue for a resource path, or creates
 * one from the cached prefab, then records it as issued, detaches it and activates it. Release
 * puts an issued object back in its queue, deactivates it and parents it under a hidden root that
 * survives scene loads. Components deriving from PoolableMonoBehaviour are told when an object
 * starts and stops being used, and an optional lifetime schedules a release that an earlier
 * release cancels.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PoolManager
{
    class PooledRessource
    {
        public GameObject ressource;
        public Queue<GameObject> pool = new Queue<GameObject>();
    }

    private GameObject _poolRoot;
    private Dictionary<string, PooledRessource> _pools = new Dictionary<string, PooledRessource>();
    /// <summary>
    /// Maps each object currently handed out to the path it was requested with; only these objects
    /// go back into a queue on release.
    /// </summary>
    private Dictionary<GameObject, string> _issuedObjects = new Dictionary<GameObject, string>();
    private Dictionary<GameObject, Tween> _lifeTimers = new Dictionary<GameObject, Tween>();

    // ------------------------------------------------------------------------------ singleton construction
    private PoolManager()
    {
        // Any leftover root with the same name is destroyed first. The new root is inactive, so
        // everything parented under it stays hidden.
        if (_poolRoot == null)
        {
            var found = GameObject.Find("GameObjectPools");
            if (found != null)
                GameObject.Destroy(found);

            _poolRoot = new GameObject("GameObjectPools");
            _poolRoot.SetActive(false);
            GameObject.DontDestroyOnLoad(_poolRoot);
        }
    }

    static readonly PoolManager _instance = new PoolManager();
    public static PoolManager Instance
    {
        get
        {
            return _instance;
        }
    }

    // ------------------------------------------------------------------------------ destruction

    ~PoolManager()
    {
        if (_poolRoot != null)
        {
            GameObject.Destroy(_poolRoot);
            _poolRoot = null;
        }
    }

    // ------------------------------------------------------------------------------ pool management
    PooledRessource GetPool(string prefabName)
    {
        PooledRessource result;
        // Pools are created lazily and cached by the exact path string, so each path's prefab is
        // loaded from Resources only on its first request.
        if (_pools.TryGetValue(prefabName, out result))
        {
            return result;
        }

        result = new PooledRessource();
        _pools[prefabName] = result;
        result.ressource = Resources.Load(prefabName) as GameObject;
        return result;
    }

    public GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, float lifeTime)
    {
        GameObject res = Instantiate(prefabName, position, rotation);
        // After lifeTime seconds the object goes back to its queue; if it is released earlier,
        // the timer is cancelled.
        _lifeTimers[res] = DOVirtual.DelayedCall(lifeTime, () => OnLifeTimeOver(res));
        return res;
    }

    private void OnLifeTimeOver(GameObject obj)
    {
        _lifeTimers.Remove(obj);
        Release(obj);
    }

    public GameObject Instantiate(string prefabName)
    {
        return Instantiate(prefabName, Vector3.zero, Quaternion.identity);
    }

    public GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
    {
        GameObject result = null;

        PooledRessource prefabData = GetPool(prefabName);
        if (prefabData.pool.Count == 0)
        {
            result = GameObject.Instantiate(prefabData.ressource) as GameObject;
        }
        else
        {
            result = prefabData.pool.Dequeue();
        }

        _issuedObjects[result] = prefabName;

        if (result != null)
        {
            // Dequeued objects are still parented under the root here. BeginService detaches them
            // with worldPositionStays false, so these local values become world values, and the
            // scale is reset to the prefab's.
            result.transform.localPosition = position;
            result.transform.localRotation = rotation;
            result.transform.localScale = prefabData.ressource.transform.localScale;

            result.name = GetPrefabNameWithoutPath(prefabName) + "(pooled)";
            // ReleaseAll finds issued objects by this name suffix and tag.
            result.tag = "PooledResource";

            BeginService(result);
        }
        else
        {
            Debug.LogWarning("Pool manager using null object");
        }

        return result;
    }

    public void ReleaseAll(string prefabName)
    {
        // FindGameObjectsWithTag returns only active objects, so queued ones under the inactive
        // root are skipped. Matching uses only the file name, so both "Effects/Spark" and
        // "UI/Spark" match "Spark(pooled)".
        GameObject[] pooledObjects = GameObject.FindGameObjectsWithTag("PooledResource");
        prefabName = GetPrefabNameWithoutPath(prefabName);
        if (prefabName != null && pooledObjects != null && pooledObjects.Length > 0)
        {
            foreach (GameObject obj in pooledObjects)
            {
                if (obj.name == (prefabName + "(pooled)"))
                {
                    Release(obj);
                }
            }
        }
    }

    string GetPrefabNameWithoutPath(string strPath)
    {
        // Returns the part after the last slash, so "Effects/Spark" gives "Spark"; a path without
        // slashes comes back unchanged.
        string[] path = strPath.Split(new char[] { '/' });
        if (path.Length > 0)
            return path[path.Length - 1];

        return null;
    }

    public void Release(GameObject obj)
    {
        string prefabName = null;
        Tween timer;
        // The pending lifetime timer is killed first so it cannot release the object again after
        // it has been reissued.
        if (_lifeTimers.TryGetValue(obj, out timer))
        {
            _lifeTimers.Remove(obj);
            timer.Kill();
        }
        // Objects not currently recorded as issued are destroyed instead of being queued.
        if (!_issuedObjects.TryGetValue(obj, out prefabName))
        {
            GameObject.Destroy(obj);
            return;
        }

        _issuedObjects.Remove(obj);
        PooledRessource pool = GetPool(prefabName);
        pool.pool.Enqueue(obj);

        EndService(obj);
    }

    public void PreWarm(string prefabName, int amount)
    {
        PooledRessource ressource = GetPool(prefabName);

        // Instantiate draws from the queue before creating new objects. With 3 queued and amount
        // 5, the loop takes the 3 and creates 2, and releasing them all leaves 5 queued.
        if (ressource.pool.Count >= amount)
            return;

        List<GameObject> tmp = new List<GameObject>();
        for (int i = 0; i < amount; i++)
            tmp.Add(Instantiate(prefabName));

        foreach (GameObject go in tmp)
            Release(go);

        tmp.Clear();
    }

    public void Destroy(string prefabName)
    {
    }

    public void DestroyAll(bool destroyGameObjects = true, bool destroyIssued = false)
    {
        // Issued objects are destroyed only when both flags are true; with destroyGameObjects
        // false, queued objects are just dropped from their queues. Clearing the pools makes the
        // next request reload its prefab.
        if (destroyGameObjects)
        {
            if (destroyIssued)
            {
                foreach (KeyValuePair<GameObject, string> go in _issuedObjects)
                    GameObject.Destroy(go.Key);

                _issuedObjects.Clear();
            }
        }

        foreach (KeyValuePair<string, PooledRessource> ressource in _pools)
        {
            while (destroyGameObjects && ressource.Value.pool.Count > 0)
                GameObject.Destroy(ressource.Value.pool.Dequeue());

            ressource.Value.pool.Clear();
            ressource.Value.ressource = null;
        }

        _pools.Clear();
    }

    // ------------------------------------------------------------------------------ pool handling

    void BeginService(GameObject result)
    {
        var poolable = result.GetComponent<PoolableMonoBehaviour>();
        
        // The object moves to the scene root before activation, and its component is notified only
        // once the object is active.
        result.transform.SetParent(null, false);
        result.SetActive(true);

        if (poolable != null)
            poolable.BeginService();
    }

    void EndService(GameObject result)
    {
        if (result != null)
        {
            // The component is notified while the object is still active; after that the object is
            // deactivated and moved under the hidden root.
            var poolable = result.GetComponent<PoolableMonoBehaviour>();
            if (poolable != null)
                poolable.EndService();

            result.SetActive(false);

            try
            {
                result.transform.SetParent(_poolRoot.transform, false);
            }
            catch
            {
                Debug.LogWarning("Failed releasing " + result.name );
            }
        }
    }
}
