// Stand-in for Unity (UnityEngine): Camera, a perspective camera that renders nothing but maps points between screen and world.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        // The enabled camera tagged "MainCamera"; else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }

        float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
        float HalfHeightAt(float depth) => depth * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        // position.z is the distance in front of the camera, as in Unity.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float vx = Screen.width > 0 ? position.x / Screen.width : 0f;
            float vy = Screen.height > 0 ? position.y / Screen.height : 0f;
            float h = HalfHeightAt(position.z);
            Vector3 local = new Vector3((vx * 2f - 1f) * h * Aspect, (vy * 2f - 1f) * h, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeightAt(local.z);
            if (Math.Abs(h) < 1e-6f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3((local.x / (h * Aspect) + 1f) / 2f, (local.y / h + 1f) / 2f, local.z);
        }
    }
}
