// The game server stand-in: the content server. Every pack the game asks for (/Snapshot{v}_{p}.jnk,
// /FTU..., /Update..., /Secondary...) is the whole content folder, packed as the game's Installer
// opens it: a zip whose entries are the files of the game's Content folder at their relative paths.
//   - A file "X.json" becomes the entry "X.wtf" (the game's FileManager keeps "X.json" as "X.wtf");
//     other files keep their names.
//   - The entry "Manifest.wtf" is written here: {version, date, entries: [{file, l}]}, one entry per
//     packed file with its length, which the game checks after the install. A content/Manifest.json
//     is not packed: this manifest takes its place.
//   - content/version.txt holds the content version (a whole number) and is not packed. Without it,
//     or without the content folder (then the pack holds only the manifest), the version is 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public class ContentPacks
	{
		public const string VersionFile = "version.txt";
		public const string ManifestEntry = "Manifest.wtf";

		private readonly string _folder;

		public ContentPacks(string folder)
		{
			_folder = folder;
		}

		/// <summary>
		/// The content version: the number in content/version.txt, else 1. Read at each use, so an
		/// edit shows without a restart.
		/// </summary>
		public int Version
		{
			get
			{
				string file = Path.Combine(_folder, VersionFile);
				int version;
				if (File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
				{
					return version;
				}
				return 1;
			}
		}

		/// <summary>
		/// The content folder packed (see the file's header).
		/// </summary>
		public byte[] BuildPack()
		{
			JArray manifestEntries = new JArray();
			using (MemoryStream stream = new MemoryStream())
			{
				using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
				{
					foreach (KeyValuePair<string, string> file in ContentFiles())
					{
						byte[] bytes = File.ReadAllBytes(file.Value);
						AddEntry(zip, file.Key, bytes);
						manifestEntries.Add(new JObject { ["file"] = file.Key, ["l"] = bytes.Length });
					}

					JObject manifest = new JObject
					{
						["version"] = Version,
						["date"] = Json.Time(DateTime.UtcNow),
						["entries"] = manifestEntries,
					};
					AddEntry(zip, ManifestEntry, System.Text.Encoding.UTF8.GetBytes(manifest.ToString()));
				}
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Entry name -> file, for each file of the content folder that is packed, in a stable order.
		/// </summary>
		private SortedDictionary<string, string> ContentFiles()
		{
			SortedDictionary<string, string> files = new SortedDictionary<string, string>(StringComparer.Ordinal);
			if (!Directory.Exists(_folder))
			{
				return files;
			}

			foreach (string file in Directory.GetFiles(_folder, "*", SearchOption.AllDirectories))
			{
				string relative = Path.GetRelativePath(_folder, file).Replace('\\', '/');
				if (relative == VersionFile || relative == "Manifest.json" || relative == ManifestEntry
					|| Path.GetFileName(relative).StartsWith("."))
				{
					continue;
				}
				if (relative.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
				{
					relative = relative.Substring(0, relative.Length - ".json".Length) + ".wtf";
				}
				files[relative] = file;
			}
			return files;
		}

		private static void AddEntry(ZipArchive zip, string name, byte[] bytes)
		{
			ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
			using (Stream output = entry.Open())
			{
				output.Write(bytes, 0, bytes.Length);
			}
		}
	}
}
