/*
 * A singleton texture cache with reference counting and a memory budget. GetTexture serves a
 * cached texture at once, or joins or starts one asynchronous FileManager load per name.
 * LoadingComplete stores the finished texture with one reference per waiting caller, and callers
 * hand references back through ReleaseTexture. The LRU list runs from least to most recently used.
 * Once estimated memory passes the budget, unreferenced entries are destroyed from the front of
 * the list.
 */
using System.Collections.Generic;
using UnityEngine;

public class ImageManager
{
    public delegate void ImageLoadFinishedHandler(string texName, Texture2D tex);

    const int _memoryBudget = 41943040; //40M bytes, 41.9M bytes
    private int _totalMemorySize;


    /// <summary>
    /// Collects every callback waiting on one pending load, so each name is fetched only once.
    /// </summary>
    class LoadingImage
    {
        public List<ImageLoadFinishedHandler> DelegatesToCall = new List<ImageLoadFinishedHandler>();
        public bool GenerateMipmaps;

        public void OnImageLoadFinished(string texName, Texture2D tex)
        {
            // A failed load is replaced by the errorTex resource, so callbacks get a texture
            // instead of null. DisposeTexture spares that texture by its name.
            if (tex == null)
            {
                tex = Resources.Load<Texture2D>("errorTex");
            }

            tex.wrapMode = TextureWrapMode.Clamp;

            // The texture is cached before the callbacks run, so a callback that asks for the same
            // name again hits the cache. The starting reference count is the number of registered
            // callbacks.
            ImageManager.Instance.LoadingComplete(texName, tex, DelegatesToCall.Count);

            foreach (ImageLoadFinishedHandler iTemp in DelegatesToCall)
            {
                if (iTemp != null)
                    iTemp(texName, tex);
            }
        }
    }

    public class LoadedImage
    {
        public int memorySize;
        public int _refCount;

        private string _key;
        private Texture2D _strongReference;

        public LoadedImage(Texture2D tex, int refCount, string key)
        {
            Texture = tex;
            _refCount = refCount;
            _key = key;
        }

        public string Key
        {
            get
            {
                return _key;
            }
        }

        /// <summary>
        /// Rounds up to a power of two, with 16 as the minimum. For example, 10 gives 16, 100 gives
        /// 128 and 256 stays 256.
        /// </summary>
        private int ToPowerOfTwo(int size)
        {
            int ret = 16;
            while (size > ret)
                ret *= 2;

            return ret;
        }

        public bool IsUsed
        {
            get
            {
                return _refCount > 0;
            }
        }

        /// <summary>
        /// The count is clamped at zero, so extra releases cannot make the entry look used again.
        /// </summary>
        public void Release()
        {
            _refCount--;
            if (_refCount < 0)
            {
                _refCount = 0;
            }
        }

        public void AddReference()
        {
            _refCount++;
        }

        public Texture2D Texture
        {
            set
            {
                _strongReference = value;

                // Example: a 300 by 200 texture is estimated at 512 * 256 * 4 = 524288 bytes. With
                // mipmaps, integer arithmetic gives 699050.
                memorySize = ToPowerOfTwo(value.width) * ToPowerOfTwo(value.height) * 4;
                if (value.mipmapCount > 1)
                    memorySize = memorySize * 4 / 3;
            }
            get
            {
                return _strongReference;
            }
        }

        public void DisposeTexture()
        {
            if (_strongReference.name != "errorTex")
            {
                Object.Destroy(_strongReference);
            }
            _strongReference = null;
        }
    }

    public class SortLoadedImages : IComparer<LoadedImage>
    {
        /// <summary>
        /// Sorts by reference count, highest first. DumpContent uses this order.
        /// </summary>
        public int Compare(LoadedImage x, LoadedImage y)
        {
            if (x._refCount == y._refCount)
            {
                return 0;
            }
            else if (x._refCount < y._refCount)
            {
                return 1;
            }

            return -1;
        }
    }

    private Dictionary<string, LoadedImage> _textures = new Dictionary<string, LoadedImage>();
    private Dictionary<string, LoadingImage> _loadingImages = new Dictionary<string, LoadingImage>();
    List<LoadedImage> _loadedImagesLRU = new List<LoadedImage>(); //attention, gros n²
    Dictionary<Texture2D, LoadedImage> _loadedImagesByReference = new Dictionary<Texture2D, LoadedImage>();

    HashSet<ImagePrecacher> _precachers = new HashSet<ImagePrecacher>();

    #region instance
    ImageManager()
    {
    }

    static ImageManager _instance = new ImageManager();
    public static ImageManager Instance
    {
        get
        {
            return _instance;
        }
    }
    #endregion

    /// <summary>
    /// Destroys every cached texture and clears all indexes and the memory total. Entries in
    /// _loadingImages are left in place, so pending loads still complete into the cache.
    /// </summary>
    public void Reset()
    {
        for (int i = 0; i < _loadedImagesLRU.Count; i++)
        {
            _loadedImagesLRU[i].DisposeTexture();
        }

        _textures.Clear();
        _loadedImagesLRU.Clear();
        _loadedImagesByReference.Clear();
        _totalMemorySize = 0;
    }

