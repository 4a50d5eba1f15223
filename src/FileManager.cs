using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The game's files: the data folder (Application.persistentDataPath: saves, registry, caches)
/// and its "Content" folder (the installed content). Paths are relative to one of them. A file
/// asked for as "X.json" is kept as "X.wtf" (e.g. "GameSave.json" is GameSave.wtf, "Manifest.json"
/// is Content/Manifest.wtf); other names are kept as they are. Objects are kept as JSON text, in
/// clear.
/// </summary>
public class FileManager
{
	public delegate void JSONObjectLoaded<T>(string fileName, T fileContent);

	private static FileManager _instance = new FileManager();

	private FileManager()
	{
	}

	public static FileManager Instance
	{
		get { return _instance; }
	}

	private static string DataPath
	{
		get { return Application.persistentDataPath; }
	}

	public static string ContentPath
	{
		get { return Application.persistentDataPath + "/Content"; }
	}

	/// <summary>
	/// The file that keeps path, in Content or in the data folder.
	/// </summary>
	private static string GetFilePath(string path, bool fromContent)
	{
		string name = path.Replace('\\', '/').TrimStart('/');
		if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
		{
			name = name.Substring(0, name.Length - ".json".Length) + ".wtf";
		}
		return (fromContent ? ContentPath : DataPath) + "/" + name;
	}

	public static bool ContentFileExist(string path)
	{
		return File.Exists(GetFilePath(path, true));
	}

	#region JSON
	/// <summary>
	/// The object kept in the file; default (null) when the file is missing or unreadable. A
	/// missing file is logged unless it may be missing (a first launch has no save yet).
	/// </summary>
	public T GetJSONObject<T>(string path, bool fromContent = true, bool mayBeMissing = false)
	{
		string file = GetFilePath(path, fromContent);
		if (!File.Exists(file))
		{
			if (!mayBeMissing)
			{
				Debug.LogWarning("File not found : " + file);
			}
			return default(T);
		}
		try
		{
			return Deserialize<T>(File.ReadAllText(file));
		}
		catch (Exception e)
		{
			Debug.LogWarning("Unreadable file " + file + " : " + e.Message);
			return default(T);
		}
	}

	/// <summary>
	/// Reads the object off the player loop and calls back on it, on a later frame, with path and
	/// the object (null when the file is missing or unreadable).
	/// </summary>
	public void GetJSONObjectAsync<T>(string path, JSONObjectLoaded<T> callback, bool fromContent = false)
	{
		string file = GetFilePath(path, fromContent);
		CallbackInvoker invoker = CallbackInvoker.Instance;
		Task.Run(() =>
		{
			string text = null;
			try
			{
				if (File.Exists(file))
				{
					text = File.ReadAllText(file);
				}
			}
			catch (Exception e)
			{
				text = null;
				invoker.InvokeCallback(p => Debug.LogWarning("Unreadable file " + file + " : " + e.Message), null);
			}
			invoker.InvokeCallback(p =>
			{
				T content = default(T);
				if (text == null)
				{
					Debug.LogWarning("File not found : " + file);
				}
				else
				{
					try
					{
						content = Deserialize<T>(text);
					}
					catch (Exception e)
					{
						Debug.LogWarning("Unreadable file " + file + " : " + e.Message);
					}
				}
				callback(path, content);
			}, null);
		});
	}

	/// <summary>
	/// Writes the object in the data folder. encrypted is the callers' wish; files are kept in
	/// clear whatever it says.
	/// </summary>
	public void SaveJSONObject<T>(string path, T obj, bool encrypted = true)
	{
		SaveText(GetFilePath(path, false), JsonConvert.SerializeObject(obj));
	}

	private static T Deserialize<T>(string text)
	{
		return JsonConvert.DeserializeObject<T>(text);
	}
	#endregion

	#region Text
	/// <summary>
	/// The text of the file, or null when it is missing.
	/// </summary>
	public string GetTextFile(string path, bool fromContent = false)
	{
		string file = GetFilePath(path, fromContent);
		if (!File.Exists(file))
		{
			Debug.LogWarning("File not found : " + file);
			return null;
		}
		return File.ReadAllText(file);
	}

	/// <summary>
	/// Writes the text in the data folder (e.g. "tmp/Update3_Android.ready").
	/// </summary>
	public void SaveTextFile(string path, string text)
	{
		SaveText(GetFilePath(path, false), text);
	}

	private static void SaveText(string file, string text)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
		}
		catch (Exception e)
		{
			Debug.LogError("Could not write " + file + " : " + e.Message);
		}
	}
	#endregion

	#region Images
	private static readonly HttpClient _http = new HttpClient();

	/// <summary>
	/// Loads the picture at path in Content (or at a web address) off the player loop and calls
	/// back on it with path and the texture, or null when there is none.
	/// </summary>
	public void GetImageFileAsync(string path, ImageManager.ImageLoadFinishedHandler callback)
	{
		CallbackInvoker invoker = CallbackInvoker.Instance;
		bool isUrl = path.Contains("://");
		string file = isUrl ? path : ContentPath + "/" + path.TrimStart('/');
		Task.Run(async () =>
		{
			byte[] bytes = null;
			try
			{
				if (isUrl)
				{
					bytes = await _http.GetByteArrayAsync(file);
				}
				else if (File.Exists(file))
				{
					bytes = File.ReadAllBytes(file);
				}
			}
			catch (Exception)
			{
				bytes = null;
			}
			invoker.InvokeCallback(p =>
			{
				Texture2D texture = null;
				if (bytes != null)
				{
					texture = new Texture2D(2, 2);
					if (!texture.LoadImage(bytes))
					{
						texture = null;
					}
				}
				if (texture == null)
				{
					Debug.LogWarning("Image not found : " + file);
				}
				callback(path, texture);
			}, null);
		});
	}
	#endregion
}
