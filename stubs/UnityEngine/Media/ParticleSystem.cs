// Stand-in for Unity (UnityEngine): ParticleSystem, kept settings and no particles.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public Color startColor { get; set; } = Color.white;
        public void Stop() { }
    }
}
