using System;
using System.Collections.Generic;
using Amazing.Maze_Generator;
using AssemblyCSharp;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// The dungeon controller, on "MazeRoot". LoadDungeon expands the maze that MenuManager.MazeToLaunch
/// holds and builds its doors, chests and fights; the player then walks it cell by cell facing one
/// of four directions (ViewDirection: 0 toward growing y, 1 toward growing x, 2, 3), opens doors and
/// chests and fights what stands in the cell ahead, and ends the run at the exit (cleared) or when
/// the team's HP pool is empty (lost). Also drives the home screen's demo dungeon (attract mode).
/// Input: a tap walks forward (or acts on what is ahead, or attacks in a fight), a swipe up walks
/// forward, a swipe left turns right, a swipe right turns left, a swipe down turns back.
/// </summary>
public class MazeScript : MonoBehaviour
{
	public const float CellSize = 10f;
	public const float MoveDuration = 0.35f;
	public const float TurnDuration = 0.25f;
	/// <summary>
	/// Seconds of a fight turn: each turn the enemies' and the cards' gauges move by
	/// FightManager.TURN_ATTACK_QUANTUM times their initiative.
	/// </summary>
	public const float FightTurnDuration = 1f;
	public const string DemoDungeonPath = "Tutorial/tutoDungeon.json";
	const float SwipeThreshold = 40f;
	const float MoveReminderDelay = 10f;

	public static bool UsedAGoldKey;
	public static bool ExitWithSilverKey;

	private static readonly Dictionary<string, AssetBundle> _assetBundles = new Dictionary<string, AssetBundle>();
	private static Maze _demoMaze;

	private Maze _maze;
	private MazeProgression _progression;
	private MazeFloor _floor;
	private MazeCell _cell;
	private int _viewDirection;
	private GameObject _mazeObjects;
	private GameObject _character;
	private readonly List<GameObject> _floorRoots = new List<GameObject>();
	private readonly Dictionary<MazeCell, RenderingCell> _renderingCells = new Dictionary<MazeCell, RenderingCell>();
	private readonly List<Texture2D> _aoTextures = new List<Texture2D>();

	private FightNode _currentFight;
	private MazeCell _fightCell;
	private float _fightClock;
	private float _rareDropsDue;
	private bool _permanentAbilitiesStarted;

	private bool _loaded;
	private bool _started;
	private bool _busy;
	private bool _runEnded;
	// Bumped by every load and clean-up, so delayed calls of an older run do nothing.
	private int _runId;

	private bool _pressing;
	private Vector3 _pressPosition;
	private float _idleTime;
	private bool _reminderShown;

	private AttractModeController _attractModeController;

	#region State
	public FightNode CurrentFight
	{
		get { return _currentFight; }
	}

	/// <summary>
	/// The facing: 0 toward growing y (Direction.Up), 1 growing x, 2 decreasing y, 3 decreasing x.
	/// </summary>
	public int ViewDirection
	{
		get { return _viewDirection; }
	}

	public MazeProgression Progression
	{
		get { return _progression; }
	}

	public Maze Maze
	{
		get { return _maze; }
	}

	public MazeFloor CurrentFloor
	{
		get { return _floor; }
	}

	public MazeCell CurrentCell
	{
		get { return _cell; }
	}

	public bool InFight
	{
		get { return _currentFight != null; }
	}

	/// <summary>
	/// A run is loaded and started, and has not ended.
	/// </summary>
	public bool IsRunning
	{
		get { return _loaded && _started && !_runEnded; }
	}

	public bool IsBusy
	{
		get { return _busy; }
	}

	public AttractModeController AttractModeController
	{
		get
		{
			if (_attractModeController == null)
				_attractModeController = new AttractModeController();
			return _attractModeController;
		}
	}

	public RenderingCell GetRenderingCell(MazeCell cell)
	{
		RenderingCell rc;
		return cell != null && _renderingCells.TryGetValue(cell, out rc) ? rc : null;
	}
	#endregion

	#region Loading
	/// <summary>
	/// Loads the dungeon that MenuManager.MazeToLaunch holds (CampaignsDefinitionManager.LoadDungeon
	/// or the tutorial put it there) and starts the run once everything is loaded.
	/// </summary>
	public void LoadDungeon()
	{
		CleanUpMaze();
		CompactMazeRepresentation compact = MenuManager.Instance.MazeToLaunch;
		if (compact == null || compact.Floors == null || compact.Floors.Count == 0)
		{
			Debug.LogError("The maze is not loaded");
			return;
		}
		int runId = _runId;
		bool tutorial = TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon);

		_maze = compact.Expand();
		_rareDropsDue = 0f;
		_progression = ProgressionManager.Instance.GetCurrentMazeProgression();
		_progression.LastPlayed = DateTime.UtcNow;
		_progression.plays++;
		RestoreProgression();

		UsedAGoldKey = false;
		ExitWithSilverKey = false;
		_permanentAbilitiesStarted = false;
		FightManager.Instance.ClearAllAbilities();

		MazeFloor floor;
		MazeCell entrance;
		_viewDirection = 0;
		if (_maze.FindRoom(RoomDefinition.EntranceName, out floor, out entrance))
		{
			_viewDirection = (int)entrance.room.Direction;
		}
		else
		{
			floor = _maze.Floors[0];
			entrance = floor.Cells[0][0];
		}

