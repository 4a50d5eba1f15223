/*
 * Drives a treasure chest in the maze: it shows the chest's contents, opens it with lid, light,
 * particle and sound effects, and spawns loot. Setting Definition registers the chest with
 * LoadingManager and requests a texture; onSpriteLoaded reports it as loaded, and OnDestroy
 * releases that texture. Open and SpawnLoot need a maze from InitMaze or Open, since gold amounts
 * and crystal choice come from it. A separate path (OpenSummon, then OpenSummonTween, then
 * SpawnSummonLoot) opens the chest in a summon scene and reveals a hidden mystery box chosen by
 * monster rarity.
 */
using System;
using Amazing.Maze_Generator;
using DG.Tweening;
using UnityEngine;

public class ChestScript : MonoBehaviour
{
    [NonSerialized] public int FakeParamForTween = 0;

    /// <summary>
    /// Open and SpawnLoot pick their sound and loot from this value, which is set apart from
    /// Definition.Content.
    /// </summary>
    public ValuableType content { get; set; }
    /// <summary>
    /// Read only when content is SpecialItem; "StarBox" drops a star box, and "HPBottle" or
    /// "FireBottle" also show a first-time tutorial.
    /// </summary>
    public string SpecialItemId { get; set; }

    private bool _isOpen = false;

    private Light _light = null;
    public Light Light 
    {
        get 
        {
            return _light;
        }
    }

    private ChestDefinition _definition;
	/// <summary>
	/// The setter requires a non-null value, since it reads Content at once; for a chest already
	/// open it snaps the lid to -80 degrees instead of animating it.
	/// </summary>
	public ChestDefinition Definition
    {
        get
        {
            return _definition;
        }

        set
        {
            _definition = value;

            if (_definition.Content == ValuableType.GoldKey)
            {
                // Each texture request is paired with this registration, and onSpriteLoaded
                // reports it back so loading can finish.
                LoadingManager.Instance.RegisterObjectToLoad(this);
                ImageManager.Instance.GetTexture(Utils.ItemTextureFromId("GoldKey"), onSpriteLoaded);
            }
            else if (_definition.Content == ValuableType.Cristal)
            {
                LoadingManager.Instance.RegisterObjectToLoad(this);
                ImageManager.Instance.GetTexture(Utils.ItemTextureFromId("GoldKey"), onSpriteLoaded);
            }
            else if (_definition.Content == ValuableType.SpecialItem)
            {
                LoadingManager.Instance.RegisterObjectToLoad(this);
                ImageManager.Instance.GetTexture(Utils.ItemTextureFromId(GetSpawnedCristal()), onSpriteLoaded);
            }

            // Copies the saved open state, so a chest restored as open also reports IsOpen.
            _isOpen = _definition.isOpen;
            if (_isOpen == true)
            {
                GameObject chestLid = transform.Find("ChestRoot/ChestAnim/Chest_01B_Lid").gameObject;
                chestLid.transform.localEulerAngles = new Vector3(-80f, 0f, 0f);
            }
        }
    }

    Texture2D _specialItemTexture = null;
    /// <summary>
    /// Callback for ImageManager.GetTexture; keeps the texture so OnDestroy can release it.
    /// </summary>
    void onSpriteLoaded(string texName, Texture2D tex)
    {
        _specialItemTexture = tex;
        LoadingManager.Instance.ReportObjectLoaded(this);
    }

    void OnDestroy()
    {
        ImageManager.Instance.ReleaseTexture(_specialItemTexture);
        _specialItemTexture = null;
    }

    public bool IsOpen
    {
        get
        {
            return _isOpen;
        }
    }

    /// <summary>
    /// Caches the point light under ChestRoot; TriggerLights and OpenSummonTween use it directly,
    /// so that child must exist.
    /// </summary>
    void Awake()
    {
        GameObject pointLight = transform.Find("ChestRoot/PointLight").gameObject;

        _light = pointLight.GetComponent<Light>();
    }

    GameObject _particles = null;

    MazeScript _maze;
    /// <summary>
    /// Stores the maze that SpawnLoot and GetSpawnedCristal read for gold amount and seed.
    /// </summary>
    public void InitMaze(MazeScript maze)
    {
        _maze = maze;
    }