    public void ReleaseTexture(Texture2D texture)
    {
        if (texture == null)
        {
            return;
        }

        LoadedImage li = null;
        if (_loadedImagesByReference.TryGetValue(texture, out li))
        {
            li.Release();
        }
    }

    /// <summary>
    /// Every call counts as one reference, whether the texture is already cached or still loading.
    /// The caller must pass the texture to ReleaseTexture to let it be evicted.
    /// </summary>
    public void GetTexture(string texName, ImageLoadFinishedHandler onImageLoaded, bool generateMipmaps = false)
    {
        // The argument is overwritten here, so every load is recorded with GenerateMipmaps false.
        generateMipmaps = false;
        LoadedImage li = null;
        if (_textures.TryGetValue(texName, out li))
        {
            li.AddReference();

            SetLastUsed(li);

            if (onImageLoaded != null)
            {
                onImageLoaded(texName, li.Texture);
            }

            return;
        }

        LoadingImage load = null;
        if (!_loadingImages.TryGetValue(texName, out load))
        {
            load = new LoadingImage();
            load.GenerateMipmaps = generateMipmaps;

            _loadingImages[texName] = load;
            load.DelegatesToCall.Add(onImageLoaded);

            FileManager.Instance.GetImageFileAsync(
                texName,
                load.OnImageLoadFinished);
        }
        else
        {
            load.DelegatesToCall.Add(onImageLoaded);
        }
    }

    internal void LoadingComplete(string imageKey, Texture2D texture, int refCount)
    {
        _loadingImages.Remove(imageKey);

        LoadedImage li = new LoadedImage(texture, refCount, imageKey);
        SetLastUsed(li);
        _totalMemorySize += li.memorySize;
        _textures[imageKey] = li;
        _loadedImagesByReference[texture] = li;

        // Only a non-aggressive cleanup runs here. It stops as soon as the total is back within
        // budget.
        if (_totalMemorySize > _memoryBudget)
        {
            CleanupDeadReferences(false);
        }
    }

    public void DumpContent()
    {
        List<LoadedImage> lst = new List<LoadedImage>();
        lst.AddRange(_loadedImagesLRU);
        lst.Sort(new SortLoadedImages());

        foreach (LoadedImage li in lst)
        {
            string name = li.Key;
            name = CleanName(name);
            Debug.Log(string.Format("{0}-{1} # " + name + " ({2}) Kb", li._refCount, _loadedImagesLRU.IndexOf(li), (li.memorySize / 1024f).ToString("0.00")));
        }

        Debug.Log("Total used :: " + (_totalMemorySize / 1024f).ToString("0.00"));
    }

    /// <summary>
    /// Returns the last path segment in lower case. For example, "UI/Icons/Gold.png" gives
    /// "gold.png". A name with no separator is returned unchanged, with its case kept.
    /// </summary>
    public string CleanName(string name)
	{
	  	string n = name.ToLower();
	    string[] tmp;
	    if (n.Contains("/"))
		tmp = n.Split('/');
	    else if (n.Contains("\\"))
		tmp = n.Split('\\');
	    else
		return name;

	    return tmp[tmp.Length - 1];
	}
	

    /// <summary>
    /// Walks the LRU list from its least recently used end and frees entries that have no
    /// references. In non-aggressive mode it stops once the total is within budget, even if that
    /// happens on an entry still in use. In aggressive mode it frees every unreferenced entry.
    /// </summary>
    public void CleanupDeadReferences(bool aggressive = false)
    {
        for (int i = 0; i < _loadedImagesLRU.Count; i++)
        {
            LoadedImage li = _loadedImagesLRU[i];
            if (!li.IsUsed)
            {
                _totalMemorySize -= li.memorySize;

                _textures.Remove(li.Key);
                _loadedImagesByReference.Remove(li.Texture);
                _loadedImagesLRU.RemoveAt(i--);
                li.DisposeTexture();
            }

            if (_totalMemorySize <= _memoryBudget && !aggressive)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Moves the entry to the end of the list, marking it as most recently used. A new entry is
    /// simply appended.
    /// </summary>
    private void SetLastUsed(LoadedImage li)
    {
        int index = _loadedImagesLRU.IndexOf(li);
        if (index == -1) //nouveau
        {
            _loadedImagesLRU.Add(li);
        }
        else if (index != _loadedImagesLRU.Count - 1) //deja present et pas en fin de liste
        {
            _loadedImagesLRU.RemoveAt(index);
            _loadedImagesLRU.Add(li);
        }

    }

    /// <summary>
    /// The precacher adds itself to _precachers, which keeps it reachable until its load finishes.
    /// </summary>
    public void PreCache(string imagePath)
    {
        ImagePrecacher pc = new ImagePrecacher();
        pc.Start(imagePath, _precachers);
    }
}
