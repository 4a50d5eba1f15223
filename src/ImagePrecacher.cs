/*
 * Loads one image ahead of use. It holds itself in a shared pool and stays registered with
 * LoadingManager until the texture arrives. It then releases its reference at once, so the texture
 * stays cached but can be evicted.
 */
using System.Collections.Generic;
using UnityEngine;

public class ImagePrecacher
{
    private HashSet<ImagePrecacher> _pool;

    public void Start(string imgPath, HashSet<ImagePrecacher> pool)
    {
        _pool = pool;

        pool.Add(this);

        LoadingManager.Instance.RegisterObjectToLoad(this);

        ImageManager.Instance.GetTexture(imgPath, OnPrecachedImageRecieved);
    }

    void OnPrecachedImageRecieved(string texName, Texture2D tex)
    {
        _pool.Remove(this);
        LoadingManager.Instance.ReportObjectLoaded(this);
        // Releasing the reference right away leaves the texture unreferenced, so a later budget
        // cleanup may free it.
        ImageManager.Instance.ReleaseTexture(tex);
    }
}