    public void TriggerLights()
    {
        _light.enabled = true;
        _light.intensity = 0f;
        // Two tweens run together: intensity climbs from 0 to 3 over 2 seconds, then the second,
        // delayed 2 seconds, fades it to 0 over 7 seconds and calls KillLightCB, about 9 seconds
        // in all.
        _light.DOIntensity(3f, 2f).SetEase(Ease.OutQuad);
        _light.DOIntensity(0f, 7f).SetEase(Ease.Linear).SetDelay(2.0f).OnComplete(KillLightCB);
    }

    public void TriggerParticles()
    {
        // The rays come from the pool and are put on the Maze layer, and KillLight or
        // KillParticleSummon return them to the pool.
        _particles = PoolManager.Instance.Instantiate("ChestRays");
        Utils.SetLayerRecursively(_particles, LayerMask.NameToLayer("Maze"));

        Transform root = transform.Find("ChestRoot");

        _particles.transform.SetParent(root);
        _particles.transform.localPosition = new Vector3(0, 0.4f, 0);
        _particles.transform.rotation = root.rotation;
    }

    public void OpenLid()
    {
        GameObject anim = transform.Find("ChestRoot/ChestAnim").gameObject;
        FCLid lid = anim.GetComponent<FCLid>();
        lid.Open();
    }

    /// <summary>
    /// Marks the definition open so the state persists, starts the lid, light and rays, plays a
    /// sound by content, and spawns loot 0.4 seconds later by name through Invoke.
    /// </summary>
    public void Open(MazeScript maze)
    {
        _maze = maze;

        if(_definition != null)
        {
            _definition.isOpen = _isOpen = true;
        }
        OpenLid();   
            
        TriggerLights();

        Invoke("SpawnLoot", 0.4f);

        if (content == ValuableType.SilverKey)
            SoundManager.instance.PlaySound("Sound/SoundFX/open_chest_key");
        else if (content == ValuableType.Gold)
            SoundManager.instance.PlaySound("Sound/SoundFX/open_chest_loot");
        else
            SoundManager.instance.PlaySound("Sound/SoundFX/open_chest_rare");

        TriggerParticles();

        // Particles and light are detached while keeping world position, so they stay in place on
        // their own until KillLight ends them.
        _particles.transform.SetParent(null, true);
        
        _light.transform.SetParent(null, true);
    }

    public void KillLightCB()
    {
        KillLight();
    }

    public bool IsParticleActive
    {
        get
        {
            return _particles != null;
        }
    }

    /// <summary>
    /// Destroys the light object and returns the rays to the pool; the null checks let this run
    /// more than once.
    /// </summary>
    public void KillLight()
    {
        if (_light != null)
        {
            Utils.KillAllTweens(_light);

            _light.enabled = false;

            Destroy(_light.gameObject);
            _light = null;
        }

        if (_particles != null)
        {
            PoolManager.Instance.Release(_particles);
            _particles = null;
        }
    }

    private void DropStarBox(GameObject chestObj)
    {
        // The star box is thrown toward the camera, shown on the HUD, and its tutorial hands
        // movement back through FirstTimeTutoCallBack.
        LootFactory.Instance.DropMysteryBox(LootFactory.MysteryBoxType.StarBox, chestObj.transform, towardsCam: true);
        InGameHudView.Instance.SetSpecialItem("StarBox");
        TutorialManager.Instance.ShowFirstTimeTutorial("StarBox", FirstTimeTutoCallBack);
    }

