// Stand-in for Unity's rendering types, the HDRP material helper and asset bundles. Nothing is drawn:
// materials keep their properties, and renderers report world bounds from their mesh.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object { }

    public class Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) : Texture
    {
        private static Texture2D white;
        /// <summary>
        /// SetPixel and Apply do nothing in this stub, so no texture here holds pixel data, unlike
        /// Unity, where SetPixel changes the texture's pixels and Apply uploads them.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
        public static Texture2D whiteTexture => white ??= new Texture2D(1, 1) { name = "UnityWhite" };
    }

    public class Sprite : Object { }

    // A shader is its name and the property names its materials have.
    public class Shader : Object
    {
        internal readonly string[] properties;
        public Shader(string name, params string[] properties) => (this.name, this.properties) = (name, properties);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new();
        private readonly Dictionary<string, object> values = new();
        private readonly HashSet<string> keywords = new();
        public Shader shader { get; }
        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            (shader, name) = (source.shader, source.name);
            textures = new(source.textures);
            values = new(source.values);
            keywords = new(source.keywords);
        }

        public bool HasProperty(string property) => shader.properties.Contains(property);
        public Texture GetTexture(string property) => textures.GetValueOrDefault(property);
        public void SetTexture(string property, Texture texture) => textures[property] = texture;
        public void SetColor(string property, Color color) => values[property] = color;
        public void SetFloat(string property, float value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public Texture mainTexture => GetTexture(HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex");
    }

    public class Mesh : Object { public Bounds bounds; }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff;
        public uint renderingLayerMask = 1;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }

        // World bounds: the mesh's bounds through the transform, or a point without a mesh.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                var corners = Enumerable.Range(0, 8).Select(i => transform.TransformPoint(mesh.bounds.center + Vector3.Scale(mesh.bounds.extents,
                    new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)))).ToList();
                var min = new Vector3(corners.Min(c => c.x), corners.Min(c => c.y), corners.Min(c => c.z));
                var max = new Vector3(corners.Max(c => c.x), corners.Max(c => c.y), corners.Max(c => c.z));
                return new Bounds((min + max) / 2, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>
    /// Reads the plain-text placeholder bundle: one line per prefab, "path width height depth". Each
    /// prefab is a box mesh with its foot at the pivot and a blank main texture.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> assets = new();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var size = parts.Skip(1).Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                var assetName = Path.GetFileNameWithoutExtension(parts[0]);
                var prefab = new GameObject(assetName, false);
                prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = assetName, bounds = new Bounds(new Vector3(0, size[1] / 2, 0), new Vector3(size[0], size[1], size[2])) };
                var material = new Material(new Shader("Standard", "_MainTex")) { name = assetName };
                material.SetTexture("_MainTex", new Texture2D(1, 1) { name = assetName + "_Albedo" });
                prefab.AddComponent<MeshRenderer>().sharedMaterial = material;
                bundle.assets[parts[0]] = prefab;
            }
            return bundle;
        }

        public T LoadAsset<T>(string path) where T : Object => assets.GetValueOrDefault(path) as T;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    // Plain stand-in: there is no render pipeline to recompute keywords for.
    public static class HDMaterial
    {
        public static bool ValidateMaterial(Material material) => true;
    }
}
