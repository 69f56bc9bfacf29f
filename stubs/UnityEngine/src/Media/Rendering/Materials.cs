// Stand-in for UnityEngine's Shader, Material, Mesh and the renderers: values are kept, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        // The shader's properties in the order they became known (materials of this shader setting them).
        internal readonly List<KeyValuePair<int, ShaderPropertyType>> Props = new List<KeyValuePair<int, ShaderPropertyType>>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Known.TryGetValue(name, out Shader s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) { Ids[name] = id = Names.Count; Names.Add(name); }
            return id;
        }

        internal static string NameOf(int id) { return id >= 0 && id < Names.Count ? Names[id] : null; }

        internal void Learn(int id, ShaderPropertyType type)
        {
            if (Props.FindIndex(p => p.Key == id) < 0) Props.Add(new KeyValuePair<int, ShaderPropertyType>(id, type));
        }

        public int GetPropertyCount() { return Props.Count; }
        public string GetPropertyName(int propertyIndex) { return NameOf(Props[propertyIndex].Key); }
        public int GetPropertyNameId(int propertyIndex) { return Props[propertyIndex].Key; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return Props[propertyIndex].Value; }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private Shader _shader;
        private int _queue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            _shader = source.shader;
            _queue = source._queue;
            name = source.name;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader
        {
            get { return _shader; }
            set { _shader = value; if (value != null) foreach (var p in value.Props) if (!_values.ContainsKey(p.Key)) _values[p.Key] = Default(p.Value); }
        }

        private static object Default(ShaderPropertyType t)
        {
            return t == ShaderPropertyType.Color ? Color.white : t == ShaderPropertyType.Vector ? (object)Vector4.zero
                : t == ShaderPropertyType.Texture ? null : 0f;
        }

        // -1 means "from the shader" in Unity; the stand-in's shaders all use the geometry queue.
        public int renderQueue { get { return _queue < 0 ? 2000 : _queue; } set { _queue = value; } }
        public int passCount { get { return 1; } }
        public Color color { get { return GetColor(Shader.PropertyToID("_Color")); } set { SetColor(Shader.PropertyToID("_Color"), value); } }
        public Texture mainTexture { get { return GetTexture(Shader.PropertyToID("_MainTex")); } set { SetTexture(Shader.PropertyToID("_MainTex"), value); } }

        private void Set(int id, object value, ShaderPropertyType type)
        {
            _values[id] = value;
            if (_shader != null) _shader.Learn(id, type);
        }

        private T Get<T>(int id) { return _values.TryGetValue(id, out object v) && v is T t ? t : default; }

        public bool HasProperty(int nameID) { return _values.ContainsKey(nameID) || (_shader != null && _shader.Props.Exists(p => p.Key == nameID)); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return Get<float>(nameID); }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public void SetFloat(int nameID, float value) { Set(nameID, value, ShaderPropertyType.Float); }
        public Vector4 GetVector(int nameID) { return Get<Vector4>(nameID); }
        public void SetVector(int nameID, Vector4 value) { Set(nameID, value, ShaderPropertyType.Vector); }
        public Color GetColor(int nameID) { return Get<Color>(nameID); }
        public void SetColor(int nameID, Color value) { Set(nameID, value, ShaderPropertyType.Color); }
        public Texture GetTexture(int nameID) { return Get<Texture>(nameID); }
        public void SetTexture(int nameID, Texture value) { Set(nameID, value, ShaderPropertyType.Texture); }

        public void GetTexturePropertyNameIDs(List<int> outNames)
        {
            outNames.Clear();
            if (_shader != null) foreach (var p in _shader.Props) if (p.Value == ShaderPropertyType.Texture) outNames.Add(p.Key);
            foreach (var kv in _values) if (kv.Value is Texture && !outNames.Contains(kv.Key)) outNames.Add(kv.Key);
        }

        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public int subMeshCount { get; set; } = 1;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get { return _materials.Length > 0 ? _materials[0] : null; } set { sharedMaterials = new[] { value }; } }
        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); } }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(_materials); }
    }

    public class MeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public int positionCount
        {
            get { return _positions.Length; }
            set { var p = new Vector3[System.Math.Max(0, value)]; System.Array.Copy(_positions, p, System.Math.Min(p.Length, _positions.Length)); _positions = p; }
        }

        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Vector3 GetPosition(int index) { return _positions[index]; }
        // Written into a new array, so a copy made by Instantiate never shares the positions.
        public void SetPosition(int index, Vector3 position) { var p = (Vector3[])_positions.Clone(); p[index] = position; _positions = p; }
        public void SetPositions(Vector3[] positions) { var p = (Vector3[])_positions.Clone(); System.Array.Copy(positions, p, System.Math.Min(positions.Length, p.Length)); _positions = p; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
