// Stand-in for Unity (UnityEngine): Renderer and its kinds (MeshRenderer, SpriteRenderer, TrailRenderer); they keep their materials, sprite and colour, and draw nothing.
namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _shared = new Material[0];
        bool _instanced;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { _shared = new[] { value }; _instanced = false; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set { _shared = value == null ? new Material[0] : (Material[])value.Clone(); _instanced = false; }
        }

        // Like Unity, the first read hands back a copy owned by this renderer.
        public Material material
        {
            get
            {
                if (_shared.Length == 0 || _shared[0] == null) _shared = new[] { new Material() };
                if (!_instanced)
                {
                    Material copy = new Material(_shared[0]);
                    copy.name = _shared[0].name + " (Instance)";
                    _shared = (Material[])_shared.Clone();
                    _shared[0] = copy;
                    _instanced = true;
                }
                return _shared[0];
            }
            set { sharedMaterial = value; _instanced = true; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class TrailRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