    /// <summary>
    /// Spawns loot at the ChestAnim child by content: keys and crystals as special items with HUD
    /// and tutorial updates, and any other content as gold plus an optional mystery box.
    /// </summary>
    public void SpawnLoot()
    {
        GameObject tmp = transform.Find("ChestRoot/ChestAnim").gameObject;

        if (content == ValuableType.SilverKey)
        {
            LootFactory.Instance.SpawnSpecial(tmp.transform, "SilverKey");

            InGameHudView.Instance.SilverKeys += 1;
        }
        else if (content == ValuableType.GoldKey)
        {
            LootFactory.Instance.SpawnSpecial(tmp.transform, "GoldKey");
            InGameHudView.Instance.SetSpecialItem(ChestSpecialItem.GoldKey.ToString());
            TutorialManager.Instance.ShowFirstTimeTutorial("GoldKey", null);
        }
        else if (content == ValuableType.Cristal)
        {
            string specialItem = GetSpawnedCristal();

            if (specialItem == "StarBox")
            {
                DropStarBox(tmp);
            }
            else
            {
                LootFactory.Instance.SpawnSpecial(tmp.transform, specialItem);
                InGameHudView.Instance.SetSpecialItem(specialItem);
                TutorialManager.Instance.ShowFirstTimeTutorial("Cristal", FirstTimeTutoCallBack);
            }
        }
        else if (content == ValuableType.SpecialItem)
        {
            if (SpecialItemId == "StarBox")
            {
                DropStarBox(tmp);
            }
            else
            {
                LootFactory.Instance.SpawnSpecial(tmp.transform, SpecialItemId);
                InGameHudView.Instance.SetSpecialItem(SpecialItemId);
                if (SpecialItemId == "HPBottle" || SpecialItemId == "FireBottle")
                {
                    TutorialManager.Instance.ShowFirstTimeTutorial(SpecialItemId, FirstTimeTutoCallBack);
                }
            }
        }
        else
        {
            // Gold comes from the maze, so _maze must be set before this branch runs.
            int amount = _maze.ComputeGoldGainChest();

            LootFactory.Instance.SpawnGold(amount, tmp.transform, spawnVel: 10f);

            bool specialBoxMonster;
            bool specialBoxWave;
            _maze.LootDropDiceRoll(out specialBoxWave, out specialBoxMonster);

            // If both rolls hit, the monster roll wins and the box is Rare; the wave roll alone
            // gives Common.
            if (specialBoxMonster || specialBoxWave)
            {
                LootFactory.Instance.DropMysteryBox(specialBoxMonster ? LootFactory.MysteryBoxType.Rare : LootFactory.MysteryBoxType.Common, tmp.transform, towardsCam: true);
            }
        }
    }

    /// <summary>
    /// Tutorial close callback that lets the player move again.
    /// </summary>
    public void FirstTimeTutoCallBack(object sender, EventArgs e)
    {
        TutorialManager.Instance.CanMove = true;
    }

    /// <summary>
    /// Picks a reward from config weights over a range of 100, checked in order StarBox, Red,
    /// Green, with Blue taking whatever is left.
    /// </summary>
    private string GetSpawnedCristal()
    {
        int starboxProba = GlobalGameConfigManager.Instance.GameConfig.StarboxProba;
        int redCristalProba = GlobalGameConfigManager.Instance.GameConfig.RedCristalProba;
        int greenCristalProba = GlobalGameConfigManager.Instance.GameConfig.GreenCristalProba;
        int sumProba = 100;

        CampaignDefinition campaign = CampaignsDefinitionManager.Instance.CurrentCampaign;

        // During an event campaign whose id contains "Cristal", the star box weight is removed
        // from both its slot and the total, so only crystals can come out.
        bool isEventCampaign = campaign != null && campaign is EventDefinition && campaign.Id.Contains("Cristal");
        if (isEventCampaign)
        {
            sumProba -= starboxProba;
            starboxProba = 0;
        }

        // The roll is fixed by the maze seed, so the same maze gives the same reward; with seed
        // 12345, integer division gives 123, and 123 % 100 = 23, so with weights StarBox 10 and
        // Red 30 the result is RedCristal.
        float random = (_maze.Progression.Seed / 100) % sumProba;
        if (random < starboxProba)
        {
            return "StarBox";
        }
        else if (random < starboxProba + redCristalProba)
        {
            return "RedCristal";
        }
        else if (random < starboxProba + redCristalProba + greenCristalProba)
        {
            return "GreenCristal";
        }
        else
        {
            return "BlueCristal";
        }
    }

