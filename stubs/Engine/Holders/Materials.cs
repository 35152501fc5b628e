// Stand-in for the Unity engine (not the engine): shaders, materials and property blocks as holders
// of named values (colours, floats, vectors, textures, keywords). Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        internal static readonly PropertyBag globals = new PropertyBag();

        // What a few known shaders declare; any other shader declares _Color and _MainTex.
        static readonly Dictionary<string, (string, ShaderPropertyType)[]> known = new Dictionary<string, (string, ShaderPropertyType)[]>
        {
            ["Standard"] = new[] { ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Glossiness", ShaderPropertyType.Range),
                ("_Metallic", ShaderPropertyType.Range), ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color) },
            ["UI/Default"] = new[] { ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color), ("_StencilComp", ShaderPropertyType.Float) },
            ["Unlit/Color"] = new[] { ("_Color", ShaderPropertyType.Color) },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture) },
        };

        readonly (string name, ShaderPropertyType type)[] props;

        Shader(string name, (string, ShaderPropertyType)[] props)
        {
            this.name = name;
            this.props = props;
        }

        /// <summary>A shader object for any non-empty name (the same object for the same name).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gives a shader in this stub, using the property list from the
            // table above or else _Color and _MainTex; Unity's Shader.Find returns null when no
            // shader of that name exists.
            if (!found.TryGetValue(name, out var s) || !IsAlive(s))
                found[name] = s = new Shader(name, known.TryGetValue(name, out var p) ? p
                    : new[] { ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture) });
            return s;
        }

        public static int PropertyToID(string name)
        {
            name ??= "";
            if (!ids.TryGetValue(name, out int id))
            {
                id = idNames.Count + 1;
                ids[name] = id;
                idNames.Add(name);
            }
            return id;
        }

        internal static string NameOfID(int id) => id >= 1 && id <= idNames.Count ? idNames[id - 1] : null;

        /// <summary>
        /// Always true in this stub, unlike Unity, where it says whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Fixed here by the name alone (3000 for Sprites/, UI/ and particle shaders, else 2000),
        /// whereas Unity takes the queue from the shader's own Queue tag.
        /// </summary>
        public int renderQueue => name.StartsWith("Sprites/") || name.StartsWith("UI/") || name.Contains("Particles") ? 3000 : 2000;

        internal bool Declares(int id) => props.Any(p => PropertyToID(p.name) == id);
        internal ShaderPropertyType? TypeOf(int id)
        {
            foreach (var p in props) if (PropertyToID(p.name) == id) return p.type;
            return null;
        }
        internal IEnumerable<string> TextureNames => props.Where(p => p.type == ShaderPropertyType.Texture).Select(p => p.name);
    }

    // Named values keyed by Shader.PropertyToID; colours and vectors share one store as in the engine.
    internal sealed class PropertyBag
    {
        public Dictionary<int, float> floats = new Dictionary<int, float>();
        public Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public PropertyBag Copy() => new PropertyBag
        {
            floats = new Dictionary<int, float>(floats),
            vectors = new Dictionary<int, Vector4>(vectors),
            textures = new Dictionary<int, Texture>(textures),
        };

        public bool Has(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id);
        public bool IsEmpty => floats.Count == 0 && vectors.Count == 0 && textures.Count == 0;
        public void Clear() { floats.Clear(); vectors.Clear(); textures.Clear(); }
        public Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
    }

    public class Material : Object
    {
        Shader shaderV;
        PropertyBag bag = new PropertyBag();
        List<string> keywords = new List<string>();
        int queue = -1;

        public Material(Shader shader)
        {
            shaderV = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shaderV = source.shaderV;
            bag = source.bag.Copy();
            keywords = new List<string>(source.keywords);
            queue = source.queue;
            name = source.name;
        }

        internal override void AfterClone()
        {
            bag = bag.Copy();
            keywords = new List<string>(keywords);
        }

        public Shader shader { get => shaderV; set => shaderV = value; }
        public int renderQueue { get => queue >= 0 ? queue : shaderV != null ? shaderV.renderQueue : 2000; set => queue = value; }
        /// <summary>
        /// Always 1 in this stub, while Unity counts the passes the shader actually has.
        /// </summary>
        public int passCount => 1;
        public bool enableInstancing { get; set; }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }
        public Vector2 mainTextureOffset { get => Offset(MainTexId); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => Scale(MainTexId); set => SetTextureScale("_MainTex", value); }

        static int ColorId => Shader.PropertyToID("_Color");
        static int MainTexId => Shader.PropertyToID("_MainTex");

        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>(value ?? Array.Empty<string>()); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => (shaderV != null && shaderV.Declares(nameID)) || bag.Has(nameID);

        public void SetColor(int nameID, Color value) => bag.vectors[nameID] = value;
        public Color GetColor(int nameID)
        {
            if (bag.vectors.TryGetValue(nameID, out var v)) return v;
            // a colour the shader declares starts white, as shaders' colour defaults usually are
            return shaderV != null && shaderV.TypeOf(nameID) == ShaderPropertyType.Color ? Color.white : default;
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => bag.floats[nameID] = value;

        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetTexture(int nameID, Texture value) => bag.textures[nameID] = value;
        public Texture GetTexture(int nameID) => bag.GetTexture(nameID);

        public void SetTextureOffset(string name, Vector2 value) { var id = Shader.PropertyToID(name + "_ST"); var st = StOf(id); bag.vectors[id] = new Vector4(st.x, st.y, value.x, value.y); }
        public void SetTextureScale(string name, Vector2 value) { var id = Shader.PropertyToID(name + "_ST"); var st = StOf(id); bag.vectors[id] = new Vector4(value.x, value.y, st.z, st.w); }
        Vector4 StOf(int stId) => bag.vectors.TryGetValue(stId, out var v) ? v : new Vector4(1f, 1f, 0f, 0f);
        Vector2 Offset(int texId) { var st = StOf(Shader.PropertyToID(Shader.NameOfID(texId) + "_ST")); return new Vector2(st.z, st.w); }
        Vector2 Scale(int texId) { var st = StOf(Shader.PropertyToID(Shader.NameOfID(texId) + "_ST")); return new Vector2(st.x, st.y); }

        /// <summary>Makes this the material of the next immediate-mode (GL) draws.</summary>
        public bool SetPass(int pass)
        {
            // The pass argument is ignored and the result is always true, and nothing is set up
            // for drawing, unlike Unity's SetPass, which activates that pass of the shader.
            GL.current = this;
            return true;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyBag bag = new PropertyBag();

        public bool isEmpty => bag.IsEmpty;
        public void Clear() => bag.Clear();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
