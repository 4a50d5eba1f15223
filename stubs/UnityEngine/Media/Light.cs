// Stand-in for Unity (UnityEngine): Light, kept settings and no lighting.
namespace UnityEngine
{
    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }
}
