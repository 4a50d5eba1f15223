/*
 * Shows a dungeon's boss over the dungeon's background as a thumbnail. ConfigureThumbnail
 * registers both images with LoadingManager and requests their textures from ImageManager. The
 * callbacks build sprites, place the boss, release any texture they replace and report each image
 * as loaded; OnDestroy releases both textures. PreloadThumbnail only warms the same two textures
 * in the cache.
 */
using UnityEngine;

public class DungeonThumbnailScript : MonoBehaviour {

	[SerializeField]
	private UnityEngine.UI.Image _thumbnailBG;
	[SerializeField]
	private UnityEngine.UI.Image _thumbnailMonster;
	[SerializeField]
	private UnityEngine.UI.Image _glowMonster;
	
	private DungeonDefinition _dungeonDef;
	private MazeProgression _progressDef;
	private float _theScale;
	private float _xOffset;
	
	private Texture2D _texture;
	private Texture2D _monsterTexture;
	
	public DungeonThumbnailScript()
	{
		
	}
	
	void ResolveGameObjects()
	{
		// The lookup by child name runs only when the serialized background reference is empty.
		if(_thumbnailBG == null)
		{
			_thumbnailBG = Utils.FindComponent<UnityEngine.UI.Image>(gameObject, "BG");
			_thumbnailMonster = Utils.FindComponent<UnityEngine.UI.Image>(gameObject, "Monster");
		}
	}
	
	public void PreloadThumbnail(DungeonDefinition dungeon)
	{
		if(dungeon != null)
		{
			string bossId = dungeon.DungeonIndex.BossId;
			MonsterDefinition monsterDef = MonsterDefinitionManager.Instance.GetMonster(bossId);
			ImageManager.Instance.PreCache(Utils.MonterTextureFromId(bossId));
			
			string bg_path;
			if (!string.IsNullOrEmpty(dungeon.BGAssets))
			{
				// The background path is "BG/" + BGAssets + "_" + ColumnsType + ".jpg", so "Cave"
				// and 2 give "BG/Cave_2.jpg". ConfigureThumbnail builds the path the same way.
				bg_path = "BG/" + dungeon.BGAssets + "_" + dungeon.ColumnsType + ".jpg";
			}
			else
			{
				bg_path = "BG/MayaBG_1.jpg";
			}
			ImageManager.Instance.PreCache(bg_path);
		}
	}
	
	public void ConfigureThumbnail(DungeonDefinition dungeon, MazeProgression progress, float scale = 0.45f)
	{
		_dungeonDef = dungeon;
		_progressDef = progress;
		
		string bossId = _dungeonDef != null && _dungeonDef.DungeonIndex != null ? _dungeonDef.DungeonIndex.BossId : null;
		MonsterDefinition monsterDef = bossId != null ? MonsterDefinitionManager.Instance.GetMonster(bossId) : null;
		
		_theScale = scale;
		
		if(monsterDef != null && monsterDef.Animation != null)
		{
			// Offset and scale change only when the boss has animation data; otherwise _xOffset
			// keeps the value from any earlier call. An animation scale of 1.5 with the default
			// 0.45 gives 0.675.
			_xOffset = monsterDef.Animation.OffsetX;
			_theScale *= monsterDef.Animation.Scale;
			
			_glowMonster.color = Utils.ColorFromElement(monsterDef.Element);
		}
		
		if(_dungeonDef != null)
		{
			LoadingManager.Instance.RegisterObjectToLoad(_thumbnailMonster);
			ImageManager.Instance.GetTexture(Utils.MonterTextureFromId(bossId), onMonsterTextureReceived, true);
			
			LoadingManager.Instance.RegisterObjectToLoad(_thumbnailBG);
			
			string bg_path;
			if (!string.IsNullOrEmpty(_dungeonDef.BGAssets))
			{
				bg_path = "BG/" + _dungeonDef.BGAssets + "_" + _dungeonDef.ColumnsType + ".jpg";
			}
			else
			{
				bg_path = "BG/MayaBG_1.jpg";
			}
			
			ImageManager.Instance.GetTexture(bg_path, onBGTextureReceived, false);
			
		}
	}

	private void onMonsterTextureReceived(string name, Texture2D texture)
	{
		ReleaseMonsterTexture();
		_monsterTexture = texture;
		
		ResolveGameObjects();
		
		_thumbnailMonster.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.0f));
		// Sizes the boss rect to the texture with a bottom-center pivot, shifted by _xOffset. A
		// texture 200 pixels wide with offset 10 spans -90 to 110.
		_thumbnailMonster.rectTransform.offsetMin = new Vector2(-texture.width/2 + _xOffset, 0);
		_thumbnailMonster.rectTransform.offsetMax = new Vector2(texture.width/2 + _xOffset, texture.height);
		_thumbnailMonster.transform.localScale = new Vector3(_theScale, _theScale, _theScale);

		// The glow sits half the texture height up, less the x offset, and is scaled: height 300,
		// offset 10 and scale 0.45 give 63.
		Vector3 localPos = new Vector3(0, (texture.height*0.5f-_xOffset)*_theScale, 0);
		_glowMonster.transform.localPosition =_thumbnailMonster.transform.localPosition + localPos;

		// Uncleared dungeons show the boss as a black silhouette with the element-colored glow.
		// _progressDef must be non-null here.
		if(!_progressDef.Cleared)
		{
			_thumbnailMonster.color = Color.black;
			_glowMonster.gameObject.SetActive(true);
		}
		else
		{
			_glowMonster.gameObject.SetActive(false);
		}
		
		LoadingManager.Instance.ReportObjectLoaded(_thumbnailMonster);
	}
	
	private void onBGTextureReceived(string texName, Texture2D tex)
	{
		ReleaseTexture();
		_texture = tex;
		// The sprite is a centered crop of the texture, fitted to the background rect.
		_thumbnailBG.sprite = Sprite.Create(tex, SpriteUtils.GetCroppedRect(_thumbnailBG.rectTransform, tex, 0.5f, 0.5f), new Vector2(0.5f, 0.5f));
		
		LoadingManager.Instance.ReportObjectLoaded(_thumbnailBG);
	}
	
	private void ReleaseTexture()
	{
		ImageManager.Instance.ReleaseTexture(_texture);
		_texture = null;
	}
	
	private void ReleaseMonsterTexture()
	{
		ImageManager.Instance.ReleaseTexture(_monsterTexture);
		_monsterTexture = null;
	}
	
	private void OnDestroy()
	{
		ReleaseTexture();
		ReleaseMonsterTexture();
	}
}
