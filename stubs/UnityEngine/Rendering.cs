// Stand-in for the Unity engine's rendering types: meshes, renderers, materials, shaders, textures,
// PNG conversion, render textures and cameras. Nothing is rasterised: a camera fills its target
// with a flat colour, and PNG files are real but carry only their size and that colour.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Shader.Find here returns a new shader with the asked name for any string, unlike Unity, which
/// returns null when no shader of that name is found.
/// </summary>
public sealed class Mesh : Object
{
    int[][] _triangles = [];

    public IndexFormat indexFormat { get; set; }
    public Vector3[] vertices { get; set; } = [];
    public Vector3[] normals { get; set; } = [];
    public Vector2[] uv { get; set; } = [];
    public BoneWeight[] boneWeights { get; set; } = [];
    public Matrix4x4[] bindposes { get; set; } = [];

    public int subMeshCount
    {
        get => _triangles.Length;
        set => Array.Resize(ref _triangles, value);
    }

    /// <summary>
    /// calculateBounds is ignored in this stub, while Unity recomputes the mesh bounds after
    /// setting the triangles when it is true.
    /// </summary>
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => _triangles[submesh] = triangles;

    /// <summary>
    /// These three do nothing here: Unity computes tangents and bounds from the mesh data and
    /// uploads it to the GPU.
    /// </summary>
    public void RecalculateTangents() { }
    public void RecalculateBounds() { }
    public void UploadMeshData(bool markNoLongerReadable) { }
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public Material[] sharedMaterials { get; set; } = [];

    public Material sharedMaterial
    {
        get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
        set => sharedMaterials = [value];
    }
}

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = [];
    public Transform rootBone { get; set; }
    public bool updateWhenOffscreen { get; set; }
}

public sealed class Shader : Object
{
    public static Shader Find(string name) => new() { name = name };
}

public sealed class Material : Object
{
    readonly Dictionary<string, object> _properties;
    readonly HashSet<string> _keywords;

    public Material(Shader shader)
    {
        this.shader = shader;
        _properties = [];
        _keywords = [];
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        color = source.color;
        mainTexture = source.mainTexture;
        doubleSidedGI = source.doubleSidedGI;
        _properties = new Dictionary<string, object>(source._properties);
        _keywords = [.. source._keywords];
    }

    public Shader shader { get; set; }
    public Color color { get; set; }
    public Texture mainTexture { get; set; }
    public bool doubleSidedGI { get; set; }

    public bool HasProperty(string name) => _properties.ContainsKey(name);
    public Texture GetTexture(string name) => _properties.TryGetValue(name, out var t) ? t as Texture : null;
    public void SetTexture(string name, Texture value) => _properties[name] = value;
    public void SetColor(string name, Color value) => _properties[name] = value;
    public void SetFloat(string name, float value) => _properties[name] = value;
    public void SetTextureScale(string name, Vector2 value) => _properties[name + "_Scale"] = value;
    public void SetTextureOffset(string name, Vector2 value) => _properties[name + "_Offset"] = value;
    public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
}

public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum RenderTextureFormat { ARGB32 }

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
    public int anisoLevel { get; set; }
}

public sealed class Texture2D : Texture
{
    /// <summary>RGBA, 8 bits a channel, rows bottom-up; made when first written.</summary>
    internal byte[] pixels;

    /// <summary>
    /// The format, mip chain and linear flags are ignored here, so a texture carries only its size
    /// and any pixels written later.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
    {
        this.width = width;
        this.height = height;
    }

    public static Texture2D whiteTexture { get; } = WhiteTexture();

    static Texture2D WhiteTexture()
    {
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
        t.pixels = new byte[4 * 4 * 4];
        t.pixels.AsSpan().Fill(255);
        return t;
    }

    /// <summary>
    /// Compress and Apply do nothing here, whereas Unity compresses the texture or uploads its
    /// pixels to the GPU.
    /// </summary>
    public void Compress(bool highQuality) { }
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

    /// <summary>Copies the rectangle from RenderTexture.active to (destX, destY).</summary>
    public void ReadPixels(Rect source, int destX, int destY)
    {
        pixels ??= new byte[width * height * 4];
        var c = RenderTexture.active.colour;
        byte[] rgba = [(byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(c.a * 255)];
        for (int y = 0; y < (int)source.height && destY + y < height; y++)
            for (int x = 0; x < (int)source.width && destX + x < width; x++)
                Buffer.BlockCopy(rgba, 0, pixels, ((destY + y) * width + destX + x) * 4, 4);
    }
}

public static class ImageConversion
{
    static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>Takes the image's size from a PNG header; false for bytes that are not a PNG.</summary>
    public static bool LoadImage(Texture2D tex, byte[] data)
    {
        if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Signature) || !data.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return false;
        tex.width = BigEndian(data, 16);
        tex.height = BigEndian(data, 20);
        tex.pixels = null;
        return true;
    }

    public static byte[] EncodeToPNG(this Texture2D tex)
    {
        int w = tex.width, h = tex.height;
        var pixels = tex.pixels ?? new byte[w * h * 4];
        var raw = new byte[(w * 4 + 1) * h];
        for (int y = 0; y < h; y++)     // PNG rows run top-down, each after a filter byte of 0
            Buffer.BlockCopy(pixels, (h - 1 - y) * w * 4, raw, y * (w * 4 + 1) + 1, w * 4);

        var zlib = new MemoryStream();
        zlib.Write([0x78, 0x9C]);
        using (var deflate = new DeflateStream(zlib, CompressionLevel.Fastest, true)) deflate.Write(raw);
        uint a = 1, b = 0;
        foreach (var v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
        zlib.Write(BigEndian((b << 16) | a));

        var png = new MemoryStream();
        png.Write(Signature);
        Chunk(png, "IHDR", [.. BigEndian((uint)w), .. BigEndian((uint)h), 8, 6, 0, 0, 0]);
        Chunk(png, "IDAT", zlib.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] body = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        uint crc = 0xFFFFFFFF;
        foreach (var v in body)
        {
            crc ^= v;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        png.Write(BigEndian((uint)data.Length));
        png.Write(body);
        png.Write(BigEndian(~crc));
    }

    static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
    static int BigEndian(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
}

public sealed class RenderTexture : Texture
{
    /// <summary>What the last camera that rendered into it filled it with.</summary>
    internal Color colour;

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
    {
        this.width = width;
        this.height = height;
    }

    public static RenderTexture active { get; set; }

    public void Release() { }
}

public sealed class Camera : Component
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public int cullingMask { get; set; } = -1;
    public RenderTexture targetTexture { get; set; }

    /// <summary>Rasterises nothing: fills the target with a flat sky colour.</summary>
    public void Render()
    {
        if (targetTexture != null) targetTexture.colour = new Color(0.19f, 0.3f, 0.47f, 1f);
    }
}
