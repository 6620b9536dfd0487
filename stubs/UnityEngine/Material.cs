// Stand-in for the Unity engine's API, for running the mod outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        // Declared properties and their defaults: a Color, a float, or null for a texture.
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        Shader(string name)
        {
            this.name = name;
        }

        // One shader per name; "Standard" declares the usual surface properties.
        public static Shader Find(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (s_shaders.TryGetValue(name, out var shader) && !shader.destroyed) return shader;
            shader = new Shader(name);
            if (name == "Standard")
            {
                shader.properties["_Color"] = Color.white;
                shader.properties["_MainTex"] = null;
                shader.properties["_Metallic"] = 0f;
                shader.properties["_Glossiness"] = 0.5f;
            }
            s_shaders[name] = shader;
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        // A copy with the source's name, shader, properties, keywords and queue.
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }

        // 2000 is the opaque geometry queue.
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public bool HasProperty(string name)
        {
            return (!(shader is null) && shader.properties.ContainsKey(name))
                || _colors.ContainsKey(name) || _floats.ContainsKey(name) || _textures.ContainsKey(name);
        }

        object ShaderDefault(string name)
        {
            return !(shader is null) && shader.properties.TryGetValue(name, out var v) ? v : null;
        }

        public Color GetColor(string name)
        {
            if (_colors.TryGetValue(name, out var c)) return c;
            return ShaderDefault(name) is Color d ? d : default(Color);
        }

        public void SetColor(string name, Color value)
        {
            _colors[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            _floats[name] = value;
        }

        // Integers are kept as float properties.
        public void SetInt(string name, int value)
        {
            _floats[name] = value;
        }

        Texture GetTexture(string name)
        {
            return _textures.TryGetValue(name, out var t) ? t : null;
        }

        public void SetTexture(string name, Texture value)
        {
            _textures[name] = value;
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            _keywords.Remove(keyword);
        }
    }
}
