/*
 * Shows a pooled item's sprite by loading its texture asynchronously and reporting the load to the
 * LoadingManager. Setting ItemId releases the old texture and starts a new load, and the callback
 * drops results that arrive for an item this object no longer shows.
 */
using UnityEngine;

public class SpecialItemLootScript : PoolableMonoBehaviour
{
	public SpriteRenderer ItemSprite;
	
	private string _itemId;
	public string ItemId {
		set
		{
			// Setting the same id again keeps the current sprite and starts no new load.
			if (value == _itemId)
			{
				return;
			}

			ItemSprite.sprite = null;
			ReleaseTexture();
			ItemSprite.gameObject.SetActive(false);
			_itemId = value;
			if (value != null)
			{
				// Registered before the request, so the ReportObjectLoaded call in either callback
				// path matches it.
				LoadingManager.Instance.RegisterObjectToLoad(this);
				ImageManager.Instance.GetTexture(Utils.ItemTextureFromId(value), onSpriteLoaded, true);
			}
		}
	}

	Texture2D _texture;

	void onSpriteLoaded(string texName, Texture2D tex)
	{
		// A load for an item this object no longer shows is handed back and not displayed.
		if (_itemId == null || texName != Utils.ItemTextureFromId(_itemId))
		{
			ImageManager.Instance.ReleaseTexture(tex);
			LoadingManager.Instance.ReportObjectLoaded(this);
			return;
		}

		// Releases any texture still held before the new one replaces it.
		ReleaseTexture();

		_texture = tex;
		var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
		ItemSprite.sprite = sprite;
		ItemSprite.gameObject.SetActive(true);

		LoadingManager.Instance.ReportObjectLoaded(this);
	}

	void ReleaseTexture()
	{
		ImageManager.Instance.ReleaseTexture(_texture);
		_texture = null;
	}

	void OnDestroy()
	{
		ReleaseTexture();
	}
	
	
	
	public override void BeginService()
	{
		
	}
	
	public void ForceCameraAlign()
	{
		CameraAlign cameraAlign = Utils.FindComponent<CameraAlign>(gameObject, "ItemSprite");
		cameraAlign.Update();
	}
	
	public override void EndService()
	{
		// Clearing the id when returned to the pool releases the texture.
		ItemId = null;
	}
}
