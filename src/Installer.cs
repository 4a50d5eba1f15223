using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Installs a content pack into the data folder's Content folder. A pack is a zip archive whose
/// entries are the files of Content, at their paths relative to it (e.g. "Monsters.wtf",
/// "Tutorial/tutoDungeon.wtf", "Manifest.wtf"). The entries are first unpacked into a temporary
/// folder, then moved into Content over the files already there, so a pack that fails to unpack
/// leaves Content untouched.
/// The install runs off the player loop; its events are raised on the player loop (through
/// CallbackInvoker), except TriggerEvent, which is asked from the install itself.
/// </summary>
public class Installer
{
	public enum ActionResult
	{
		Success,
		Failed
	}

	public delegate void InstallCompleteHandler(object sender, ActionResult result, Exception exception);
	public delegate void ProgressHandler(object sender, float progress);
	/// <summary>
	/// Asked before an entry is installed, with the entry's path; false skips that entry.
	/// </summary>
	public delegate bool TriggerHandler(object sender, string entry);

	public event InstallCompleteHandler InstallCompleteEvent;
	/// <summary>
	/// The share of the install done, from 0 to 1.
	/// </summary>
	public event ProgressHandler ProgressEvent;
	public event TriggerHandler TriggerEvent;

	private readonly object _lock = new object();
	private ZipArchive _archive;
	private string _bundlePath;
	private string _tempPath;
	private bool _deleteWhenClosed;
	private bool _installing;
	private bool _closed;

	/// <summary>
	/// Opens the pack. tempPath is the folder it is unpacked into before it moves into Content.
	/// Packs are not encrypted: an encrypted one is refused. With deleteWhenClosed, the pack file
	/// is deleted by closeFile.
	/// </summary>
	public void openBundle(string file, string tempPath, bool encrypted, string password, bool deleteWhenClosed)
	{
		if (encrypted)
		{
			throw new NotSupportedException("Encrypted content packs are not supported: " + file);
		}

		_bundlePath = file;
		_tempPath = tempPath;
		_deleteWhenClosed = deleteWhenClosed;
		_closed = false;
		_archive = ZipFile.OpenRead(file);
	}

	/// <summary>
	/// Starts the install of the opened pack and returns at once; InstallCompleteEvent tells the
	/// end.
	/// </summary>
	public void startInstall()
	{
		if (_archive == null)
		{
			throw new InvalidOperationException("No content pack is open.");
		}

		CallbackInvoker invoker = CallbackInvoker.Instance;
		string contentFolder = Path.Combine(Application.persistentDataPath, "Content");
		_installing = true;

		Task.Run(() => Install(invoker, contentFolder));
	}

	/// <summary>
	/// Closes the pack. An install still running stops at its next entry, without raising its
	/// completion.
	/// </summary>
	public void closeFile()
	{
		lock (_lock)
		{
			_closed = true;
			if (!_installing)
			{
				Release();
			}
		}
	}

	private void Install(CallbackInvoker invoker, string contentFolder)
	{
		ActionResult result = ActionResult.Success;
		Exception failure = null;

		try
		{
			string tempRoot = Path.GetFullPath(_tempPath).TrimEnd(Path.DirectorySeparatorChar);
			List<string> unpacked = new List<string>();

			// Unpacking takes the first 90% of the progress, moving into Content the rest.
			IList<ZipArchiveEntry> entries = _archive.Entries;
			for (int i = 0; i < entries.Count; i++)
			{
				if (_closed)
				{
					return;
				}

				ZipArchiveEntry entry = entries[i];
				string relative = entry.FullName.Replace('\\', '/');
				if (relative.EndsWith("/") || (TriggerEvent != null && !TriggerEvent(this, relative)))
				{
					continue;
				}

				string target = Path.GetFullPath(Path.Combine(tempRoot, relative));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				entry.ExtractToFile(target, true);
				unpacked.Add(relative);

				ReportProgress(invoker, 0.9f * (i + 1) / entries.Count);
			}

			for (int i = 0; i < unpacked.Count; i++)
			{
				string destination = Path.Combine(contentFolder, unpacked[i]);
				Directory.CreateDirectory(Path.GetDirectoryName(destination));
				File.Move(Path.Combine(tempRoot, unpacked[i]), destination, true);
			}
			ReportProgress(invoker, 1f);
		}
		catch (Exception e)
		{
			result = ActionResult.Failed;
			failure = e;
		}
		finally
		{
			lock (_lock)
			{
				_installing = false;
				if (_closed)
				{
					Release();
				}
			}
			DeleteTempFolder();
		}

		invoker.InvokeCallback(p =>
		{
			if (!_closed && InstallCompleteEvent != null)
			{
				InstallCompleteEvent(this, result, failure);
			}
		}, null);
	}

	private void ReportProgress(CallbackInvoker invoker, float progress)
	{
		invoker.InvokeCallback(p =>
		{
			if (!_closed && ProgressEvent != null)
			{
				ProgressEvent(this, progress);
			}
		}, null);
	}

	/// <summary>
	/// Called under _lock, once nothing reads the pack any more.
	/// </summary>
	private void Release()
	{
		if (_archive != null)
		{
			_archive.Dispose();
			_archive = null;

			if (_deleteWhenClosed && File.Exists(_bundlePath))
			{
				File.Delete(_bundlePath);
			}
		}
	}

	private void DeleteTempFolder()
	{
		try
		{
			if (!string.IsNullOrEmpty(_tempPath) && Directory.Exists(_tempPath))
			{
				Directory.Delete(_tempPath, true);
			}
		}
		catch (Exception e)
		{
			Debug.LogWarning("Could not delete the install folder " + _tempPath + ": " + e.Message);
		}
	}
}
