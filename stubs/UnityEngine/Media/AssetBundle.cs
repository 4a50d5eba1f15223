// Stand-in for Unity (UnityEngine): AssetBundle; its art is blank: a model (a GameObject asset) is an empty object named
// after it, kept aside as a prefab is; other assets are missing (null).
using System;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        public Object LoadAsset(string name) => LoadAsset(name, typeof(GameObject));
        public Object LoadAsset(string name, Type type) => type == typeof(GameObject) ? new GameObject(name, false, true) : null;
    }
}
