// Stand-in for Unity's rendering objects (Texture, Texture2D, Shader, Material, Mesh, Bounds,
// MeshFilter, Renderer, MeshRenderer, Camera, Light, Collider, Sprite, Resources and
// UnityEngine.Rendering.ShadowCastingMode). Nothing is rendered: each object only holds its data.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture whose pixels are kept in memory; Apply has no GPU to upload to.</summary>
    public class Texture2D : Texture
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _width || y * _width + x >= _pixels.Length) return;
            _pixels[y * _width + x] = color;
        }

        public void Apply()
        {
        }
    }

    /// <summary>The engine's built-in shaders, found by name; an unknown name finds nothing.</summary>
    public sealed class Shader : Object
    {
        internal static readonly List<Shader> Loaded = new[] { "Sprites/Default", "Standard", "Legacy Shaders/Particles/Additive" }
            .Select(n => new Shader { name = n }).ToList();

        public static Shader Find(string name) => Loaded.FirstOrDefault(s => s.name == name);
    }

    public static class Resources
    {
        /// <summary>Every loaded shader, game object and component of the type asked for.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Shader.Loaded.Cast<Object>().Concat(GameObject.All).Concat(GameObject.All.SelectMany(g => g.Components)).OfType<T>().ToArray();
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get; set; } = Color.white;
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material _own;

        public Material sharedMaterial { get; set; }

        /// <summary>The renderer's own copy of its shared material, made on first use as Unity does.</summary>
        public Material material
        {
            get
            {
                if (sharedMaterial != null && !ReferenceEquals(sharedMaterial, _own)) _own = sharedMaterial = Instantiate(sharedMaterial);
                return sharedMaterial;
            }
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Sprite : Object
    {
    }
}
