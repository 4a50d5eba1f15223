using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using DG.Tweening;
using ICSharpCode.SharpZipLib.BZip2;
using Newtonsoft.Json;
using Parse;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The game's helpers: scene look-ups, UI and tween shortcuts (also as extensions on GameObject,
/// Transform and components), image paths, hashes and logins, JSON, and the reboot.
/// </summary>
public static class Utils
{
	public delegate void CallbackHandler(object sender);

	#region Scene objects
	/// <summary>
	/// The component T on the object at path (a path of names from a scene root, as
	/// GameObject.Find takes it); null when there is no such object.
	/// </summary>
	public static T FindComponent<T>(string path)
	{
		GameObject go = GameObject.Find(path);
		return go != null ? go.GetComponent<T>() : default(T);
	}

	/// <summary>
	/// The component T on the child of root at path (e.g. "Title/Text"); null when the child is
	/// missing.
	/// </summary>
	public static T FindComponent<T>(this GameObject root, string path)
	{
		Transform child = root.transform.Find(path);
		return child != null ? child.GetComponent<T>() : default(T);
	}

	/// <summary>
	/// The component as another of its types, e.g. a transform as its RectTransform.
	/// </summary>
	public static T GetAs<T>(this Component component) where T : class
	{
		return component as T;
	}

	/// <summary>
	/// A copy of the prefab at the Resources path. With a parent, it goes under it with its own
	/// size, at position (local to the parent).
	/// </summary>
	public static GameObject InstantiatePrefab(string path, Transform parent = null, Vector3 position = default(Vector3))
	{
		GameObject prefab = Resources.Load<GameObject>(path);
		if (prefab == null)
		{
			Debug.LogError("Prefab not found : " + path);
			return null;
		}
		GameObject go = Object.Instantiate(prefab);
		if (parent != null)
		{
			KeepSizeButChangeParent(go.transform, parent, position);
		}
		else
		{
			go.transform.localPosition = position;
		}
		return go;
	}

	/// <summary>
	/// The transform as the RectTransform that a UI object carries.
	/// </summary>
	public static RectTransform rectTransform(this Transform transform)
	{
		return transform as RectTransform;
	}

	/// <summary>
	/// Moves the object under a new parent keeping its local scale, rotation and size (what it had
	/// under its old parent), and its local position.
	/// </summary>
	public static void KeepSizeButChangeParent(this Transform child, Transform newParent)
	{
		child.SetParent(newParent, false);
	}

	/// <summary>
	/// As above, then places it at position, local to the new parent.
	/// </summary>
	public static void KeepSizeButChangeParent(this Transform child, Transform newParent, Vector3 position)
	{
		child.SetParent(newParent, false);
		child.localPosition = position;
	}

	public static void SetLayerRecursively(GameObject go, int layer)
	{
		go.layer = layer;
		foreach (Transform child in go.transform)
		{
			SetLayerRecursively(child.gameObject, layer);
		}
	}

	/// <summary>
	/// Turns touches on or off for the object and everything under it, through its CanvasGroup
	/// (added when missing). The look of the controls does not change. No object: nothing to do
	/// (MenuManager passes a sub-header slot that may be empty).
	/// </summary>
	public static void SetInputEventsEnables(this GameObject go, bool enabled)
	{
		if (go == null)
		{
			return;
		}
		CanvasGroup group = go.GetComponent<CanvasGroup>();
		if (group == null)
		{
			group = go.AddComponent<CanvasGroup>();
		}
		group.interactable = enabled;
		group.blocksRaycasts = enabled;
	}

	/// <summary>
	/// Stops every particle system on the object and under it; particles already out fade out.
	/// </summary>
	public static void StopParticles(GameObject go)
	{
		foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
		{
			ps.Stop();
		}
	}

	/// <summary>
	/// The camera of the maze, under "CharacterRoot/CamRoot"; null outside a maze.
	/// </summary>
	public static GameObject GetMazeCameraGameObject()
	{
		Camera cam = GetMazeCamera();
		return cam != null ? cam.gameObject : null;
	}

