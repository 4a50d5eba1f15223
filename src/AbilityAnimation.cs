/*
 * Shows an ability card for a monster: StartAnimation fills in the ability title and description,
 * plays an intro sound and shows the object, while the monster picture arrives later through a
 * texture callback. The InAnimation flag is true from StartAnimation until
 * OnAbilityAnimationComplete hides the object again.
 */
using UnityEngine;
using UnityEngine.UI;

public class AbilityAnimation : MonoBehaviour
{
	Image			_monsterImage;
	bool 			_inAnimation = false;
	public bool 	InAnimation { get { return _inAnimation; } }
	public Sprite sp;

	public void		OnAbilityAnimationComplete() {
		gameObject.SetActive(false);
		_inAnimation = false;
	}

	public void 	StartAnimation(PlayerMonster monster) {
		_inAnimation = true;

		// update monster image
		string monsterId = monster.MonsterId;
		ImageManager.Instance.GetTexture(Utils.MonterTextureFromId(monsterId), onMonsterTextureReceived, false);

		// update ability name and desc
		string abilityName = monster.Definition.Ability;
		AbilityDefinition ability = AbilityDefinitionsManager.Instance.GetAbility(abilityName);
		// With no matching definition, the title and description keep their previous text.
		if (ability != null) {
			// For example, ability "Fire" at level 2 of 5 gives the key "$Fire 2/5".
			string levelKey = string.Format("${0} {1}/{2}", abilityName, monster.AbilityLevel, ability.maxLevel);
			Utils.FindComponent<Text>(gameObject, "AbilityCard/Title").text = LocalizationManager.Instance.Localize(levelKey);
			Utils.FindComponent<Text>(gameObject, "AbilityCard/Desc").text = ability.GetDescriptionString(monster, false);
		}

		// play sfx
		SoundManager.instance.PlaySound("Sound/SoundFX/ability_intro", 1.0f, 1.0f, 0.0f);

		gameObject.SetActive(true);
	}

	/// <summary>
	/// This may run after StartAnimation has already returned.
	/// </summary>
	void			onMonsterTextureReceived(string name, Texture2D monsterTex) {
		ImageManager.Instance.ReleaseTexture(monsterTex);

		// update monster image
		float scale = 1.3f;
		_monsterImage = Utils.FindComponent<Image>(gameObject, "MonsterImage/MonsterImageSprite");
		// The pivot (0.5, 0) anchors the sprite at its bottom centre.
		sp = Sprite.Create(monsterTex, new Rect(0.0f, 0.0f, monsterTex.width, monsterTex.height), new Vector2(0.5f, 0.0f));
		_monsterImage.sprite = sp;
		_monsterImage.SetNativeSize();
		// Centres the image horizontally over its width; integer division means a width of 201
		// gives offsets of -100 and 100.
		_monsterImage.rectTransform.offsetMin = new Vector2(-monsterTex.width / 2, 0.0f);
		_monsterImage.rectTransform.offsetMax = new Vector2(monsterTex.width / 2, monsterTex.height);
		_monsterImage.rectTransform.localScale = new Vector3(scale, scale, scale);
	}
}
