using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The scene object "ContextSwitcher": the groups of objects of the three contexts of the game
/// scene, the maze, the menus and the arena. MenuManager.SwitchToContext leaves one group on.
/// </summary>
public class ContextSwitcherScript : MonoBehaviour
{
    public List<GameObject> MazeGameObjects = new List<GameObject>();
    public List<GameObject> MenuGameObjects = new List<GameObject>();
    public List<GameObject> ArenaGameObjects = new List<GameObject>();

    /// <summary>
    /// Called once the content is loaded: a new player, still in the first dungeon of the
    /// tutorial, is sent straight into it; anyone else starts in the menus.
    /// </summary>
    public void CheckTutorialState()
    {
        if (!TutorialManager.Instance.StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            TutorialManager.InitFirstDungeon();
        }
        else
        {
            SetGroupActive(MazeGameObjects, false);
            SetGroupActive(ArenaGameObjects, false);
            SetGroupActive(MenuGameObjects, true);
        }
    }

    private static void SetGroupActive(List<GameObject> group, bool active)
    {
        foreach (GameObject go in group)
        {
            if (go != null)
            {
                go.SetActive(active);
            }
        }
    }
}
