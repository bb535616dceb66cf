/*
 * Reads a .sqpm skinned mesh into flat arrays. A short uncompressed header is checked, then
 * everything after it is read from one deflate stream in a fixed order: bones, per-vertex streams,
 * then submeshes. Normals, UVs and bone weights are stored quantised and are expanded to floats
 * while reading.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace SquadPlayermodels;

/// <summary>
/// A `.sqpm` file: a skinned mesh in an engine-neutral form (vertex data plus an armature as a
/// flat bone list, indices into which are what the vertices are weighted to), with
/// vertex normals stored as 16-bit integers and UVs as half floats.
/// </summary>
sealed class SqpmFile
{
    public string[] BoneNames = [];
    public int[] BoneParents = [];        // -1 for a root bone
    public Vector3[] BonePositions = [];
    public Quaternion[] BoneRotations = [];
    public Vector3[] BoneScales = [];
    public Matrix4x4[] BindPoses = [];

    public Vector3[] Positions = [];
    public Vector3[] Normals = [];        // decoded: int3 / 32767
    public Vector2[] UVs = [];
    public BoneWeight[] Weights = [];

    /// <summary>Per submesh: material (and shader) name, then triangle indices into the vertex arrays.</summary>
    public string[] SubmeshMaterials = [];
    public int[][] SubmeshIndices = [];

    public static SqpmFile Load(string path)
    {
        using var outer = File.OpenRead(path);
        var hdr = new BinaryReader(outer);
        // The magic and version precede the compressed data and are read straight from the file
        // stream.
        if (new string(hdr.ReadChars(4)) != "SQPM") throw new InvalidDataException($"{path} is not a .sqpm file");
        var version = hdr.ReadInt32();
        if (version != 2)
            throw new InvalidDataException($"{path}: unsupported version {version}, rebuild with tools/build.sh");

        // The rest is raw deflate read as many small values, so it is buffered in 64 KiB blocks;
        // disposing this reader closes the file too.
        using var inner = new BinaryReader(new BufferedStream(new DeflateStream(outer, CompressionMode.Decompress), 1 << 16));
        var f = new SqpmFile();

        // Each bone record: name, parent index, position, rotation (x, y, z, w), scale, then a 4x4
        // bind pose.
        var boneCount = inner.ReadInt32();
        f.BoneNames = new string[boneCount];
        f.BoneParents = new int[boneCount];
        f.BonePositions = new Vector3[boneCount];
        f.BoneRotations = new Quaternion[boneCount];
        f.BoneScales = new Vector3[boneCount];
        f.BindPoses = new Matrix4x4[boneCount];
        for (var i = 0; i < boneCount; i++)
        {
            // A length-prefixed string, as written by BinaryWriter.Write(string).
            f.BoneNames[i] = inner.ReadString();
            f.BoneParents[i] = inner.ReadInt32();
            f.BonePositions[i] = ReadV3(inner);
            f.BoneRotations[i] = new Quaternion(inner.ReadSingle(), inner.ReadSingle(), inner.ReadSingle(), inner.ReadSingle());
            f.BoneScales[i] = ReadV3(inner);
            var m = new Matrix4x4();
            // Matrix4x4's single-index setter is column-major, so the file holds each bind pose
            // column by column.
            for (var k = 0; k < 16; k++) m[k] = inner.ReadSingle();
            f.BindPoses[i] = m;
        }

        var vertexCount = inner.ReadInt32();
        f.Positions = new Vector3[vertexCount];
        f.Normals = new Vector3[vertexCount];
        f.UVs = new Vector2[vertexCount];
        f.Weights = new BoneWeight[vertexCount];
        // Vertex data is laid out as separate streams, all positions, then all normals, and so on,
        // not interleaved per vertex.
        for (var i = 0; i < vertexCount; i++) f.Positions[i] = ReadV3(inner);
        for (var i = 0; i < vertexCount; i++)
            f.Normals[i] = new Vector3(inner.ReadInt16(), inner.ReadInt16(), inner.ReadInt16()) / 32767f;
        for (var i = 0; i < vertexCount; i++)
            f.UVs[i] = new Vector2(Mathf.HalfToFloat(inner.ReadUInt16()), Mathf.HalfToFloat(inner.ReadUInt16()));
        // Four bone indices per vertex, one byte each, so only the first 256 bones can be
        // referenced.
        var indices = inner.ReadBytes(vertexCount * 4);
        // Weights are quantised to a byte, e.g. 255 becomes 1.0 and 128 about 0.502; they are not
        // renormalised here.
        var weights = inner.ReadBytes(vertexCount * 4);
        for (var i = 0; i < vertexCount; i++)
        {
            var o = i * 4;
            f.Weights[i] = new BoneWeight
            {
                boneIndex0 = indices[o + 0], weight0 = weights[o + 0] / 255f,
                boneIndex1 = indices[o + 1], weight1 = weights[o + 1] / 255f,
                boneIndex2 = indices[o + 2], weight2 = weights[o + 2] / 255f,
                boneIndex3 = indices[o + 3], weight3 = weights[o + 3] / 255f,
            };
        }

        var submeshCount = inner.ReadInt32();
        // A width byte of 4 means 32-bit indices; any other value is read as 16-bit.
        var wideIndices = inner.ReadByte() == 4;
        f.SubmeshMaterials = new string[submeshCount];
        f.SubmeshIndices = new int[submeshCount][];
        for (var i = 0; i < submeshCount; i++)
        {
            f.SubmeshMaterials[i] = inner.ReadString();
            // count is the number of indices for this submesh, not of triangles.
            var count = inner.ReadInt32();
            var tris = new int[count];
            for (var k = 0; k < count; k++)
                tris[k] = wideIndices ? (int)inner.ReadUInt32() : inner.ReadUInt16();
            f.SubmeshIndices[i] = tris;
        }
        return f;
    }

    /// <summary>
    /// Three floats in x, y, z order.
    /// </summary>
    static Vector3 ReadV3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
