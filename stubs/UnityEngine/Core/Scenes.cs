// Stand-in for Unity (UnityEngine.SceneManagement): the loaded scene's name, scene loading through the player loop.
using System;

namespace UnityEngine
{
    internal static class SceneState
    {
        internal static string Name = "";
        internal static void Loaded(string name) { Name = name ?? ""; }
    }
}
