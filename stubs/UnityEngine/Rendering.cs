// Stand-in for UnityEngine's rendering types the plugin touches (Renderer, MeshRenderer, MeshFilter, Mesh, Material,
// Shader, Light, Camera, Canvas, ...) and UnityEngine.Rendering(.Universal). Nothing is drawn; they hold their values and
// work out world bounds from the transform.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Cloner.Construct(type);
        public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => CreateInstance(type.ManagedType);
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones and assets included.
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.FindAll<T>(typeof(T), true).ToArray());
    }

    public class Shader : Object
    {
        // A stand-in game ships no shaders.
        public static Shader Find(string name) => null;
    }

    public class Sprite : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();
        private readonly HashSet<string> _properties = new();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? string.Empty; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source._colors) _colors[pair.Key] = pair.Value;
            _properties.UnionWith(source._properties);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => _properties.Contains(name) || _colors.ContainsKey(name);
        public void SetColor(string name, Color value) { _colors[name] = value; _properties.Add(name); }
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.white;
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// The value is dropped, whereas Unity stores it in the block for later reads.
        /// </summary>
        public void SetColor(string name, Color value) { }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new(Vector3.zero, Vector3.one);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    internal static class WorldBounds
    {
        // The world axis-aligned box around a local box carried through the transform.
        public static Bounds Of(Transform t, Bounds local)
        {
            if (t == null) return local;
            Vector3 min = local.min, max = local.max;
            var result = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                result.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            }
            return result;
        }
    }

    public class Renderer : Component
    {
        private Il2CppReferenceArray<Material> _materials = new(0);

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds localBounds { get; set; } = new(Vector3.zero, Vector3.one);
        public virtual Bounds bounds => WorldBounds.Of(transform, localBounds);

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Il2CppReferenceArray<Material>(1);
                _materials[0] = value;
            }
        }

        /// <summary>
        /// This returns the shared material itself, whereas Unity's Renderer.material makes a
        /// per-renderer copy on first access and returns that.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => new(_materials.ToArray()); set => _materials = new Il2CppReferenceArray<Material>(value?.ToArray() ?? Array.Empty<Material>()); }

        /// <summary>
        /// Both property-block calls do nothing, whereas Unity copies the renderer's block into the
        /// argument and back.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds => GetComponent<MeshFilter>()?.sharedMesh is { } mesh ? WorldBounds.Of(transform, mesh.bounds) : base.bounds;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh != null ? WorldBounds.Of(transform, sharedMesh.bounds) : base.bounds;
    }

    public class LODGroup : Component { }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The camera's enabled flag is not checked here, whereas Unity's Camera.main takes the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindAll<Camera>(typeof(Camera), false).FirstOrDefault(c => c.gameObject.tag == "MainCamera");
    }

    public class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    if (t.gameObject.GetComponent<Canvas>() is { } c) root = c;
                }
                return root;
            }
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// Nothing stops, as this stub plays no particles, whereas Unity halts emission and may
        /// clear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These are fixed, settable values, whereas Unity reports the actual hardware.
        /// </summary>
        public static string graphicsDeviceName { get; set; } = "Stand-in graphics device";
        public static string graphicsDeviceVersion { get; set; } = "Stand-in 1.0";
        public static int graphicsMemorySize { get; set; } = 4096;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType { get; set; } = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int systemMemorySize { get; set; } = 16384;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : Behaviour
    {
        public Vector3 pivot { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
    }
}
