// Stand-in for Unity (UnityEngine): RectOffset and TextAnchor, used by the UI layout groups.
namespace UnityEngine
{
    public class RectOffset
    {
        public int top;
        public int bottom;
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter
    }
}