	public static Camera GetMazeCamera()
	{
		GameObject camRoot = GameObject.Find("CharacterRoot/CamRoot");
		return camRoot != null ? camRoot.GetComponentInChildren<Camera>() : null;
	}

	/// <summary>
	/// Stacks the zones from the top of a content of totalHeight, below a header of headerHeight
	/// and above a footer of footerHeight, keeping their heights: the space left is shared evenly
	/// before, between and after them, at least spacing each. The zones are anchored to the top
	/// of the content.
	/// </summary>
	public static void AutoVerticalLayout(float totalHeight, float headerHeight, float footerHeight, RectTransform[] zones, float spacing = 0f)
	{
		float zonesHeight = 0f;
		foreach (RectTransform zone in zones)
		{
			zonesHeight += zone.rect.height;
		}
		float gap = Mathf.Max(spacing, (totalHeight - headerHeight - footerHeight - zonesHeight) / (zones.Length + 1));

		float top = headerHeight + gap;
		foreach (RectTransform zone in zones)
		{
			float height = zone.rect.height;
			zone.anchoredPosition = new Vector2(zone.anchoredPosition.x, -top - height * (1f - zone.pivot.y));
			top += height + gap;
		}
	}
	#endregion

	#region Tweens
	/// <summary>
	/// Kills the tweens that target this object (not those of its components or children); with
	/// complete, they jump to their end first.
	/// </summary>
	public static void KillAllTweens(object target, bool complete = false)
	{
		DOTween.Kill(target, complete);
	}

	public static void KillAllTweens(this Component target, bool complete = false)
	{
		DOTween.Kill(target, complete);
	}

	// Scale a bumped transform had when its bump started, until the bump completes. A bump killed
	// half way leaves its transform enlarged; the next bump starts from this scale again.
	private static readonly Dictionary<Transform, Vector3> _bumpBaseScales = new Dictionary<Transform, Vector3>();

	/// <summary>
	/// Scales the transform up by a fifth and back, after delay. loop is the number of halves
	/// played: 2 (the default) goes up and back, 0 or 1 goes up and stays.
	/// </summary>
	public static void BumpAnim(this Transform target, float delay = 0f, int loop = 2)
	{
		Vector3 baseScale;
		if (!_bumpBaseScales.TryGetValue(target, out baseScale))
		{
			baseScale = target.localScale;
			_bumpBaseScales[target] = baseScale;
		}
		target.localScale = baseScale;
		target.DOScale(baseScale * 1.2f, 0.1f)
			.SetEase(Ease.OutQuad)
			.SetLoops(loop, LoopType.Yoyo)
			.SetDelay(delay)
			.OnComplete(() => { _bumpBaseScales.Remove(target); });
	}

	/// <summary>
	/// Shakes the transform around its place for half a second, by up to strength.
	/// </summary>
	public static void ShakeAnim(this Transform target, float strength, bool snapping = false)
	{
		target.DOShakePosition(0.5f, strength, 20, 90f, snapping, true);
	}
	#endregion

