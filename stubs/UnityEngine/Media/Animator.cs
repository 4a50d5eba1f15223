// Stand-in for Unity (UnityEngine): Animator, kept settings and no animation.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}
