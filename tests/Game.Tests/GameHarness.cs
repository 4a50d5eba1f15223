using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameServer;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The tests share the game's static state (singletons, the engine stand-in): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test's game: a fresh data folder (GAME_DATA_PATH), the engine stand-in reset, the game server stand-in on a free
/// loopback port with its own data folder and the repository's content/ (GAME_BACKEND_URL), and the player loop.
/// </summary>
public sealed class GameHarness : IDisposable
{
    public readonly string DataFolder = NewFolder("game");
    public readonly string ServerFolder = NewFolder("server");
    public readonly string ServerUrl;
    public readonly PlayerLoop Loop = new PlayerLoop();
    readonly HttpServer _server;

    public GameHarness()
    {
        Environment.SetEnvironmentVariable(Application.DataPathVariable, DataFolder);
        Engine.Reset();
        UpdateManager.Instance.ResetForReboot();
        ProgressionManager.Instance.WipeLoadedProgression(); // as in a new process: no player loaded from an earlier test
        // As in a new process: no load left pending by an earlier test (a screen waits for every pending load to end, an
        // image asked for again waits for the load in flight), no server command left running (its answer never comes),
        // no boot left loading, no sound channel or settings of an earlier test.
        foreach (Type loader in new[] { typeof(LoadingManager), typeof(ImageManager), typeof(ServerCommandManager), typeof(BootLoaderManager), typeof(SoundManager), typeof(UserSettings) })
            loader.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Activator.CreateInstance(loader, true));
        EvoMenuScript.isStarSystemMode = false; // the evolution screen's tab, kept for the process

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ServerUrl = "http://127.0.0.1:" + port;
        var packs = new ContentPacks(RepositoryFolder("content"));
        _server = new HttpServer(ServerUrl, new Backend(new DataStore(ServerFolder), packs, ServerUrl), packs);
        _server.Start();
        Environment.SetEnvironmentVariable(ServerCommandManager.BACKEND_URL_VARIABLE, ServerUrl);
    }

    /// <summary>
    /// Runs frames until the condition holds (true) or limitSeconds of game time pass (false).
    /// </summary>
    public bool RunUntil(Func<bool> condition, float limitSeconds = 60f) { return Loop.RunUntil(condition, limitSeconds); }

    /// <summary>
    /// A new player boots (the tutorial's first dungeon), then comes back past the tutorial, with a name and the news
    /// seen (seed changes the save before that): the scene "Update" is loaded again to sync, install the rest of the
    /// content and show the home screen.
    /// </summary>
    public void BootReturningPlayer(Action<CompressedProgressionData> seed = null)
    {
        GameScenes.Register();
        Engine.LoadScene("Update");
        Assert.True(RunUntil(GameScenes.ReachedEndState), "the boot did not reach the scene Game");
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        data.CurrentTutorialStep = TutorialStep.TutorialComplete;
        TutorialManager.Instance.SetFirstTimeTutorial("TutorialReward", true);
        ProgressionManager.Instance.PlayerProgression.nickName = "Tester";
        NewsManager.Instance.UpdateLastNewsSeen(NewsManager.Instance.GetCurrentDailyNews());
        data.LastNewsAppeared = DateTime.Now;
        seed?.Invoke(data);
        ProgressionManager.Instance.SaveProgressionToDisk(true);
        Engine.LoadScene("Update");
    }

    /// <summary>
    /// A tap on the screen: the mouse button pressed for a frame, then released.
    /// </summary>
    public void TapScreen()
    {
        Engine.SetMouseButton(0, true);
        Loop.Frame();
        Engine.SetMouseButton(0, false);
        Loop.Frame();
        RunUntil(() => false, 0.2f);
    }

    /// <summary>
    /// The device's back key pressed for a frame, then released.
    /// </summary>
    public void PressBack()
    {
        Engine.SetKey(KeyCode.Escape, true);
        Loop.Frame();
        Engine.SetKey(KeyCode.Escape, false);
        Loop.Frame();
    }

    /// <summary>
    /// A tap on a button, as the event system delivers it; the button must be there to press (active, interactable).
    /// </summary>
    public static void Press(Component control)
    {
        Button button = control.GetComponent<Button>();
        Assert.True(button.interactable && button.gameObject.activeInHierarchy, button.name + " can't be pressed");
        button.OnPointerClick(new PointerEventData(EventSystem.current));
    }

    /// <summary>
    /// A tap on a card: its event trigger gets the pointer pressed and released at once.
    /// </summary>
    public static void TapCard(MenuMonsterCardScript card)
    {
        var trigger = card.GetComponent<EventTrigger>();
        trigger.OnPointerDown(new PointerEventData(EventSystem.current));
        trigger.OnPointerUp(new PointerEventData(EventSystem.current));
    }

    /// <summary>
    /// What the game logs (its analytics stand-ins among it) while the action runs.
    /// </summary>
    public static string Logged(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>
    /// A folder of the repository (beside src/), found above this source file or above the test's output.
    /// </summary>
    public static string RepositoryFolder(string name, [CallerFilePath] string source = "")
    {
        foreach (string start in new[] { Path.GetDirectoryName(source), AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "src")) && Directory.Exists(Path.Combine(dir.FullName, name)))
                    return Path.Combine(dir.FullName, name);
        throw new DirectoryNotFoundException(name);
    }

    static string NewFolder(string what)
    {
        string path = Path.Combine(Path.GetTempPath(), "game-tests", what + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public void Dispose()
    {
        _server.Stop();
        Engine.Reset();
        foreach (string folder in new[] { DataFolder, ServerFolder })
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
