// Stand-in for UnityEngine's built-in components and assets (renderers, materials, particles,
// lights, animators, colliders, rigidbodies): plain holders of the values the plug-in sets; and
// the physics queries, with trigger spheres touched by the colliders that come within reach.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public float contactOffset { get; set; } = 0.01f;
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; }
}

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with the given name, even for names no shader has. Unity's
        /// Shader.Find returns null in that case.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; values = new Dictionary<string, object>(source.values); name = source.name; }
        internal Material() { }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out var v) ? (Color)v : Color.white;
        public void SetFloat(string n, float f) => values[n] = f;
        /// <summary>
        /// Stores the value under the decimal text of the ID, so GetFloat with the property's name
        /// does not find it. In Unity, an ID from Shader.PropertyToID and its name reach the same
        /// value.
        /// </summary>
        public void SetFloat(int id, float f) => values[id.ToString()] = f;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetTexture(string n, Texture t) => values[n] = t;
    }

    public class Texture : Object { public int width => 1; public int height => 1; }
    public class Texture2D : Texture { public Texture2D(int w, int h) { } internal Texture2D() { } }
    public class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture ? texture.name : "" };
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public class Mesh : Object { }

    public class Renderer : Component
    {
        Material[] mats = { new Material { name = "Default-Material" } };
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        /// <summary>
        /// Returns the shared material itself, so changes reach every renderer that uses it.
        /// Unity's getter makes a per-renderer copy first.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => mats; set => mats = value ?? new Material[0]; }
        public Material[] materials { get => mats; set => mats = value ?? new Material[0]; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
    }
    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
    }

    public class ParticleSystem : Component
    {
        readonly MainModule _main = new MainModule();
        public MainModule main => _main;
        public class MainModule
        {
            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white);
            public float duration { get; set; } = 1f;
            public bool loop { get; set; }
        }
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public ParticleSystemGradientMode mode { get; set; }
            public MinMaxGradient(Color color) { this.color = color; mode = ParticleSystemGradientMode.Color; }
            public static implicit operator MinMaxGradient(Color c) => new(c);
        }
        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float f) => new(f);
        }
    }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum Space { World, Self }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new();
        public float speed { get; set; } = 1f;
        public void SetFloat(string n, float v) => parameters[n] = v;
        public float GetFloat(string n) => parameters.TryGetValue(n, out var v) ? (float)v : 0f;
        public void Play(string state, int layer = -1, float time = 0f) => parameters["state"] = state;
        public void PlayInFixedTime(string state, int layer = -1, float time = 0f) => parameters["state"] = state;
        /// <summary>
        /// Always returns 0, even for layer names that do not exist, where Unity returns -1.
        /// </summary>
        public int GetLayerIndex(string n) => 0;
    }
    public class AnimationEvent
    {
        public string stringParameter { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns any camera found, not the one tagged MainCamera as in Unity.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
    }
    public class Canvas : Behaviour { }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        /// <summary>Once a fixed step: each trigger sphere tells the behaviours on its object of
        /// every solid collider of another object that overlaps it (OnTriggerStay).</summary>
        internal static void Triggers()
        {
            var all = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).ToArray();
            foreach (var trigger in all.OfType<SphereCollider>().Where(c => c.isTrigger))
            {
                var s = trigger.transform.lossyScale;
                float reach = trigger.radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                foreach (var other in all)
                {
                    if (other.isTrigger || other.gameObject == trigger.gameObject || !trigger || !other) continue;
                    // A solid collider that is neither sphere nor capsule counts as a point at its
                    // transform. Capsule height and collider centres are ignored, and no Rigidbody
                    // is needed, unlike Unity. Only behaviours on the trigger's own object are
                    // told.
                    float otherReach = other is CapsuleCollider cc ? cc.radius : other is SphereCollider sc ? sc.radius : 0f;
                    if (Vector3.Distance(trigger.transform.position, other.transform.position) > reach + otherReach) continue;
                    foreach (var b in trigger.gameObject.GetComponents<MonoBehaviour>())
                        if (b && b.enabled) World.Call(b, "OnTriggerStay", other);
                }
            }
        }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => AddressableAssets.Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
    }

    [AttributeUsage(AttributeTargets.All)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessEffectSettings : ScriptableObject { }
    public class ColorGrading : PostProcessEffectSettings { }
    public class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new();
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings { outSetting = settings.OfType<T>().FirstOrDefault(); return outSetting != null; }
    }
    public class PostProcessVolume : Behaviour
    {
        public PostProcessProfile sharedProfile { get; set; }
        public PostProcessProfile profile { get => sharedProfile; set => sharedProfile = value; }
        public float weight { get; set; } = 1f;
        public float priority { get; set; }
        public bool isGlobal { get; set; }
        public float blendDistance { get; set; }
    }
}

namespace UnityEngine
{
    public enum KeyCode { None = 0, Space = 32, F1 = 282 }
}
