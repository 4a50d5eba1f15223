/*
 * Loads sprites from Resources paths and computes crop rectangles that fit a texture to a
 * RectTransform's aspect ratio. GetSprite loads all sprites under a path once, caches them by path
 * and finds one by name, returning null if none matches.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public static class SpriteUtils
{
    private static Dictionary<string, Sprite[]> _spritesCache = new Dictionary<string, Sprite[]>();

    public static Sprite GetSprite(string ressourceName, string spriteName)
    {
        Sprite[] sprites;
        if (!_spritesCache.TryGetValue(ressourceName, out sprites))
        {
            sprites = Resources.LoadAll<Sprite>(ressourceName);
            _spritesCache[ressourceName] = sprites;
            for (int i = 0; i < sprites.Length; i++)
            {
                // Kept alive across scene loads so the cached array keeps valid sprites.
                UnityEngine.Object.DontDestroyOnLoad(sprites[i]);
            }
        }

        for (int i = 0; i < sprites.Length; i++)
        {
            Sprite item = sprites[i];
            if (item.name == spriteName)
            {
                return item;
            }
        }

        return null;
    }

    public static Rect GetCroppedRect(RectTransform spriteTrans, Texture2D texture, float vAlign = 0.5f, float hAlign = 0.5f)
    {
        Rect cropRect = new Rect();
        // Example: rect 100x50, texture 400x400 gives scaleWidth 800, not below 400, so
        // scaleHeight 200 yields a 400x200 crop at y 100 for vAlign 0.5.
        float scaleWidth = spriteTrans.rect.width * texture.height / spriteTrans.rect.height;
        float scaleHeight = spriteTrans.rect.height * texture.width / spriteTrans.rect.width;

        vAlign = Mathf.Clamp01(vAlign);
        hAlign = Mathf.Clamp01(hAlign);

        if (scaleWidth < texture.width)
        {
            float extraWidth = texture.width - scaleWidth;
            cropRect.Set(extraWidth * hAlign, 0, texture.width - extraWidth, texture.height);
        }
        else
        {
            float extraHeight = texture.height - scaleHeight;
            cropRect.Set(0, extraHeight * vAlign, texture.width, texture.height - extraHeight);
        }
        return cropRect;
    }
}
