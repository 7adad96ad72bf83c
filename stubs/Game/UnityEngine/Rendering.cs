// Stand-in for Unity's rendering side (no graphics here): Renderer, Material, Shader, ParticleSystem,
// Light, Camera, Screen (a fixed 1920x1080), Sprite, RectTransform, and Resources.FindObjectsOfTypeAll.
// Nothing is drawn; fields only hold state. Materials, shaders and the other assets made here are kept
// in a registry until destroyed, so Resources finds every live one, as Unity finds loaded assets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private Material[] _materials = Array.Empty<Material>();

        /// <summary>As in Unity, a copy of the array both ways: assign it back to apply changes.</summary>
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
    }

    public class Material : Object
    {
        [field: SerializeField] public Shader shader { get; set; }

        private Material() => Resources.Track(this);
        public Material(Shader shader) : this() => this.shader = shader;
        public Material(Material source) : this() { name = source.name; shader = source.shader; }
    }

    public class Shader : Object
    {
        [SerializeField] private bool _isSupported;
        [SerializeField] private int _passCount;

        public bool isSupported => _isSupported;
        public int passCount => _passCount;

        private Shader() => Resources.Track(this);

        /// <summary>Stand-in only (Unity's shaders come from assets): a shader as the bundle or a test declares it.</summary>
        public Shader(string name, bool isSupported = true, int passCount = 1) : this()
        {
            this.name = name;
            _isSupported = isSupported;
            _passCount = passCount;
        }
    }

    public class ParticleSystem : Component { }

    public class Light : Behaviour { }

    public class Camera : Behaviour { }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Sprite : Object
    {
        public Sprite() => Resources.Track(this);
    }

    /// <summary>Added as a component beside the GameObject's own Transform (the stand-in can't swap it).</summary>
    public class RectTransform : Transform
    {
        [field: SerializeField] public Vector2 anchoredPosition { get; set; }
    }

    public static class Resources
    {
        private static readonly List<Object> s_assets = new();

        /// <summary>Registers an asset (material, shader, clip, controller, mixer, or a bundle's prefab) until it is destroyed.</summary>
        internal static void Track(Object asset) => s_assets.Add(asset);

        /// <summary>Every live Object of type T: registered assets, the prefabs among them with their
        /// children and components, and the scene with inactive objects too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            s_assets.RemoveAll(o => o.destroyed);
            return All().OfType<T>().Where(o => !o.destroyed).Distinct().ToArray();
        }

        private static IEnumerable<Object> All()
        {
            foreach (Object asset in s_assets.ToArray()) yield return asset;
            foreach (GameObject root in s_assets.OfType<GameObject>().Concat(GameObject.s_scene).ToArray())
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    yield return t.gameObject;
                    foreach (Component component in t.gameObject.components.ToArray()) yield return component;
                }
        }
    }
}