    string _summonPrefabName;
    LootDrop _summonDrop;
    /// <summary>
    /// Chooses the box prefab by the monster's rarity, Epic and above awesome and Elite and above
    /// rare, hides it, and opens the chest after delay seconds; the returned drop becomes visible
    /// only in SpawnSummonLoot.
    /// </summary>
    public LootDrop OpenSummon(GachaLoot loot, Camera summonCam, float delay = 0f)
    {
        GameObject chestLid = transform.Find("ChestRoot/ChestAnim").gameObject;

        _summonPrefabName = "";

        MonsterRarity rarity = MonsterDefinitionManager.Instance.GetMonster(loot.monsterId).Rarity;
        if ((int)rarity >= (int)MonsterRarity.Epic)
            _summonPrefabName = "AwesomeMysteryBox";
        else if ((int)rarity >= (int)MonsterRarity.Elite)
            _summonPrefabName = "RareMysteryBox";
        else
            _summonPrefabName = "MysteryBox";

        _summonDrop = LootFactory.Instance.InstantiateMysteryBox(_summonPrefabName, chestLid.transform, towardsCam: true, theCam: summonCam).GetComponent<LootDrop>();
        // Kept inactive and disabled so the box stays hidden until the lid has opened.
        _summonDrop.gameObject.SetActive(false);
        _summonDrop.enabled = false;
        _summonDrop.minDelay = -1f;
        _summonDrop.maxDelay = -1f;

        // The box goes on SummonLayer, the same layer the whole chest is moved to in
        // OpenSummonTween.
        Utils.SetLayerRecursively(_summonDrop.gameObject, LayerMask.NameToLayer("SummonLayer"));

        DOVirtual.DelayedCall(delay, OpenSummonTween);
        return _summonDrop;
    }

    ///////////////////////// open chest for etxern summon /////////////////
    public void OpenSummonTween()
    {
        // Stops any running tweens on the chest transform before opening, then reveals the loot
        // 0.4 seconds later.
        Utils.KillAllTweens(transform);

        OpenLid();
        _isOpen = true;

        SoundManager.instance.PlaySound("Sound/SoundFX/open_chest_def");

        Invoke("SpawnSummonLoot", 0.4f);

        _summonParticle = PoolManager.Instance.Instantiate("FXPrefabs/GachaChestFX");
        // The summon effect is put 2 units above the chest and keeps its size when reparented.
        Utils.KeepSizeButChangeParent(_summonParticle.transform, transform, new Vector3(0f, 2f, 0f));

        _light.enabled = true;
        _light.intensity = 0f;
        // A much quicker flash than TriggerLights: up to 3 in 0.1 seconds, then down to 0 over 0.8
        // seconds, then the light is destroyed.
        _light.DOIntensity(3f, 0.1f).SetEase(Ease.OutQuad);
        _light.DOIntensity(0f, 0.8f).SetEase(Ease.OutQuad).SetDelay(0.1f).OnComplete(KillLightSummon);

        TriggerParticles();
        // Particles last 8 seconds, well past the light, so they are cleaned up on their own
        // timer.
        DOVirtual.DelayedCall(8.0f, KillParticleSummon);

        Utils.SetLayerRecursively(gameObject, LayerMask.NameToLayer("SummonLayer"));
    }

    /// <summary>
    /// Same as the light half of KillLight, leaving the particles for KillParticleSummon.
    /// </summary>
    private void KillLightSummon()
    {
        if (_light != null)
        {
            Utils.KillAllTweens(_light);

            _light.enabled = false;

            Destroy(_light.gameObject);
            _light = null;
        }
    }

    /// <summary>
    /// Returns both the rays and the summon effect to the pool, detaching the effect from the chest
    /// first.
    /// </summary>
    private void KillParticleSummon()
    {
        if (_particles != null)
        {
            PoolManager.Instance.Release(_particles);
            _particles = null;
        }
        if (_summonParticle)
        {
            _summonParticle.transform.SetParent(null);
            PoolManager.Instance.Release(_summonParticle);
            _summonParticle = null;
        }
    }

    /// <summary>
    /// Shows and enables the box that OpenSummon created; it does nothing if OpenSummon never ran.
    /// </summary>
    public void SpawnSummonLoot()
    {
        if (_summonDrop != null)
        {
            _summonDrop.gameObject.SetActive(true);
            _summonDrop.enabled = true;
        }
    }

    /// <summary>
    /// Summon effect made in OpenSummonTween and released in KillParticleSummon.
    /// </summary>
    GameObject _summonParticle;
}
