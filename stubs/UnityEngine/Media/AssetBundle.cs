// Stand-in for Unity (UnityEngine): AssetBundle; a bundle holds no assets.
using System;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        public Object LoadAsset(string name) => null;
        public Object LoadAsset(string name, Type type) => null;
    }
}
