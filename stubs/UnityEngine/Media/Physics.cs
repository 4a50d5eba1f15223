// Stand-in for Unity (UnityEngine): Rigidbody, Collider, BoxCollider and Collision; kept state, no simulation.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Moves the transform at once; Unity does so after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Collision
    {
        public Vector3 relativeVelocity { get; set; }
    }
}
