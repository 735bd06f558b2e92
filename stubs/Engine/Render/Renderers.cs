// Stand-in for UnityEngine's render assets and renderers (Sprite, Material, Mesh, Bounds, Renderer, SpriteRenderer):
// the engine is not served here. No art: a sprite or material is a blank named placeholder; a material keeps the
// float properties set on it; renderers keep what is set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        internal Sprite() { }
    }

    public class Material : Object
    {
        // replaced (never changed in place) on each write, so a copy made by Instantiate keeps its own values
        Dictionary<string, float> floats = new Dictionary<string, float>();

        internal Material() { }
        internal Material(string name) { this.name = name; }

        public void SetFloat(string name, float value) => floats = new Dictionary<string, float>(floats) { [name] = value };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
    }

    public class Renderer : Component
    {
        static Material defaultMaterial;
        Material m_Material;
        public int sortingOrder { get; set; }
        /// <summary>The material set on it, or a shared default one.</summary>
        public Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial ??= new Material("Default Material");
            set => m_Material = value;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