		EnsureCharacter();
		BuildMazeObjects();
		SetPlayerCell(floor, entrance);
		entrance.discovered = true;

		InGameHudView hud = EnsureHud();
		List<PlayerMonster> team = GetTeam(tutorial);
		hud.MonsterTeam = team;
		int hp = tutorial ? GlobalGameConfigManager.Instance.GameConfig.TutorialTotalHP : FightManager.Instance.GetTeamHP();
		hud.Init(this, team, hp, !tutorial);
		UpdateSign();

		if (tutorial)
		{
			TutorialManager.Instance.SetState(TutorialStep.FirstDungeon, 0);
		}

		_loaded = true;
		DungeonDefinition dungeon = CampaignsDefinitionManager.Instance.CurrentDungeon;
		string bgAssets = dungeon != null && !string.IsNullOrEmpty(dungeon.BGAssets) ? dungeon.BGAssets : "MedievalBG";
		LoadAssetBundle("BG/" + bgAssets + ".unity3d", (name, bundle) =>
		{
			if (runId != _runId)
				return;
			if (bundle != null && _mazeObjects != null)
				OverrideShaders(_mazeObjects.transform);
			LoadingManager.Instance.WaitEverythingLoaded(OnMazeLoaded);
		});
	}

	void OnMazeLoaded()
	{
		LoadingManager.Instance.Unsubscribe(OnMazeLoaded);
		if (!_loaded || _started)
			return;
		_started = true;

		if (UIComponentManager.Instance != null)
		{
			if (UIComponentManager.Instance.LoadingAnim != null)
				UIComponentManager.Instance.LoadingAnim.DeActivate();
			if (UIComponentManager.Instance.AlphaFading != null)
				UIComponentManager.Instance.AlphaFading.FadeTo(new Color(0, 0, 0, 0), 0.5f, true);
		}

		if (TutorialManager.Instance.StateIs(TutorialStep.FirstDungeon))
		{
			if (UIComponentManager.Instance != null && UIComponentManager.Instance.TutorialFadePanel != null)
				UIComponentManager.Instance.TutorialFadePanel.FadeTo(new Color(0, 0, 0, 0), 1f, true);
			// The first step waits for the welcome dialog: walkForwardTutorial then allows it.
			PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("firstDungeon1"), OnWelcomeDialogComplete);
		}
	}

	void OnWelcomeDialogComplete(object sender, EventArgs e)
	{
		if (IsRunning)
			TutorialManager.Instance.walkForwardTutorial();
	}

	/// <summary>
	/// The team of the run: the tutorial's monsters in the first dungeon, else the current team with
	/// the chosen ally's leader in the ally slot.
	/// </summary>
	List<PlayerMonster> GetTeam(bool tutorial)
	{
		List<PlayerMonster> team;
		if (tutorial)
		{
			team = new List<PlayerMonster>(TutorialManager.Instance.GetTutorialDungeonMonsters());
		}
		else
		{
			team = ProgressionManager.Instance.PlayerData.GetTeam().GetMonstersTeam();
			Ally ally = FriendManager.Instance.SelectedAlly;
			if (ally != null && ally.leaderMonster != null)
			{
				while (team.Count <= TeamDefinition.FriendIdx)
					team.Add(null);
				team[TeamDefinition.FriendIdx] = ally.leaderMonster;
			}
		}
		team.RemoveAll(monster => monster == null);
		return team;
	}

	/// <summary>
	/// Doors and chests recorded open and cells recorded visited start so.
	/// </summary>
	void RestoreProgression()
	{
		foreach (MazeFloor floor in _maze.Floors)
		{
			for (int x = 0; x < floor.Width; x++)
			{
				for (int y = 0; y < floor.Height; y++)
				{
					MazeCell cell = floor.Cells[x][y];
					cell.discovered = _progression.IsCellVisited(floor, x, y);
					if (cell.bottomDoor != null)
						cell.bottomDoor.isOpen = _progression.IsDoorOpened(cell.bottomDoor.Name);
					if (cell.rightDoor != null)
						cell.rightDoor.isOpen = _progression.IsDoorOpened(cell.rightDoor.Name);
					if (cell.chest != null)
						cell.chest.isOpen = _progression.IsChestOpened(cell.chest.Name);
				}
			}
		}
	}

	InGameHudView EnsureHud()
	{
		if (InGameHudView.Instance == null)
		{
			GameObject hud = new GameObject("InGameHud");
			hud.transform.SetParent(transform, false);
			hud.AddComponent<InGameHudView>();
		}
		return InGameHudView.Instance;
	}

	/// <summary>
	/// The player is "CharacterRoot", whose "CamRoot" holds the maze camera.
	/// </summary>
	void EnsureCharacter()
	{
		if (_character == null)
			_character = GameObject.Find("CharacterRoot");
		if (_character == null)
		{
			_character = new GameObject("CharacterRoot");
			GameObject camRoot = new GameObject("CamRoot");
			camRoot.transform.SetParent(_character.transform, false);
			GameObject cam = new GameObject("MazeCamera");
			cam.transform.SetParent(camRoot.transform, false);
			cam.transform.localPosition = new Vector3(0f, 3f, -4f);
			cam.AddComponent<Camera>();
		}
	}

	/// <summary>
	/// One root per floor, only the current one active, holding the doors, chests and fights. A
	/// prefab registered under "MazeDoor", "MazeChest" is used when there is one.
	/// </summary>
	void BuildMazeObjects()
	{
		_mazeObjects = new GameObject("MazeObjects");
		_mazeObjects.transform.SetParent(transform, false);
		AOGenerator aoGenerator = new AOGenerator();

		foreach (MazeFloor floor in _maze.Floors)
		{
			GameObject floorRoot = new GameObject("Floor" + floor.Index);
			floorRoot.transform.SetParent(_mazeObjects.transform, false);
			_floorRoots.Add(floorRoot);

			// The shadow mask holds up to 10 x 10 cells.
			if (floor.Width <= 10 && floor.Height <= 10)
				_aoTextures.Add(aoGenerator.AOGenerate(floor, floor.Corners, false));

			for (int x = 0; x < floor.Width; x++)
			{
				for (int y = 0; y < floor.Height; y++)
				{
					MazeCell cell = floor.Cells[x][y];
					RenderingCell rc = new RenderingCell(x, y);
					rc.HasColumn = floor.Corners[x, y];
					_renderingCells[cell] = rc;
					Vector3 center = CellPosition(x, y);

					if (cell.bottomDoor != null)
					{
						rc.BottomDoor = BuildDoor(cell.bottomDoor, floorRoot.transform, center + new Vector3(0, 0, -CellSize * 0.5f), 0f);
						rc.cellObjects.Add(rc.BottomDoor.gameObject);
					}
					if (cell.rightDoor != null)
					{
						rc.RightDoor = BuildDoor(cell.rightDoor, floorRoot.transform, center + new Vector3(CellSize * 0.5f, 0, 0), 90f);
						rc.cellObjects.Add(rc.RightDoor.gameObject);
					}
					if (cell.chest != null)
					{
						rc.Chest = BuildChest(cell.chest, floorRoot.transform, center);
						rc.cellObjects.Add(rc.Chest.gameObject);
					}
					if (cell.fight != null)
					{
						GameObject fightObject = new GameObject(string.Format("Fight_{0}_{1}", x, y));
						fightObject.transform.SetParent(floorRoot.transform, false);
						fightObject.transform.localPosition = center;
						FightNode node = fightObject.AddComponent<FightNode>();
						node.Init(cell.fight);
						rc.Fight = node;
						rc.cellObjects.Add(fightObject);
					}
				}
			}
		}
	}

	DoorScript BuildDoor(DoorDefinition definition, Transform parent, Vector3 position, float yaw)
	{
		GameObject door = InstantiateMazePrefab(definition.Golden ? "MazeGoldDoor" : "MazeDoor");
		if (door == null)
			door = InstantiateMazePrefab("MazeDoor");
		if (door == null)
		{
			door = new GameObject("Door");
			GameObject wall = new GameObject("Wall");
			wall.transform.SetParent(door.transform, false);
			door.AddComponent<BoxCollider>();
		}
		door.name = definition.Name;
		door.transform.SetParent(parent, false);
		door.transform.localPosition = position;
		door.transform.localEulerAngles = new Vector3(0, yaw, 0);
		DoorScript script = door.GetComponent<DoorScript>();
		if (script == null)
			script = door.AddComponent<DoorScript>();
		script.IsGoldenDoor = definition.Golden;
		script.Definition = definition;
		return script;
	}

	ChestScript BuildChest(ChestDefinition definition, Transform parent, Vector3 position)
	{
		GameObject chest = InstantiateMazePrefab("MazeChest");
		if (chest == null)
		{
			chest = new GameObject("Chest");
			GameObject root = new GameObject("ChestRoot");
			root.transform.SetParent(chest.transform, false);
			GameObject pointLight = new GameObject("PointLight");
			pointLight.transform.SetParent(root.transform, false);
			pointLight.AddComponent<Light>().enabled = false;
			GameObject anim = new GameObject("ChestAnim");
			anim.transform.SetParent(root.transform, false);
			anim.AddComponent<FCLid>();
			GameObject lid = new GameObject("Chest_01B_Lid");
			lid.transform.SetParent(anim.transform, false);
		}
		chest.name = definition.Name;
		chest.transform.SetParent(parent, false);
		chest.transform.localPosition = position;
		ChestScript script = chest.GetComponent<ChestScript>();
		if (script == null)
			script = chest.AddComponent<ChestScript>();
		script.InitMaze(this);
		script.content = definition.Content;
		script.SpecialItemId = definition.ItemId;
		script.Definition = definition;
		return script;
	}

	static GameObject InstantiateMazePrefab(string path)
	{
		GameObject prefab = Resources.Load(path) as GameObject;
		return prefab != null ? (GameObject)Instantiate(prefab) : null;
	}

	static Vector3 CellPosition(int x, int y)
	{
		return new Vector3(CellSize * x, 0, CellSize * y);
	}

	/// <summary>
	/// Destroys the run's objects and forgets its state; the HUD is cleared.
	/// </summary>
	public void CleanUpMaze()
	{
		_runId++;
		if (_currentFight != null)
			_currentFight.OnFightComplete -= HandleFightComplete;
		_currentFight = null;
		_fightCell = null;
		if (_mazeObjects != null)
			Destroy(_mazeObjects);
		_mazeObjects = null;
		_floorRoots.Clear();
		_renderingCells.Clear();
		_aoTextures.Clear();
		_maze = null;
		_floor = null;
		_cell = null;
		_loaded = false;
		_started = false;
		_busy = false;
		_runEnded = false;
		_pressing = false;
		if (InGameHudView.Instance != null)
			InGameHudView.Instance.Clear();
	}

	/// <summary>
	/// Forgets what the mazes keep between scenes: the loaded asset bundles and the demo dungeon.
	/// </summary>
	public static void UnloadMaze()
	{
		_assetBundles.Clear();
		_demoMaze = null;
	}

	/// <summary>
	/// Hands the asset bundle at that content path to the callback on the next frame, loaded once
	/// and then kept until UnloadMaze.
	/// </summary>
	public static void LoadAssetBundle(string path, Action<string, AssetBundle> callback)
	{
		AssetBundle bundle;
		if (!_assetBundles.TryGetValue(path, out bundle))
		{
			bundle = new AssetBundle();
			bundle.name = path;
			_assetBundles[path] = bundle;
		}
		DOVirtual.DelayedCall(0f, () =>
		{
			if (callback != null)
				callback(path, bundle);
		});
	}

	/// <summary>
	/// Points the materials of what a bundle built at the shaders of this build, by name.
	/// </summary>
	public static void OverrideShaders(Transform root)
	{
		foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
		{
			foreach (Material material in renderer.sharedMaterials)
			{
				if (material != null && material.shader != null)
					material.shader = Shader.Find(material.shader.name);
			}
		}
	}
	#endregion

	#region Walking
	void SetPlayerCell(MazeFloor floor, MazeCell cell)
	{
		_floor = floor;
		_cell = cell;
		for (int i = 0; i < _floorRoots.Count; i++)
			_floorRoots[i].SetActive(i == floor.Index);
		if (_character != null)
		{
			_character.transform.position = CellPosition(cell.X, cell.Y);
			_character.transform.eulerAngles = new Vector3(0, _viewDirection * 90f, 0);
		}
	}

	bool CanAct
	{
		get
		{
			return IsRunning && !_busy && !InFight && PopUpManager.Instance.CurrentPopUp == null && TutorialManager.Instance.CanMove;
		}
	}

	/// <summary>
	/// Acts on what is ahead: opens a closed door (with a key), opens a closed chest, starts a
	/// fight not won yet, or else walks into the next cell. False when nothing happened.
	/// </summary>
	public bool MoveForward()
	{
		if (!CanAct || !(TutorialManager.Instance.CanWalkTap || TutorialManager.Instance.CanWalkSwipe))
			return false;
		_idleTime = 0f;
		ShowMessage(null);

		if (_cell.chest != null && !_cell.chest.isOpen)
		{
			OpenChest(_cell);
			return true;
		}

		Direction side = (Direction)_viewDirection;
		DoorDefinition door = _floor.GetDoor(_cell, side);
		if (door != null && !door.isOpen)
			return TryOpenDoor(door, side);
		if (_cell.HasWall(side))
			return false;
		MazeCell next = _floor.GetNeighbour(_cell, side);
		if (next == null)
			return false;
		if (next.chest != null && !next.chest.isOpen)
		{
			OpenChest(next);
			return true;
		}
		if (next.fight != null && !next.fight.Complete)
		{
			StartFight(next);
			return true;
		}

		_busy = true;
		int runId = _runId;
		if (_character != null)
			_character.transform.DOMove(CellPosition(next.X, next.Y), MoveDuration).SetEase(Ease.InOutQuad);
		DOVirtual.DelayedCall(MoveDuration, () =>
		{
			if (runId == _runId)
				ArriveAt(next);
		}, false);
		return true;
	}

	void ArriveAt(MazeCell next)
	{
		_busy = false;
		SetPlayerCell(_floor, next);
		next.discovered = true;
		_reminderShown = false;

		if (next.teleporter != null)
		{
			TeleporterDefinition teleporter = next.teleporter;
			if (teleporter.Floor >= 0 && teleporter.Floor < _maze.Floors.Count)
			{
				MazeFloor floor = _maze.Floors[teleporter.Floor];
				MazeCell target = floor.GetCell(teleporter.X, teleporter.Y);
				if (target != null)
				{
					SoundManager.instance.PlaySound("Sound/SoundFX/teleport");
					SetPlayerCell(floor, target);
					target.discovered = true;
				}
			}
		}
		UpdateSign();

		TutorialManager.Instance.MazeStep(_cell.X, _cell.Y, _viewDirection);
		if (_cell.room != null && _cell.room.Name == RoomDefinition.ExitName)
			ExitDungeon();
	}

	public bool TurnRight()
	{
		return Turn(1);
	}

	public bool TurnLeft()
	{
		return Turn(-1);
	}

	public bool TurnBack()
	{
		return Turn(2);
	}

	bool Turn(int delta)
	{
		if (!CanAct || !TutorialManager.Instance.CanTurn)
			return false;
		_idleTime = 0f;
		ShowMessage(null);
		_viewDirection = (_viewDirection + delta + 4) % 4;
		_busy = true;
		int runId = _runId;
		if (_character != null)
			_character.transform.DOLocalRotate(new Vector3(0, _viewDirection * 90f, 0), TurnDuration);
		DOVirtual.DelayedCall(TurnDuration, () =>
		{
			if (runId != _runId)
				return;
			_busy = false;
			SetPlayerCell(_floor, _cell);
			UpdateSign();
			TutorialManager.Instance.TurnAction(_viewDirection);
		}, false);
		return true;
	}

	/// <summary>
	/// Faces that direction at once (the tutorial's scripted turns).
	/// </summary>
	public void ForceDirection(int direction)
	{
		if (_character != null)
			DOTween.Kill(_character.transform);
		_viewDirection = ((direction % 4) + 4) % 4;
		if (_floor != null)
			SetPlayerCell(_floor, _cell);
		UpdateSign();
	}

	bool TryOpenDoor(DoorDefinition door, Direction side)
	{
		RenderingCell rc = GetRenderingCell(_cell);
		DoorScript script = null;
		if (side == Direction.Bottom || side == Direction.Right)
		{
			script = side == Direction.Bottom ? rc.BottomDoor : rc.RightDoor;
		}
		else
		{
			RenderingCell other = GetRenderingCell(_floor.GetNeighbour(_cell, side));
			if (other != null)
				script = side == Direction.Up ? other.BottomDoor : other.RightDoor;
		}
		if (script == null)
			return false;
		if (!script.CanOpen)
		{
			ShowMessage(door.Golden ? "door_locked_gold" : "door_locked_silver");
			SoundManager.instance.PlaySound("Sound/SoundFX/door_locked");
			return false;
		}
		if (door.Golden)
			UsedAGoldKey = true;
		script.Open(_progression);
		TutorialManager.Instance.OpenDoor(_cell.X, _cell.Y);
		return true;
	}

	void OpenChest(MazeCell cell)
	{
		RenderingCell rc = GetRenderingCell(cell);
		if (rc == null || rc.Chest == null)
			return;
		rc.Chest.Open(this);
		TutorialManager.Instance.OpenChest(cell.X, cell.Y);
	}

	void UpdateSign()
	{
		if (InGameHudView.Instance == null || _cell == null)
			return;
		string text = null;
		if (_cell.signs != null)
		{
			foreach (SignDefinition sign in _cell.signs)
			{
				if ((int)sign.Direction == _viewDirection)
					text = sign.Text;
			}
		}
		InGameHudView.Instance.SignText = text;
	}

	void ShowMessage(string key)
	{
		if (InGameHudView.Instance != null)
			InGameHudView.Instance.Message = key;
	}
	#endregion

	#region Fights
	void StartFight(MazeCell cell)
	{
		RenderingCell rc = GetRenderingCell(cell);
		if (rc == null || rc.Fight == null)
			return;
		FightNode node = rc.Fight;
		_currentFight = node;
		_fightCell = cell;
		_fightClock = 0f;
		node.OnFightComplete += HandleFightComplete;

		FightManager.Instance.StartFight(this, node.ennemies);
		if (!_permanentAbilitiesStarted)
		{
			_permanentAbilitiesStarted = true;
			StartPermanentAbilities();
		}
		node.StartFight();

		InGameHudView hud = InGameHudView.Instance;
		hud.ShowMonsters();
		foreach (MonsterFightCard card in hud.Cards)
		{
			card.monsterFightModel.InitiativeTurn = FightManager.TOTAL_ATTACK_QUANTUM;
			card.UpdateInitiativeTurn();
		}
		foreach (EnnemyScript enemy in node.ennemies)
			hud.UpdateEnemy(enemy, false);
		TutorialManager.Instance.StartFight(cell.X, cell.Y);
		hud.UpdateTutoFingers(false);
	}

	/// <summary>
	/// The leader's and the ally's leader skills and the dungeon's skill last the whole run.
	/// </summary>
	void StartPermanentAbilities()
	{
		List<PlayerMonster> team = InGameHudView.Instance.MonsterTeam;
		if (team.Count > 0)
			StartPermanentAbility(team[0].Definition.LeaderAbility, team[0]);
		if (team.Count > TeamDefinition.FriendIdx)
			StartPermanentAbility(team[TeamDefinition.FriendIdx].Definition.LeaderAbility, team[TeamDefinition.FriendIdx]);
		DungeonDefinition dungeon = CampaignsDefinitionManager.Instance.CurrentDungeon;
		if (dungeon != null)
			StartPermanentAbility(dungeon.Ability, null);
	}

	void StartPermanentAbility(string abilityId, Monster holder)
	{
		if (string.IsNullOrEmpty(abilityId))
			return;
		AbilityDefinition ability = AbilityDefinitionsManager.Instance.GetAbility(abilityId);
		if (ability != null)
			FightManager.Instance.StartPermanentAbility(ability, holder);
	}

	void HandleFightComplete()
	{
		FightNode node = _currentFight;
		MazeCell cell = _fightCell;
		if (node == null)
			return;
		node.OnFightComplete -= HandleFightComplete;
		FightManager.Instance.FightComplete();
		_currentFight = null;
		_fightCell = null;
		InGameHudView.Instance.ClearTutoFingers();
		if (!_runEnded)
			TutorialManager.Instance.EndFight(cell.X, cell.Y);
	}

	bool FightPaused
	{
		get
		{
			if (!IsRunning || PopUpManager.Instance.CurrentPopUp != null)
				return true;
			return TutorialManager.Instance.StateIs(TutorialStep.FirstDungeon) && TutorialManager.Instance.TutoMask != null && TutorialManager.Instance.TutoMask.IsActive;
		}
	}

	/// <summary>
	/// One fight turn: each living enemy's attack comes nearer (it attacks the team when its gauge
	/// runs out) and each card's initiative gauge fills.
	/// </summary>
	public void AdvanceFightTurn()
	{
		if (_currentFight == null)
			return;
		InGameHudView hud = InGameHudView.Instance;
		foreach (EnnemyScript enemy in new List<EnnemyScript>(_currentFight.ennemies))
		{
			if (enemy == null || enemy.IsDead)
				continue;
			enemy.Updateturn(FightManager.TURN_ATTACK_QUANTUM);
			hud.UpdateEnemy(enemy, false);
			if (_runEnded)
				return;
		}
		foreach (MonsterFightCard card in hud.Cards)
		{
			MonsterFightModel model = card.monsterFightModel;
			if (model.IsReady)
				continue;
			float speed = Mathf.Max(1f, model.Monster.Definition.AttackInitiative) * FightManager.Instance.ComputeAbilityModulation(model.Monster, null, null, AbilityAction.ChangeInitiative);
			model.InitiativeTurn = Mathf.Min(FightManager.TOTAL_ATTACK_QUANTUM, model.InitiativeTurn + FightManager.TURN_ATTACK_QUANTUM * speed);
			card.UpdateInitiativeTurn();
		}
		hud.UpdateTutoFingers(false);
	}

	EnnemyScript CurrentTarget(EnnemyScript wanted)
	{
		if (wanted != null && !wanted.IsDead && _currentFight.ennemies.Contains(wanted))
			return wanted;
		foreach (EnnemyScript enemy in _currentFight.ennemies)
		{
			if (enemy != null && !enemy.IsDead)
				return enemy;
		}
		return null;
	}

	/// <summary>
	/// The card's monster attacks the target (or the first enemy alive) when its gauge is full;
	/// every attack brings the team's skills one step nearer.
	/// </summary>
	public bool Attack(MonsterFightCard card, EnnemyScript target = null)
	{
		if (_currentFight == null || card == null || card.monsterFightModel == null || !IsRunning || FightPaused)
			return false;
		if (!card.monsterFightModel.IsReady)
			return false;
		EnnemyScript enemy = CurrentTarget(target);
		if (enemy == null)
			return false;
		MazeCell fightCell = _fightCell;
		card.monsterFightModel.InitiativeTurn = 0f;
		card.UpdateInitiativeTurn();
		enemy.Hit(this, card.Monster);
		InGameHudView hud = InGameHudView.Instance;
		hud.UpdateEnemy(enemy, true);
		TutorialManager.Instance.OnPlayerAttack(fightCell.X, fightCell.Y);
		ChargeAbilities();
		hud.UpdateTutoFingers(false);
		return true;
	}

	/// <summary>
	/// Attacks with the first card whose gauge is full.
	/// </summary>
	public bool AttackWithReadyCard(EnnemyScript target = null)
	{
		if (InGameHudView.Instance == null)
			return false;
		foreach (MonsterFightCard card in InGameHudView.Instance.Cards)
		{
			if (card.monsterFightModel.IsReady)
				return Attack(card, target);
		}
		return false;
	}

	void ChargeAbilities()
	{
		foreach (MonsterFightCard card in InGameHudView.Instance.Cards)
		{
			MonsterFightModel model = card.monsterFightModel;
			if (string.IsNullOrEmpty(model.Ability) || model.AbilityCounter <= 0)
				continue;
			model.AbilityCounter--;
			card.UpdateAbility();
			if (model.AbilityCounter <= 0)
				TutorialManager.Instance.AbilityReady(card.gameObject);
		}
	}

	/// <summary>
	/// Starts the card's monster's skill in a fight once it is ready and has targets.
	/// </summary>
	public bool UseAbility(MonsterFightCard card)
	{
		if (_currentFight == null || card == null || !IsRunning || PopUpManager.Instance.CurrentPopUp != null)
			return false;
		MonsterFightModel model = card.monsterFightModel;
		if (!model.AbilityReady || !FightManager.Instance.HasAbilityTargets(model.Ability, model.Monster))
			return false;
		model.AbilityCounter = model.AbilityCooldown;
		card.UpdateAbility();
		FightManager.Instance.StartAbility(model.Monster);
		TutorialManager.Instance.TriggerAbility();
		InGameHudView.Instance.UpdateAbilitiesDisplay();
		return true;
	}
	#endregion

	#region Economy
	Difficulty Difficulty
	{
		get { return GlobalGameConfigManager.Instance.ApplicableDifficulty; }
	}

	float PerEnemy(float total)
	{
		int enemies = _maze != null ? _maze.EnemyCount : 0;
		return enemies > 0 ? total / enemies : 0f;
	}

	/// <summary>
	/// The enemy's share of the maze's fight gold (or its definition's own gold), times the
	/// difficulty's gold multiplier.
	/// </summary>
	public int ComputeGoldGain(NPCMonster monster)
	{
		float gold = PerEnemy(_maze.Economy.fightsGold);
		if (monster.Definition.GoldGainOverride != 0)
			gold = monster.Definition.GoldGainOverride;
		return Mathf.RoundToInt(gold * Difficulty.scMul);
	}

	/// <summary>
	/// The enemy's share of the maze's fight XP (or its definition's own XP, or the share times its
	/// ratio), times the difficulty's XP multiplier.
	/// </summary>
	public int ComputeXpGain(NPCMonster monster)
	{
		MonsterDefinition definition = monster.Definition;
		float xp = PerEnemy(_maze.Economy.fightsXP);
		if (definition.XPGainOverride != 0)
			xp = definition.XPGainOverride;
		else if (definition.XPGainRatioOverride != 0f)
			xp *= definition.XPGainRatioOverride;
		return Mathf.RoundToInt(xp * Difficulty.xpMul);
	}

	/// <summary>
	/// A gold chest's gold: the maze's chestsGold, or the gold of one fight, times the difficulty's
	/// gold multiplier.
	/// </summary>
	public int ComputeGoldGainChest()
	{
		float gold = _maze.Economy.chestsGold;
		if (gold <= 0f)
		{
			int fights = _maze.FightCount;
			gold = fights > 0 ? _maze.Economy.fightsGold / fights : 0f;
		}
		return Mathf.RoundToInt(gold * Difficulty.scMul);
	}

	/// <summary>
	/// Rolls the two mystery boxes of a kill (or a gold chest): each drops with the enemy's share of
	/// the maze's expected drops, times the difficulty's loot multiplier. The scripted first dungeon
	/// rolls no dice for its rare boxes: each falls when its share comes due, so that the run brings
	/// both its loots and with them the bonus monster that the inbox rail hands over.
	/// </summary>
	public void LootDropDiceRoll(out bool commonBox, out bool rareBox)
	{
		float lootsMul = Difficulty.lootsMul;
		float rareShare = PerEnemy(_maze.Economy.fightsRareDrop) * lootsMul;
		commonBox = UnityEngine.Random.value < PerEnemy(_maze.Economy.fightsCommonDrop) * lootsMul;
		if (TutorialManager.Instance.StateIs(TutorialStep.FirstDungeon))
		{
			_rareDropsDue += rareShare;
			rareBox = _rareDropsDue > 0.999f;
			if (rareBox)
				_rareDropsDue -= 1f;
		}
		else
			rareBox = UnityEngine.Random.value < rareShare;
	}

	/// <summary>
	/// In an event that asks for quest items, while the run holds no treasure yet, a kill may drop
	/// one of the items still missing (with the enemy's share of the maze's expected quest items).
	/// Null when nothing drops.
	/// </summary>
	public string QuestItemDiceRoll()
	{
		EventDefinition eventDefinition = CampaignsDefinitionManager.Instance.CurrentCampaign as EventDefinition;
		if (eventDefinition == null || eventDefinition.QuestItemsToCollect.Count == 0)
			return null;
		if (InGameHudView.Instance != null && !string.IsNullOrEmpty(InGameHudView.Instance.SpecialItem))
			return null;
		EventProgression eventProgression = ProgressionManager.Instance.GetCurrentCampaignProgression() as EventProgression;
		List<string> missing = new List<string>();
		foreach (SpecialInventoryItem item in eventDefinition.QuestItemsToCollect)
		{
			long owned = eventProgression != null ? eventProgression.GetQuestItemCount((string)item.Id) : 0;
			if (owned < (long)item.Count)
				missing.Add((string)item.Id);
		}
		if (missing.Count == 0)
			return null;
		if (UnityEngine.Random.value >= PerEnemy(_maze.Economy.fightsQuestItemDrop))
			return null;
		return missing[UnityEngine.Random.Range(0, missing.Count)];
	}
	#endregion

	#region End of the run
	/// <summary>
	/// The team's HP pool is empty: the run is lost.
	/// </summary>
	public void TeamHpEmpty()
	{
		if (!IsRunning)
			return;
		_runEnded = true;
		int runId = _runId;
		DOVirtual.DelayedCall(1.5f, () =>
		{
			if (runId == _runId)
				EndRun(false);
		}, false);
	}

	/// <summary>
	/// Leaves the dungeon before its exit (the back key): the run is lost.
	/// </summary>
	public void AbandonDungeon()
	{
		if (!IsRunning)
			return;
		_runEnded = true;
		EndRun(false);
	}

	void ExitDungeon()
	{
		_runEnded = true;
		EndRun(true);
	}

	/// <summary>
	/// Commits the run to the maze's progression (doors and chests only when cleared), unlocks what
	/// comes next, fills the MissionRecord for the score card and goes to it.
	/// </summary>
	void EndRun(bool cleared)
	{
		InGameHudView hud = InGameHudView.Instance;
		bool tutorial = TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon);
		if (_currentFight != null)
		{
			_currentFight.OnFightComplete -= HandleFightComplete;
			FightManager.Instance.FightComplete();
			_currentFight = null;
		}
		FightManager.Instance.ClearAllAbilities();

		if (cleared)
			_progression.Cleared = true;
		else
			_progression.fails++;
		_progression.CommitProgression(_maze, cleared);
		if (cleared && hud.SilverKeys > 0)
		{
			// The keys left would be lost: their chests close again for a later run.
			ExitWithSilverKey = true;
			for (int i = 0; i < hud.SilverKeys; i++)
				_progression.CloseARandomKeyChest(_maze);
		}

		DungeonDefinition dungeonUnlocked = null;
		CampaignDefinition campaignUnlocked = null;
		ChapterDefinition chapterUnlocked = null;
		if (cleared && !tutorial)
		{
			CompressedProgressionData playerData = ProgressionManager.Instance.PlayerData;
			playerData.DungeonsDoneInCurrentSession++;
			playerData.UnlockNextDungeon(out dungeonUnlocked, out campaignUnlocked, out chapterUnlocked, playerData.SelectedDifficulty);
			EventDefinition eventDefinition = CampaignsDefinitionManager.Instance.CurrentCampaign as EventDefinition;
			if (eventDefinition != null)
			{
				playerData.Challenges.UpdateChallenge("CompleteEventDungeon", 1, false, false);
				playerData.Challenges.UpdateChallenge(string.Format("CompleteEventDungeon_{0}_{1}", eventDefinition.Id, eventDefinition.difficulty), 1, false, true);
			}
			else
			{
				playerData.Challenges.UpdateChallenge("CompleteCampaignDungeon", 1, false, false);
			}
		}

		MissionRecord record = new MissionRecord(hud.Coins, hud.CommonMysteryBoxes, hud.RareMysteryBoxes, cleared, hud.SpecialItem,
			CampaignsDefinitionManager.Instance.CurrentDungeon, dungeonUnlocked, campaignUnlocked, chapterUnlocked);
		record.DungeonReturnFlowPassed = false;
		MenuManager.Instance.CurrentMissionRecord = record;
		ProgressionManager.Instance.SaveProgressionToDisk(false);

		if (cleared)
			SoundManager.instance.PlayMusic("Fanfare", false, 1f, 0.2f, 0f, false);
		if (UIComponentManager.Instance != null && UIComponentManager.Instance.AlphaFading != null)
			UIComponentManager.Instance.AlphaFading.FadeTo(new Color(0, 0, 0, 1), 0.3f, true);

		int runId = _runId;
		DOVirtual.DelayedCall(0.4f, () =>
		{
			if (runId != _runId)
				return;
			CleanUpMaze();
			MenuManager.Instance.ReturnToMenuScene("ScoreCardMenu");
		});
	}
	#endregion

	#region Attract mode
	/// <summary>
	/// The home screen's background: the demo dungeon walked by the attract camera. The callback
	/// runs once it is ready.
	/// </summary>
	public void StartAttractMode(Action onReady)
	{
		if (_demoMaze == null)
		{
			CompactMazeRepresentation compact = FileManager.Instance.GetJSONObject<CompactMazeRepresentation>(DemoDungeonPath, true, false);
			if (compact != null && compact.Floors.Count > 0)
				_demoMaze = compact.Expand();
		}
		SetDemoDungeonActive(true);
		if (_demoMaze != null)
			AttractModeController.StartAnimation(_demoMaze, UIComponentManager.Instance != null ? UIComponentManager.Instance.AttractModeCamera : null);
		DOVirtual.DelayedCall(0f, () =>
		{
			if (onReady != null)
				onReady();
		});
	}

	public void SetDemoDungeonActive(bool active)
	{
		if (UIComponentManager.Instance != null && UIComponentManager.Instance.AttractModeRoot != null)
			UIComponentManager.Instance.AttractModeRoot.SetActive(active);
		if (!active && _attractModeController != null)
			_attractModeController.StopAnimation();
	}
	#endregion

	#region Input and clock
	void Update()
	{
		if (!IsRunning)
			return;

		if (InFight && !FightPaused)
		{
			_fightClock += Time.deltaTime;
			while (_fightClock >= FightTurnDuration && InFight && IsRunning)
			{
				_fightClock -= FightTurnDuration;
				AdvanceFightTurn();
			}
		}

		HandleInput();
		UpdateMoveReminder();
	}

	void HandleInput()
	{
		if (Input.GetMouseButtonDown(0))
		{
			_pressing = true;
			_pressPosition = Input.mousePosition;
		}
		if (!Input.GetMouseButtonUp(0) || !_pressing)
			return;
		_pressing = false;
		Vector3 delta = Input.mousePosition - _pressPosition;
		if (UserSettings.Instance.CurrentSettings.ReverseSwipeX)
			delta.x = -delta.x;
		if (UserSettings.Instance.CurrentSettings.ReverseSwipeY)
			delta.y = -delta.y;
		if (Mathf.Abs(delta.x) < SwipeThreshold && Mathf.Abs(delta.y) < SwipeThreshold)
		{
			if (InFight)
				AttackWithReadyCard();
			else if (TutorialManager.Instance.CanWalkTap)
				MoveForward();
		}
		else if (!InFight)
		{
			if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
			{
				if (delta.x < 0)
					TurnRight();
				else
					TurnLeft();
			}
			else if (delta.y > 0)
			{
				if (TutorialManager.Instance.CanWalkSwipe)
					MoveForward();
			}
			else
			{
				TurnBack();
			}
		}
	}

	/// <summary>
	/// In the first dungeon, a player who stands still for a while is reminded how to move.
	/// </summary>
	void UpdateMoveReminder()
	{
		if (!TutorialManager.Instance.StateIs(TutorialStep.FirstDungeon) || _reminderShown || !CanAct)
		{
			_idleTime = 0f;
			return;
		}
		if (TutorialManager.Instance.TutoMask != null && TutorialManager.Instance.TutoMask.IsActive)
		{
			_idleTime = 0f;
			return;
		}
		_idleTime += Time.deltaTime;
		if (_idleTime >= MoveReminderDelay)
		{
			_reminderShown = true;
			_idleTime = 0f;
			TutorialManager.Instance.MoveReminderTuto(this);
		}
	}
	#endregion
}
