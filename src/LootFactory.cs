/*
 * Spawns the physical loot and effects shown when rewards drop: mystery boxes, coins, XP, HP and
 * torch pickups, quest and special items, floating "+N" texts and fireworks. Each spawn takes a
 * pooled prefab from PoolManager, throws it with a Rigidbody velocity biased upward, and calls
 * FrameRateController.DeclareActivity. HUD counters are updated on their own timing: XP and HP
 * right away, the quest item after 1.5 s, gold after 1 s, torches when their text appears at 0.3
 * s, and mystery boxes only for Common and Rare. PopText places a pooled label under the camera,
 * animates it with a DOTween sequence and returns it to the pool when done.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class LootFactory
{
	/// <summary>
	/// Common and Rare add to HUD counters in DropMysteryBox; StarBox takes the fallback branch and
	/// is not counted.
	/// </summary>
	public enum MysteryBoxType
	{
		Common = 0,
		Rare = 1,
		StarBox = 2
	}

	/// <summary>
	/// Public and not read by any method of this class.
	/// </summary>
	public int ParamForTween;

	private Color _torchsTextColor = new Color(1f, 0.5f, 0f);

	private Color _goldTextColor = new Color(1f, 1f, 0f);

	private Color _xpTextColor = new Color(0f, 1f, 0f);

	private Color _hpTextColor = new Color(1f, 0f, 0f);

	private static LootFactory _instance = new LootFactory();

	public static LootFactory Instance => _instance;

	private LootFactory()
	{
	}

	/// <summary>
	/// Each type gets its own sound and prefab; any value other than Rare or Common is treated as
	/// StarBox.
	/// </summary>
	public GameObject DropMysteryBox(LootFactory.MysteryBoxType rareDrop, Transform transform, float offsetY = 1.3f, bool towardsCam = false)
	{
		FrameRateController.Instance.DeclareActivity();
		GameObject result;
		if (rareDrop == LootFactory.MysteryBoxType.Rare)
		{
			SoundManager.instance.PlaySound("Sound/SoundFX/rare_crate_loot");
			result = InstantiateMysteryBox("RareMysteryBox", transform, offsetY, towardsCam);
			InGameHudView.Instance.RareMysteryBoxes += 1L;
		}
		else if (rareDrop == LootFactory.MysteryBoxType.Common)
		{
			SoundManager.instance.PlaySound("Sound/SoundFX/common_crate_loot");
			result = InstantiateMysteryBox("MysteryBox", transform, offsetY, towardsCam);
			InGameHudView.Instance.CommonMysteryBoxes += 1L;
		}
		else
		{
			SoundManager.instance.PlaySound("Sound/SoundFX/summon_camera_bump");
			result = InstantiateMysteryBox("AwesomeMysteryBox", transform, offsetY, towardsCam);
		}
		return result;
	}

	/// <summary>
	/// theCam is looked up even when towardsCam is false, though only that branch reads it.
	/// </summary>
	public GameObject InstantiateMysteryBox(string boxPrefabName, Transform transform, float offsetY = 1.3f, bool towardsCam = false, Camera theCam = null)
	{
		if (theCam == null)
		{
			theCam = Utils.GetMazeCamera();
		}
		Vector3 insideUnitSphere = UnityEngine.Random.insideUnitSphere;
		if (insideUnitSphere.y < 0f)
		{
			insideUnitSphere.y = 0f - insideUnitSphere.y;
		}
		Vector3 spawnPos = transform.position + new Vector3(0f, offsetY, 0f);
		GameObject box = PoolManager.Instance.Instantiate(boxPrefabName, spawnPos, UnityEngine.Random.rotation);
		Transform cube = box.transform.FindChild("Cube");
		cube.localScale = new Vector3(0.33f, 0.33f, 0.33f);
		// The launch velocity is straight up at 20 units/s; towardsCam then adds 5 units/s along
		// the unit vector to the camera.
		insideUnitSphere.x = 0f;
		insideUnitSphere.y = 20f;
		insideUnitSphere.z = 0f;
		Vector3 toCamera;
		if (towardsCam)
		{
			toCamera = theCam.transform.position - spawnPos;
			toCamera.Normalize();
			insideUnitSphere += toCamera * 5f;
		}
		Rigidbody body = box.GetComponent<Rigidbody>();
		body.velocity = insideUnitSphere;
		// Each axis gets 0 to 4 rad/s, so boxes tumble differently.
		body.angularVelocity = new Vector3(UnityEngine.Random.value * 4f, UnityEngine.Random.value * 4f, UnityEngine.Random.value * 4f);
		return box;
	}

	private void AddGoldWithDelay(int coins)
	{
		InGameHudView.Instance.Coins += coins;
	}

	private void SetQuestItem(string itemID)
	{
		InGameHudView.Instance.SetSpecialItem(itemID);
	}

	private void DisplayGoldWithDelay(int coins, Vector3 displayPos)
	{
		// Gold text shifts 0.1 to 0.7 on the positive x and z side at height 2, while XP and HP
		// use the negative side at 1.5, keeping texts apart when several pop together.
		displayPos.x += UnityEngine.Random.Range(0.1f, 0.7f);
		displayPos.z += UnityEngine.Random.Range(0.1f, 0.7f);
		displayPos.y = 2f;
		PopText("+" + coins, 0.8f, _goldTextColor, displayPos, blink: false, null, 0.6f);
	}

	public void DropQuestItem(Transform transform, string QuestItem)
	{
		// An empty id returns before any sound, spawn or HUD change.
		if (string.IsNullOrEmpty(QuestItem))
		{
			return;
		}
		FrameRateController.Instance.DeclareActivity();
		DOVirtual.DelayedCall(1.5f, delegate
		{
			SetQuestItem(QuestItem);
		});
		Vector3 velocity = new Vector3(0f, 1f, 0f);
		// Starting 1 unit up and then 1 unit along the direction to the camera keeps the item in
		// front of the source.
		Vector3 spawnPos = transform.position + new Vector3(0f, 1f, 0f);
		Vector3 toCamera = Utils.GetMazeCameraGameObject().transform.position - spawnPos;
		toCamera.Normalize();
		spawnPos += toCamera;
		GameObject loot = PoolManager.Instance.Instantiate("QuestItemLoot", spawnPos, transform.rotation);
		loot.GetComponent<SpecialItemLootScript>().ItemId = QuestItem;
		// 15 units/s up plus 2 units/s toward the camera.
		velocity.y = 15f;
		velocity += toCamera * 2f;
		loot.GetComponent<Rigidbody>().velocity = velocity;
	}

	public void SpawnGold(int numGolds, Transform transform, float offsetY = 1f, float spawnVel = 10f, float velYScale = 2f)
	{
		// Only zero returns early; a negative amount still spawns coins and is added to Coins.
		if (numGolds == 0)
		{
			return;
		}
		FrameRateController.Instance.DeclareActivity();
		// One coin per 20 gold, clamped to 5..15: 50 gives 5, 200 gives 10, 400 gives 15.
		int count = Math.Min(Math.Max(5, numGolds / 20), 15);
		// Copies taken now so the delayed calls use the drop-time amount and position even if the
		// transform later moves.
		int tmpgold = numGolds;
		Vector3 tmppos = transform.position;
		DOVirtual.DelayedCall(1f, delegate
		{
			AddGoldWithDelay(tmpgold);
		});
		DOVirtual.DelayedCall(0.1f, delegate
		{
			DisplayGoldWithDelay(tmpgold, tmppos);
		});
		for (int i = 0; i < count; i++)
		{
			Vector3 insideUnitSphere = UnityEngine.Random.insideUnitSphere;
			// Flipping negative y keeps the sample in the upper hemisphere so coins never start
			// downward.
			if (insideUnitSphere.y < 0f)
			{
				insideUnitSphere.y = 0f - insideUnitSphere.y;
			}
			Vector3 position = transform.position + new Vector3(0f, offsetY, 0f) + insideUnitSphere * 0.5f;
			GameObject coin = PoolManager.Instance.Instantiate("SpinningCoin", position, transform.rotation);
			float speed = spawnVel;
			insideUnitSphere.x *= speed;
			// With defaults, x and z scale by 10 and y by 10*2+4 = 24, so a sample y of 0.5
			// launches at 12 units/s.
			insideUnitSphere.y *= speed * velYScale + 4f;
			insideUnitSphere.z *= speed;
			coin.GetComponent<Rigidbody>().velocity = insideUnitSphere;
			GameObject visual = coin.transform.Find("SpinningCoinVisual").gameObject;
			Animator animator = visual.GetComponent<Animator>();
			// Speeds of 1 to 1.5 keep the spinning coins out of step.
			animator.speed = 1f + UnityEngine.Random.value * 0.5f;
		}
	}

	private void DisplayXpWithDelay(int xp, Vector3 displayPos)
	{
		displayPos.x += UnityEngine.Random.Range(-0.7f, -0.1f);
		displayPos.z += UnityEngine.Random.Range(-0.7f, -0.1f);
		displayPos.y = 1.5f;
		PopText("+" + xp, 0.8f, _xpTextColor, displayPos, blink: false, null, 0.6f);
	}

	private void LaunchFireWorks(Vector3 pos)
	{
		// The firework goes on the UI_FX layer under the object named UIFXCamera, found by name
		// each call, and is released to the pool after 4 seconds.
		GameObject go = PoolManager.Instance.Instantiate("FXPrefabs/Firework2");
		FrameRateController.Instance.DeclareActivity();
		go.layer = LayerMask.NameToLayer("UI_FX");
		Utils.KeepSizeButChangeParent(go.transform, GameObject.Find("UIFXCamera").transform, pos);
		DOVirtual.DelayedCall(4f, delegate
		{
			DestroyLoot(go);
		});
	}

	public void DoFireWorks(bool sound = true)
	{
		if (sound)
		{
			SoundManager.instance.PlaySound("Sound/SoundFX/fireworks");
		}
		// Three bursts at fixed positions, 0.3 s apart.
		float[] delays = new float[3] { 0f, 0.3f, 0.6f };
		Vector3[] positions = new Vector3[3]
		{
			new Vector3(0f, 3.82f, 80f),
			new Vector3(2.37f, 2.36f, 80f),
			new Vector3(-2.37f, 2.36f, 80f)
		};
		for (int i = 0; i < delays.Length; i++)
		{
			// The loop variable is shared by every closure of a for loop; without this copy each
			// call would read i after the loop, 3, and index past the arrays.
			int index = i;
			DOVirtual.DelayedCall(delays[index], delegate
			{
				LaunchFireWorks(positions[index]);
			});
		}
	}

	public void LevelUpPopup()
	{
		// Read after AddXp has raised the level, so the challenge receives the new level.
		int level = (int)ProgressionManager.Instance.PlayerProgression.XpLevel.Value;
		LevelUpPopup levelUpPopup = PopUpManager.Instance.PushPopup("LevelUpPopUp", 0f, PopUpManager.EPopUpAnimation.ElasticFromBottom) as LevelUpPopup;
		levelUpPopup.InitializeText();
		DoFireWorks(sound: false);
		ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("PlayerLevelUp", level);
	}

	public void SpawnXP(int numXp, Transform transform, float offsetY = 1f, float spawnVel = 10f, float velYScale = 2f)
	{
		// AddXp returns true when the level rises; the level-up popup and HUD level follow.
		bool leveledUp = ProgressionManager.Instance.PlayerProgression.AddXp(numXp);
		if (leveledUp)
		{
			LevelUpPopup();
			InGameHudView.Instance.Level = (long)ProgressionManager.Instance.PlayerProgression.XpLevel;
		}
		InGameHudView.Instance.Xp = (long)ProgressionManager.Instance.PlayerData.Xp;
		DOVirtual.DelayedCall(0.3f, delegate
		{
			// transform.position is read when the delay ends, so the text follows where the source
			// is then, unlike SpawnGold's copied position.
			DisplayXpWithDelay(numXp, transform.position);
		});
		FrameRateController.Instance.DeclareActivity();
		// One orb per 20 XP, clamped to 1..10: 30 gives 1, 100 gives 5, 500 gives 10. Zero XP
		// still spawns one orb.
		int count = Math.Min(Math.Max(1, numXp / 20), 10);
		for (int i = 0; i < count; i++)
		{
			Vector3 insideUnitSphere = UnityEngine.Random.insideUnitSphere;
			if (insideUnitSphere.y < 0f)
			{
				insideUnitSphere.y = 0f - insideUnitSphere.y;
			}
			Vector3 position = transform.position + new Vector3(0f, offsetY, 0f) + insideUnitSphere * 0.5f;
			GameObject loot = PoolManager.Instance.Instantiate("XPLoot", position, transform.rotation);
			float speed = spawnVel;
			insideUnitSphere.x *= speed;
			insideUnitSphere.y *= speed * velYScale + 4f;
			insideUnitSphere.z *= speed;
			loot.GetComponent<Rigidbody>().velocity = insideUnitSphere;
			GameObject visual = loot.transform.Find("XPLootVisual").gameObject;
			Animator animator = visual.GetComponent<Animator>();
			animator.speed = 1f + UnityEngine.Random.value * 0.5f;
		}
	}

	private void DisplayHpWithDelay(int hp, Vector3 displayPos)
	{
		displayPos.x += UnityEngine.Random.Range(-0.7f, -0.1f);
		displayPos.z += UnityEngine.Random.Range(-0.7f, -0.1f);
		displayPos.y = 1.5f;
		PopText("+" + hp, 0.8f, _hpTextColor, displayPos, blink: false, null, 0.6f);
	}

	public void SpawnHP(int numHp, Transform transform, float offsetY = 1f, float spawnVel = 10f, float velYScale = 2f, bool ensureFront = false, bool fromPlayer = false)
	{
		// In the arena HpLeft is left unchanged; the pickups and text still appear.
		if (!ArenaScript.Instance.IsActive)
		{
			InGameHudView.Instance.HpLeft += numHp;
		}
		int count = Math.Min(Math.Max(1, numHp / 20), 10);
		FrameRateController.Instance.DeclareActivity();
		DOVirtual.DelayedCall(0.1f, delegate
		{
			DisplayHpWithDelay(numHp, transform.position);
		});
		for (int i = 0; i < count; i++)
		{
			Vector3 insideUnitSphere = UnityEngine.Random.insideUnitSphere;
			if (insideUnitSphere.y < 0f)
			{
				insideUnitSphere.y = 0f - insideUnitSphere.y;
			}
			Vector3 position = transform.position + new Vector3(0f, offsetY, 0f) + insideUnitSphere * 0.5f;
			Vector3 direction;
			if (ensureFront)
			{
				// Outside the arena the push points at the maze camera; in the arena it is -z, or
				// +z when fromPlayer.
				direction = ((!ArenaScript.Instance.IsActive) ? (Utils.GetMazeCameraGameObject().transform.position - position) : ((!fromPlayer) ? new Vector3(0f, 0f, -1f) : new Vector3(0f, 0f, 1f)));
				direction.Normalize();
				position += direction * 1.5f;
				// This is added before the speed scaling, so it is multiplied too: a z of 2
				// becomes 20 with the default spawnVel of 10.
				insideUnitSphere += direction * 2f;
			}
			GameObject loot = PoolManager.Instance.Instantiate("HPLoot", position, transform.rotation);
			float speed = spawnVel;
			insideUnitSphere.x *= speed;
			insideUnitSphere.y *= speed * velYScale + 4f;
			insideUnitSphere.z *= speed;
			loot.GetComponent<Rigidbody>().velocity = insideUnitSphere;
			GameObject visual = loot.transform.Find("HPLootVisual").gameObject;
			Animator animator = visual.GetComponent<Animator>();
			animator.speed = 1f + UnityEngine.Random.value * 0.5f;
		}
	}

	private void DisplayTorchsWithDelay(int torchs, Vector3 displayPos)
	{
		// Torches reach the HUD when the text shows, 0.3 s after the spawn call.
		InGameHudView.Instance.TorchLeft += torchs;
		displayPos.x += UnityEngine.Random.Range(0.1f, 0.7f);
		displayPos.z += UnityEngine.Random.Range(0.1f, 0.7f);
		displayPos.y = 2f;
		PopText("+" + torchs, 0.8f, _torchsTextColor, displayPos, blink: false, null, 0.6f);
	}

	public void SpawnTorchs(int num, Transform transform, float offsetY = 1f, float spawnVel = 10f, float velYScale = 2f)
	{
		DOVirtual.DelayedCall(0.3f, delegate
		{
			DisplayTorchsWithDelay(num, transform.position);
		});
		FrameRateController.Instance.DeclareActivity();
		// One pickup per torch with no clamp, so num 0 spawns none but still pops "+0".
		for (int i = 0; i < num; i++)
		{
			Vector3 insideUnitSphere = UnityEngine.Random.insideUnitSphere;
			if (insideUnitSphere.y < 0f)
			{
				insideUnitSphere.y = 0f - insideUnitSphere.y;
			}
			Vector3 position = transform.position + new Vector3(0f, offsetY, 0f) + insideUnitSphere * 0.5f;
			GameObject loot = PoolManager.Instance.Instantiate("TorchLoot", position, transform.rotation);
			float speed = spawnVel;
			insideUnitSphere.x *= speed;
			insideUnitSphere.y *= speed * velYScale + 4f;
			insideUnitSphere.z *= speed;
			loot.GetComponent<Rigidbody>().velocity = insideUnitSphere;
			GameObject visual = loot.transform.Find("SpinningFlameVisual").gameObject;
			Animator animator = visual.GetComponent<Animator>();
			// Flames animate at 0.8 to 1.3, slower than coins and orbs.
			animator.speed = 0.8f + UnityEngine.Random.value * 0.5f;
		}
	}

	public void SpawnSpecial(Transform transform, string ItemId)
	{
		FrameRateController.Instance.DeclareActivity();
		// Spawned 2 units above the source, then eased 3 units higher over 0.5 s.
		Vector3 position = transform.position + new Vector3(0f, 2f, 0f);
		GameObject loot = PoolManager.Instance.Instantiate("SpecialItemLoot", position, transform.rotation);
		loot.GetComponent<SpecialItemLootScript>().ItemId = ItemId;
		position.y += 3f;
		loot.transform.localScale = new Vector3(1f, 1f, 1f);
		loot.transform.DOLocalMove(position, 0.5f).SetEase(Ease.OutQuad);
		loot.GetComponent<SpecialItemLootScript>().ForceCameraAlign();
	}

	private void DestroyLoot(GameObject obj)
	{
		// Returns the object to the pool so it can be reused.
		PoolManager.Instance.Release(obj);
	}

	public Sequence PopText(string text, float scale, Color color, Vector3 position, bool blink = false, GameObject cam = null, float duration = 0.6f)
	{
		// Sizes and offsets below are multiples of this unit.
		float unit = 0.06f;
		FrameRateController.Instance.DeclareActivity(1);
		if (cam == null)
		{
			cam = Utils.GetMazeCameraGameObject();
		}
		Quaternion rotation = cam.transform.rotation;
		Vector3 camPos = cam.transform.position;
		Vector3 camForward = cam.transform.forward.normalized;
		Vector3 toTarget = position - camPos;
		// depth is the target's distance along the camera's forward axis.
		float depth = Vector3.Dot(camForward, toTarget);
		GameObject popTextObject = PoolManager.Instance.Instantiate("PoppingText");
		if (popTextObject == null)
		{
			return null;
		}
		// Parented without keeping world position; the world rotation and position are set just
		// after.
		popTextObject.transform.SetParent(cam.transform, false);
		Text label = Utils.FindComponent<Text>(popTextObject, "Text");
		if (label == null)
		{
			return null;
		}
		label.text = LocalizationManager.Instance.Localize(text);
		label.color = color;
		Sequence sequence = DOTween.Sequence();
		PoppingTextScript poppingText = popTextObject.GetComponent<PoppingTextScript>();
		if (poppingText == null)
		{
			return null;
		}
		poppingText.SetColor(color, blink);
		// Moves the label along the same ray to 0.5 units ahead, so it covers the same screen
		// point: a target 10 units deep gives ratio 0.05.
		float ratio = 0.5f / depth;
		float targetScale = scale * 0.5f * unit;
		popTextObject.transform.rotation = rotation;
		popTextObject.transform.position = camPos + toTarget * ratio;
		// Starts at 0.006 and bounces to scale*0.03, so the default 0.8 grows to 0.024 in 0.2 s.
		popTextObject.transform.localScale = new Vector3(0.1f * unit, 0.1f * unit);
		sequence.Insert(0f, popTextObject.transform.DOScale(new Vector3(targetScale, targetScale), 0.2f).SetEase(Ease.OutBounce));
		// Rises 0.09 local units from 0.1 s to 0.3 s; at duration it rises another 0.03 over 0.05
		// s and is then released.
		sequence.Insert(0.1f, popTextObject.transform.DOLocalMove(new Vector3(0f, 1.5f * unit), 0.2f).SetRelative(isRelative: true).SetEase(Ease.OutQuad));
		sequence.Insert(duration, popTextObject.transform.DOLocalMove(new Vector3(0f, 0.5f * unit), 0.05f).SetRelative(isRelative: true).SetEase(Ease.InQuad)
			.OnComplete(delegate
			{
				DestroyLoot(popTextObject);
			}));
		sequence.Play();
		return sequence;
	}
}