	#region Colors and images
	/// <summary>
	/// A colour written in hex, "RRGGBB" or "RRGGBBAA", with or without "#". Anything else gives
	/// white.
	/// </summary>
	public static Color ParseColor(this string hex)
	{
		if (string.IsNullOrEmpty(hex))
		{
			return Color.white;
		}
		string s = hex.Trim().TrimStart('#');
		uint value;
		if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out value))
		{
			Debug.LogWarning("Invalid color : " + hex);
			return Color.white;
		}
		if (s.Length == 6)
		{
			value = (value << 8) | 0xFF;
		}
		return new Color(((value >> 24) & 0xFF) / 255f, ((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
	}

	/// <summary>
	/// The colour of an element; bright is the vivid form that flashes and slashes use.
	/// </summary>
	public static Color ColorFromElement(MonsterElement element, bool bright = false)
	{
		switch (element)
		{
			case MonsterElement.wood:
				return bright ? new Color(0.3f, 1f, 0.2f) : new Color(0.25f, 0.6f, 0.2f);
			case MonsterElement.water:
				return bright ? new Color(0.2f, 0.6f, 1f) : new Color(0.2f, 0.4f, 0.75f);
			case MonsterElement.fire:
				return bright ? new Color(1f, 0.3f, 0.1f) : new Color(0.75f, 0.2f, 0.15f);
			case MonsterElement.shadow:
				return bright ? new Color(0.7f, 0.2f, 1f) : new Color(0.45f, 0.2f, 0.6f);
			case MonsterElement.light:
				return bright ? new Color(1f, 0.95f, 0.3f) : new Color(0.85f, 0.7f, 0.2f);
			default:
				return Color.white;
		}
	}

	/// <summary>
	/// As above; neutral is grey (white when bright).
	/// </summary>
	public static Color ColorFromElement(ExtendedElement element, bool bright = false)
	{
		if (element == ExtendedElement.neutral)
		{
			return bright ? Color.white : new Color(0.6f, 0.6f, 0.6f);
		}
		return ColorFromElement((MonsterElement)element, bright);
	}

	/// <summary>
	/// The monster's picture, a path in Content.
	/// </summary>
	public static string MonterTextureFromId(string monsterId)
	{
		return "Monsters/" + monsterId + ".png";
	}

	/// <summary>
	/// The monster's card art, a path in Content.
	/// </summary>
	public static string MonterCardFromId(string monsterId)
	{
		return "MonsterCards/" + monsterId + ".png";
	}

	/// <summary>
	/// The picture of an item (a valuable type such as "Gold", or a special item id), a path in
	/// Content.
	/// </summary>
	public static string ItemTextureFromId(string itemId)
	{
		return "Items/" + itemId + ".png";
	}

	/// <summary>
	/// The smallest power of two not below value (1 for 0 or less).
	/// </summary>
	public static int PowerOfTwo(int value)
	{
		int p = 1;
		while (p < value)
		{
			p <<= 1;
		}
		return p;
	}
	#endregion

	#region Random
	/// <summary>
	/// Shuffles the list in place.
	/// </summary>
	public static void ShuffleList<T>(this List<T> list)
	{
		for (int i = list.Count - 1; i > 0; i--)
		{
			int j = UnityEngine.Random.Range(0, i + 1);
			T tmp = list[i];
			list[i] = list[j];
			list[j] = tmp;
		}
	}

	private static readonly string[] _nameStarts = { "Ka", "Mi", "Lo", "Ra", "Te", "Zu", "Fe", "No", "Sa", "Vi", "Da", "Ky", "Bo", "El", "Or" };
	private static readonly string[] _nameMiddles = { "ra", "li", "no", "ve", "ta", "mo", "ri", "sa", "du", "ke" };
	private static readonly string[] _nameEnds = { "n", "x", "r", "s", "th", "l", "a", "o", "ia", "us" };

	/// <summary>
	/// A made-up nickname of two or three syllables, e.g. "Kavex".
	/// </summary>
	public static string GenerateRandomName()
	{
		string name = _nameStarts[UnityEngine.Random.Range(0, _nameStarts.Length)];
		int middles = UnityEngine.Random.Range(0, 2);
		for (int i = 0; i < middles; i++)
		{
			name += _nameMiddles[UnityEngine.Random.Range(0, _nameMiddles.Length)];
		}
		return name + _nameEnds[UnityEngine.Random.Range(0, _nameEnds.Length)];
	}

	/// <summary>
	/// A fight between two teams of random monsters, with fresh seeds.
	/// </summary>
	public static PvPFightModel RandomPVPFight()
	{
		return new PvPFightModel(RandomTeam(), RandomTeam());
	}

	private static PlayerMonster[,] RandomTeam()
	{
		List<string> ids = new List<string>(MonsterDefinitionManager.Instance.AllMonstersId);
		PlayerMonster[,] team = new PlayerMonster[3, 3];
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				PlayerMonster monster = new PlayerMonster(ids[UnityEngine.Random.Range(0, ids.Count)]);
				monster.Xp = monster.Definition.XPForLevel(UnityEngine.Random.Range(1, monster.Definition.LvlMax + 1));
				team[i, j] = monster;
			}
		}
		return team;
	}
	#endregion

	#region Device
	/// <summary>
	/// True while the finger presses hard on a pressure-sensitive screen.
	/// </summary>
	public static bool Is3DTouch()
	{
		if (!Input.touchPressureSupported || Input.touchCount == 0)
		{
			return false;
		}
		Touch touch = Input.GetTouch(0);
		return touch.pressure >= touch.maximumPossiblePressure * 0.75f;
	}

	/// <summary>
	/// "Android", "iOs" or "Desktop", as the server knows the platforms.
	/// </summary>
	public static string GetCurrentPlateform()
	{
		return UpdateManager.Instance.PlatformString;
	}

	/// <summary>
	/// The hardware address of the first network interface that is up, as "aa:bb:cc:dd:ee:ff";
	/// zeros when there is none.
	/// </summary>
	public static string GetMACAdress()
	{
		try
		{
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
				{
					continue;
				}
				byte[] bytes = ni.GetPhysicalAddress().GetAddressBytes();
				if (bytes.Length == 0)
				{
					continue;
				}
				return BitConverter.ToString(bytes).Replace('-', ':').ToLowerInvariant();
			}
		}
		catch (Exception e)
		{
			Debug.LogWarning("No network interface : " + e.Message);
		}
		return "00:00:00:00:00:00";
	}

	/// <summary>
	/// The Google advertising id of the device; empty where there is none (off Android).
	/// </summary>
	public static string GetAndroidAdvertiserID()
	{
		return string.Empty;
	}

	public static string GenerateDeviceUniqueIdentifier()
	{
		return SystemInfo.deviceUniqueIdentifier;
	}
	#endregion

	#region Hashes and logins
	public static string Md5Sum(string text)
	{
		using (MD5 md5 = MD5.Create())
		{
			return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
		}
	}

	public static string HashToSHA1(string text)
	{
		using (SHA1 sha1 = SHA1.Create())
		{
			return ToHex(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)));
		}
	}

	/// <summary>
	/// The hash the server and the support site check data with.
	/// </summary>
	public static string HashData(string data)
	{
		return HashToSHA1(data ?? string.Empty);
	}

	private static string ToHex(byte[] bytes)
	{
		StringBuilder sb = new StringBuilder(bytes.Length * 2);
		foreach (byte b in bytes)
		{
			sb.Append(b.ToString("x2"));
		}
		return sb.ToString();
	}

	/// <summary>
	/// The account login made from a device id.
	/// </summary>
	public static string ComputeLogin(string uid)
	{
		return "u" + HashToSHA1("login:" + uid).Substring(0, 24);
	}

	/// <summary>
	/// The account password made from a device id.
	/// </summary>
	public static string ComputeKey(string uid)
	{
		return HashToSHA1("key:" + uid);
	}

	/// <summary>
	/// The login of this device.
	/// </summary>
	public static string GetDeviceLogin()
	{
		return ComputeLogin(SystemInfo.deviceUniqueIdentifier);
	}

	/// <summary>
	/// The login in use: the registry's, else the device's.
	/// </summary>
	public static string GetLogin()
	{
		string login = UpdateManager.GetLocalRegistry().UserId;
		return string.IsNullOrEmpty(login) ? GetDeviceLogin() : login;
	}

	/// <summary>
	/// The login of the old server's signed-in user; else the login in use.
	/// </summary>
	public static string GetParseLogin()
	{
		ParseUser user = ParseUser.CurrentUser;
		return user != null && !string.IsNullOrEmpty(user.Username) ? user.Username : GetLogin();
	}

	/// <summary>
	/// True when the account the registry holds is still to be moved to this device's login (a
	/// login made on another device, or under another scheme); UpdateScript then updates it.
	/// </summary>
	public static bool IsLoginSynchedWithDevice()
	{
		string login = UpdateManager.GetLocalRegistry().UserId;
		return !string.IsNullOrEmpty(login) && login != GetDeviceLogin();
	}
	#endregion

	#region JSON
	public static string ToJson(object obj)
	{
		return JsonConvert.SerializeObject(obj);
	}

	public static T FromServerJson<T>(string json)
	{
		return JsonConvert.DeserializeObject<T>(json);
	}

	/// <summary>
	/// The object as JSON; compressed, the JSON is packed with BZip2 at level (1 to 9) and written
	/// in base 64.
	/// </summary>
	public static string ToCompressedJson(object obj, bool compressed, int level)
	{
		string json = ToJson(obj);
		if (!compressed)
		{
			return json;
		}
		using (MemoryStream input = new MemoryStream(Encoding.UTF8.GetBytes(json)))
		using (MemoryStream output = new MemoryStream())
		{
			BZip2.Compress(input, output, false, level);
			return Convert.ToBase64String(output.ToArray());
		}
	}

	/// <summary>
	/// Reads what ToCompressedJson wrote, with the same compressed flag.
	/// </summary>
	public static T FromCompressedJson<T>(string data, bool compressed)
	{
		if (!compressed)
		{
			return FromServerJson<T>(data);
		}
		using (MemoryStream input = new MemoryStream(Convert.FromBase64String(data)))
		using (MemoryStream output = new MemoryStream())
		{
			BZip2.Decompress(input, output, false);
			return FromServerJson<T>(Encoding.UTF8.GetString(output.ToArray()));
		}
	}
	#endregion

	#region Versions and time
	/// <summary>
	/// True when the client version ("1.4.2") is below the minimum version, compared number by
	/// number. No minimum means no version is deprecated.
	/// </summary>
	public static bool IsClientVersionDeprecated(string clientVersion, string minVersion)
	{
		if (string.IsNullOrEmpty(minVersion))
		{
			return false;
		}
		string[] client = (clientVersion ?? string.Empty).Trim().Split('.');
		string[] min = minVersion.Trim().Split('.');
		for (int i = 0; i < Math.Max(client.Length, min.Length); i++)
		{
			int c = i < client.Length ? VersionNumber(client[i]) : 0;
			int m = i < min.Length ? VersionNumber(min[i]) : 0;
			if (c != m)
			{
				return c < m;
			}
		}
		return false;
	}

	// The leading digits of a version part ("3b" gives 3, "" gives 0).
	private static int VersionNumber(string part)
	{
		int n = 0;
		foreach (char ch in part.Trim())
		{
			if (ch < '0' || ch > '9')
			{
				break;
			}
			n = n * 10 + (ch - '0');
		}
		return n;
	}

	/// <summary>
	/// The seconds since start (UTC) as a bucket for analytics: step seconds wide, from 0 up to
	/// max, e.g. "15-20" with step 5, or "60+" past max 60.
	/// </summary>
	public static string ElapsedSince(DateTime start, int step, int max)
	{
		double seconds = Math.Max(0, (DateTime.UtcNow - start).TotalSeconds);
		if (seconds >= max)
		{
			return max + "+";
		}
		int low = (int)(seconds / step) * step;
		return low + "-" + (low + step);
	}
	#endregion

	#region Reboot
	/// <summary>
	/// Restarts the game from the scene "Update", as at launch: pop-ups close and every manager
	/// drops what it kept for this session. With resetSession, the server session is dropped, so
	/// the boot logs in again; with resetSave, the local save is wiped, so the boot takes the
	/// server's copy.
	/// </summary>
	public static void ProceedToGameReboot(bool resetSession = true, bool resetSave = false)
	{
		PopUpManager.Instance.ResetForReboot();
		TutorialManager.Instance.ResetForReboot();
		DeepLinkManager.Instance.ResetForReboot();
		InAppManager.Instance.ResetForReboot();
		DeviceTransferManager.Instance.ResetForReboot();
		SoundManager.instance.ResetForReboot();
		UpdateManager.Instance.ResetForReboot();
		if (UpdateScript.Instance != null)
		{
			UpdateScript.Instance.ResetForReboot();
		}

		if (resetSave)
		{
			ProgressionManager.Instance.WipeLoadedProgression();
			File.Delete(Application.persistentDataPath + "/GameSave.wtf");
			File.Delete(Application.persistentDataPath + "/GameSave_old.wtf");
		}

		if (resetSession)
		{
			ConfigRegistry registry = UpdateManager.GetLocalRegistry();
			registry.Session = null;
			UpdateManager.SaveLocalRegistry();
		}

		UpdateManager.Instance.GotoUpdateScene();
	}
	#endregion
}
