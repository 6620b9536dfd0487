// Stand-in for the Unity engine's API, for running the mod outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        Shader(string name)
        {
            this.name = name;
        }

        // One shader per name.
        public static Shader Find(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (s_shaders.TryGetValue(name, out var shader) && !shader.destroyed) return shader;
            // Unity's Shader.Find returns null for a name it cannot find, but this stub makes and
            // caches a new shader for any name, so a missing shader never shows up as null.
            shader = new Shader(name);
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

        // A property exists once it has been set.
        public bool HasProperty(string name)
        {
            // Unity answers from the shader's declared properties, but here only a name set
            // through this stub counts, so an unset property gives false.
            return _colors.ContainsKey(name) || _floats.ContainsKey(name) || _textures.ContainsKey(name);
        }

        public Color GetColor(string name)
        {
            return _colors.TryGetValue(name, out var c) ? c : default(Color);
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
