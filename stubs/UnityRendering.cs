// Stand-in for Unity's rendering, audio, physics and UI types (UnityEngine, UnityEngine.Rendering,
// UnityEngine.UI): plain data holders; nothing is drawn or played. Camera.Render raises
// beginCameraRendering and calls the render messages, as the render pipeline does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly List<(string Name, ShaderPropertyType Type)> properties = new List<(string, ShaderPropertyType)>();

        public Shader(string name, IEnumerable<(string, ShaderPropertyType)> declared)
        {
            this.name = name;
            properties.AddRange(declared);
        }

        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the shader can run on the
        /// current graphics device.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public int GetPropertyCount() => properties.Count;

        public string GetPropertyName(int index) => properties[index].Name;

        public ShaderPropertyType GetPropertyType(int index) => properties[index].Type;

        internal bool Declares(int id) => properties.Any(p => PropertyToID(p.Name) == id);
    }

    /// <summary>
    /// Property values keyed by ID, shared by Material and MaterialPropertyBlock.
    /// </summary>
    public class PropertySheet : Object
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();

        private T Get<T>(int id) => values.TryGetValue(id, out object value) && value is T typed ? typed : default;

        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int id) => Get<float>(id);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public void SetMatrix(int id, Matrix4x4 value) => values[id] = value;
    }

    public class Material : PropertySheet
    {
        public Shader shader;
        public int renderQueue = 2000;
        public string[] shaderKeywords = new string[0];

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            values = new Dictionary<int, object>(source.values);
        }

        public bool HasProperty(int id) => shader != null && shader.Declares(id);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    }

    public sealed class MaterialPropertyBlock : PropertySheet { }

    public class Texture : Object
    {
        public int width = 1;
        public int height = 1;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object { }

    public class AudioClip : Object
    {
        public float length;
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true, loop, isPlaying;
        public float spatialBlend, volume = 1f, pitch = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip clip) => isPlaying = true;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public bool isReadable = true;

        public int vertexCount => vertices.Length;

        /// <summary>
        /// Only channel 0 is held here; the others are empty.
        /// </summary>
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (channel == 0) uvs.AddRange(uv.Select(v => new Vector4(v.x, v.y, 0f, 0f)));
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private MaterialPropertyBlock block = new MaterialPropertyBlock();
        private Dictionary<int, MaterialPropertyBlock> slotBlocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled = true;

        internal override void Cloned() => slotBlocks = new Dictionary<int, MaterialPropertyBlock>(slotBlocks);

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => shared.FirstOrDefault();
            set => shared = new[] { value };
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => Copy(block, properties);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            Copy(slotBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock slot) ? slot : null, properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = Copy(properties, new MaterialPropertyBlock());

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            slotBlocks[materialIndex] = Copy(properties, new MaterialPropertyBlock());

        private static MaterialPropertyBlock Copy(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            to.values = from == null ? new Dictionary<int, object>() : new Dictionary<int, object>(from.values);
            return to;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Renders nothing; calls OnPreRender on this camera's scripts, raises
        /// beginCameraRendering, calls OnWillRenderObject on the live scripts, then OnPostRender.
        /// </summary>
        public void Render()
        {
            foreach (Behaviour script in GetComponents<Behaviour>()) Engine.Send(script, "OnPreRender");
            RenderPipelineManager.Begin(this);
            foreach (Behaviour script in Engine.Live().Where(b => b.isActiveAndEnabled)) Engine.Send(script, "OnWillRenderObject");
            foreach (Behaviour script in GetComponents<Behaviour>()) Engine.Send(script, "OnPostRender");
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position => transform.position;

        /// <summary>
        /// Returns the transform's position here, whereas Unity's worldCenterOfMass is the body's
        /// center of mass in world space, which matches the position only when that center sits at
        /// the pivot.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>
        /// No colliders exist in the stand-in world, so a ray hits nothing.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        /// <summary>
        /// Subscribers always get a default, empty ScriptableRenderContext here, unlike Unity,
        /// where the pipeline passes the context it is rendering with.
        /// </summary>
        internal static void Begin(Camera camera) => beginCameraRendering?.Invoke(default, camera);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }
}
