using UnityEngine;

/// <summary>
/// Keeps a flat sprite facing the camera (a billboard). Update is public so an object just taken
/// from a pool can be aligned at once.
/// </summary>
public class CameraAlign : MonoBehaviour
{
    /// <summary>
    /// The camera to face; the main camera when none is set.
    /// </summary>
    public Camera TargetCamera;

    public void Update()
    {
        Camera cam = TargetCamera != null ? TargetCamera : Camera.main;
        if (cam != null)
        {
            transform.rotation = cam.transform.rotation;
        }
    }
}
