// Stand-in for Unity (UnityEngine): Material and Shader, kept property values and nothing drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        int _renderQueue = -1;

        /// <summary>
        /// Unity's Material has no parameterless constructor; this stub's builds one on a new
        /// placeholder Shader.
        /// </summary>
        public Material() : this(new Shader()) { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _renderQueue = source._renderQueue;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }

        // -1 means the shader's own queue.
        public int renderQueue
        {
            get => _renderQueue >= 0 || shader == null ? _renderQueue : shader.renderQueue;
            set => _renderQueue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : Color.white;
    }

    public class Shader : Object
    {
        public int renderQueue { get; set; } = 2000;

        // Any name gives a placeholder shader of that name.
        public static Shader Find(string name) => new Shader { name = name };
    }
}
