/*
 * Both tests boot a fresh GameHarness the same way: they register the scenes, load "Update", then
 * step frames until GameScenes.ReachedEndState holds. The first test checks the scene, the three
 * loaded content managers, and the manifest and save files in the harness's data folder. The
 * second test saves an address in the local registry first, and checks that the boot replaces it
 * with the harness's server URL.
 */
using System.IO;
using Host;
using UnityEngine;
using Xunit;

// The start: UpdateScript boots a new player against the game server stand-in and enters the scene "Game".
public class BootTests
{
    [Fact]
    public void NewPlayerBootsIntoTheGameSceneWithTheContentLoadedAndASave()
    {
        using var game = new GameHarness();
        GameScenes.Register();
        Engine.LoadScene("Update");

        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the boot did not reach the scene Game's end state");

        Assert.Equal("Game", Application.loadedLevelName);
        Assert.True(MonsterDefinitionManager.Instance.IsLoaded && CampaignsDefinitionManager.Instance.IsLoaded && ProgressionManager.Instance.IsLoaded);
        Assert.True(File.Exists(Path.Combine(game.DataFolder, "Content", "Manifest.wtf")));
        Assert.True(File.Exists(Path.Combine(game.DataFolder, "GameSave.wtf")));
    }

    [Fact]
    public void BackendSettingIsTheAddressOverTheOneThatTheRegistryKeeps()
    {
        using var game = new GameHarness();
        UpdateManager.GetLocalRegistry().BackendEndpointURL = "http://127.0.0.1:1"; // a first start's, out of reach now
        UpdateManager.SaveLocalRegistry();
        // Reset after saving the registry, so this boot starts from the seeded stored address.
        UpdateManager.Instance.ResetForReboot();
        GameScenes.Register();
        Engine.LoadScene("Update");

        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the boot did not reach the scene Game's end state");
        // The registry keeps the harness's address after the boot, not the seeded one, so the
        // stored value is overwritten, not only bypassed.
        Assert.Equal(game.ServerUrl, UpdateManager.GetLocalRegistry().BackendEndpointURL);
    }
}
