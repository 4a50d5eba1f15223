// The game server stand-in: its start. It stands in for the game's backend and its content server,
// plainly: it keeps what clients send and hands it back, with no game rules of its own.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace GameServer
{
	/// <summary>
	/// dotnet run --project stubs/GameServer -- --port N --data DIR [--content DIR]
	/// Serves HTTP on 127.0.0.1 at the port: the backend's commands (see Backend) and the content
	/// packs (see ContentPacks). Its data is kept as JSON files in the data folder (see DataStore).
	/// The content folder defaults to the repository's content/ folder. Stops on Ctrl+C or SIGTERM.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 0;
			string dataFolder = null;
			string contentFolder = null;

			for (int i = 0; i < args.Length; i++)
			{
				string value = i + 1 < args.Length ? args[i + 1] : null;
				switch (args[i])
				{
					case "--port":
						int.TryParse(value, out port);
						i++;
						break;
					case "--data":
						dataFolder = value;
						i++;
						break;
					case "--content":
						contentFolder = value;
						i++;
						break;
					default:
						return Usage("unknown argument " + args[i]);
				}
			}

			if (port <= 0 || port > 65535)
			{
				return Usage("--port N is needed (1-65535)");
			}
			if (string.IsNullOrEmpty(dataFolder))
			{
				return Usage("--data DIR is needed");
			}
			if (string.IsNullOrEmpty(contentFolder))
			{
				contentFolder = FindRepositoryContent();
			}

			dataFolder = Path.GetFullPath(dataFolder);
			contentFolder = Path.GetFullPath(contentFolder);
			Directory.CreateDirectory(dataFolder);

			string url = "http://127.0.0.1:" + port;
			DataStore store = new DataStore(dataFolder);
			ContentPacks packs = new ContentPacks(contentFolder);
			Backend backend = new Backend(store, packs, url);
			HttpServer server = new HttpServer(url, backend, packs);

			try
			{
				server.Start();
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Could not listen on " + url + ": " + e.Message);
				return 1;
			}

			Console.WriteLine("Game server stand-in on " + url + "/");
			Console.WriteLine("  data:    " + dataFolder);
			Console.WriteLine("  content: " + contentFolder + (Directory.Exists(contentFolder) ? "" : " (missing: empty pack)")
				+ ", version " + packs.Version);

			ManualResetEventSlim stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				stop.Set();
			};
			PosixSignalRegistration onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
			{
				context.Cancel = true;
				stop.Set();
			});
			stop.Wait();
			onTerm.Dispose();

			server.Stop();
			Console.WriteLine("Game server stand-in stopped.");
			return 0;
		}

		private static int Usage(string problem)
		{
			Console.Error.WriteLine(problem);
			Console.Error.WriteLine("usage: dotnet run --project stubs/GameServer -- --port N --data DIR [--content DIR]");
			return 2;
		}

		/// <summary>
		/// The repository's content/ folder: beside src/ and stubs/, in the first folder above the
		/// program (or the working folder) that has them.
		/// </summary>
		private static string FindRepositoryContent()
		{
			foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
			{
				DirectoryInfo dir = new DirectoryInfo(start);
				while (dir != null)
				{
					if (Directory.Exists(Path.Combine(dir.FullName, "stubs")) && Directory.Exists(Path.Combine(dir.FullName, "src")))
					{
						return Path.Combine(dir.FullName, "content");
					}
					dir = dir.Parent;
				}
			}
			return Path.Combine(Directory.GetCurrentDirectory(), "content");
		}
	}
}
