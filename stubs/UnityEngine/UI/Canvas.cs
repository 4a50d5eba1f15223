// Stand-in for Unity (UnityEngine): Canvas, CanvasGroup and ICanvasRaycastFilter, state only.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public Camera worldCamera;
        /// <summary>
        /// Changes no drawing or raycast order here, unlike Unity.
        /// </summary>
        public int sortingOrder;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }
}
