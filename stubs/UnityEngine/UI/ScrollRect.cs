// Stand-in for Unity (UnityEngine.UI): ScrollRect, state only (no dragging, no inertia).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;

        // 1 is the top, 0 the bottom, as in Unity.
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
}
