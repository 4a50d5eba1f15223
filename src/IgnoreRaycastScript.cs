/*
 * Stops the attached UI element from taking raycasts by rejecting every location.
 */
using UnityEngine;
using UnityEngine.UI;

public class IgnoreRaycastScript : MonoBehaviour, ICanvasRaycastFilter
{
    public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
    {
        return false;
    }
}
