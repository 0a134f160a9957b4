// Stand-in for UnityEngine's rendering types (textures, render textures, sprites, materials, shaders, meshes,
// renderers, lights, cameras, animators, RenderSettings): headless, written from the plug-in's calls; not Unity's
// code. Nothing is drawn: objects keep what is set, textures keep real pixels, and a camera only clears its target.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }

    public enum ShadowCastingMode { Off = 0, On = 1 }

    // Unity's numeric values: the plug-in passes them to Material.SetInt as shader properties.
    public enum BlendMode { One = 1, SrcAlpha = 5 }

    public enum CullMode { Off = 0 }

    public enum CompareFunction { Always = 8 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum FilterMode { Point = 0, Bilinear = 1 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public enum LightType { Directional = 1, Point = 2 }

    public enum LightShadows { None = 0 }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public class Texture : Object
    {
        // Pixels, bottom row first, as Unity lays them out.
        internal Color[] _pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        bool _readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            format = textureFormat;
        }

        public TextureFormat format { get; }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data in the image.");
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var result = new Color32[_pixels.Length];
            for (var i = 0; i < result.Length; i++) result[i] = _pixels[i];
            return result;
        }

        // Copies from the active RenderTexture (bottom-left origin) to (destX, destY) of this texture.
        // With no active RenderTexture it reads the screen, which in this headless stand-in is blank.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            int sx0 = (int)source.x, sy0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    int sx = sx0 + x, sy = sy0 + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    var c = Color.clear;
                    if (rt != null && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height) c = rt._pixels[sy * rt.width + sx];
                    _pixels[dy * width + dx] = c;
                }
        }

        // There is no GPU copy to upload; only the readability switch has an effect.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) _readable = false;
        }

        void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        public int antiAliasing { get; set; } = 1;

        // No pooling: each request gets a fresh target, released when handed back.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) DestroyImmediate(temp);
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // Pivot in pixels from the rect's bottom-left corner, as Unity reports it.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border
            };
        }
    }

    public sealed class Shader : Object
    {
        // The built-in shaders a build always carries; Find returns one shared object per name.
        static readonly Dictionary<string, Shader> BuiltIn = new Dictionary<string, Shader>();
        static readonly string[] BuiltInNames = { "Hidden/Internal-Colored", "Standard", "UI/Default", "Sprites/Default", "Unlit/Color" };

        Shader() { }

        public static Shader Find(string name)
        {
            if (name == null || Array.IndexOf(BuiltInNames, name) < 0) return null;
            if (!BuiltIn.TryGetValue(name, out var s) || s == null) BuiltIn[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            _floats = new Dictionary<string, float>(source._floats);
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public Shader shader { get; set; }
        // 2000 is the Geometry queue, where the built-in shaders draw.
        public int renderQueue { get; set; } = 2000;

        // The main colour is the "_Color" property, as in Unity.
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetInt(string name, int value) => _floats[name] = value;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.white;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // Unity hands out and takes copies of the array.
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                // A fresh array: a clone made by Instantiate may share the old one.
                var m = _materials.Length == 0 ? new Material[1] : (Material[])_materials.Clone();
                m[0] = value;
                _materials = m;
            }
        }

        internal virtual Mesh BoundsMesh => null;

        // World-space box around the mesh's bounds (a unit box when there is no mesh), through the
        // transform's position, rotation and scale.
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                var local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                var m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 lo = local.min, hi = local.max;
                for (var i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf != null ? mf.sharedMesh : null;
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override Mesh BoundsMesh => sharedMesh;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        // No scene is drawn; the only visible effect of a render is clearing the target to the
        // background colour.
        public void Render()
        {
            var target = targetTexture;
            if (target == null || clearFlags != CameraClearFlags.SolidColor) return;
            for (var i = 0; i < target._pixels.Length; i++) target._pixels[i] = backgroundColor;
        }
    }

    public sealed class Animator : Behaviour
    {
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;

        // There are no animation clips in the stand-in, so sampling changes no pose.
        public void Update(float deltaTime) { }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
    }
}
