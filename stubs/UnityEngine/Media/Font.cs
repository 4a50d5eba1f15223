// Stand-in for Unity (UnityEngine): Font, a placeholder asset.
namespace UnityEngine
{
    public class Font : Object
    {
    }
}
