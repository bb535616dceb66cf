/*
 * Builds .sqpm bytes for SqpmFile.Load: a four-character ASCII magic, an int32 version, then a raw
 * Deflate stream of the body. The body holds the bones with their parent index, local transform
 * and bind matrix, then the per-vertex arrays, then the submeshes with their index width. Any
 * public field can be changed before ToBytes to get a specific or malformed file.
 */
using System.IO.Compression;
using UnityEngine;

namespace SquadPlayermodels.Tests;

/// <summary>
/// Writes .sqpm files for the tests (it also wrote the shipped sample's model.sqpm). Defaults: a
/// Z-up humanoid about 180 units tall with its arms angled down, every Bip01 bone that
/// ModelBuilder maps, bones with identity rotations, six vertices and the submeshes "body" and "gear".
/// </summary>
sealed class SqpmWriter
{
    public string Magic = "SQPM";
    public int Version = 2;
    public byte IndexFlag = 2;
    /// <summary>Bytes dropped from the end of the body before it is compressed.</summary>
    public int Truncate;
    /// <summary>Name, parent name ("" or a missing name for a root) and position in model space.</summary>
    public List<(string Name, string Parent, Vector3 Position)> Bones = Humanoid();
    /// <summary>
    /// Normals (three per vertex), UVs (two), BoneIndices and Weights (four each) are sized for six
    /// vertices, and only Positions' length is written to the file.
    /// </summary>
    public Vector3[] Positions = [new(0, 0, 95), new(10, 0, 95), new(0, 0, 160), new(20, 0, 145), new(40, 0, 124), new(18, 0, 140)];
    public short[] Normals = [.. Enumerable.Repeat<short>(32767, 18)];
    public ushort[] UVs = new ushort[12];
    public byte[] BoneIndices = new byte[24];
    /// <summary>
    /// Each vertex gives full weight, 255, to its first bone slot and 0 to the other three.
    /// </summary>
    public byte[] Weights = [.. Enumerable.Range(0, 24).Select(i => (byte)(i % 4 == 0 ? 255 : 0))];
    public List<(string Material, int[] Indices)> Submeshes = [("body", [0, 1, 2]), ("gear", [3, 4, 5])];

    static List<(string, string, Vector3)> Humanoid()
    {
        List<(string, string, Vector3)> bones =
        [
            ("Bip01_Pelvis", "", new(0, 0, 95)), ("Bip01_Spine", "Bip01_Pelvis", new(0, 0, 105)),
            ("Bip01_Spine1", "Bip01_Spine", new(0, 0, 118)), ("Bip01_Spine2", "Bip01_Spine1", new(0, 0, 132)),
            ("Bip01_Neck", "Bip01_Spine2", new(0, 0, 150)), ("Bip01_Head", "Bip01_Neck", new(0, 0, 160)),
        ];
        foreach (var (side, x) in new[] { ("L", 1f), ("R", -1f) })
        {
            // Short parent names get this side's prefix, so "Thigh" becomes Bip01_L_Thigh on the
            // left; multiplying by x puts the right limbs at negative X.
            void Add(string name, string parent, float px, float py, float pz)
                => bones.Add(($"Bip01_{side}_{name}", parent.StartsWith("Bip01_") ? parent : $"Bip01_{side}_{parent}", new(px * x, py, pz)));
            Add("Thigh", "Bip01_Pelvis", 9, 0, 92);
            Add("Calf", "Thigh", 9, 0, 50);
            Add("Foot", "Calf", 9, 0, 8);
            Add("Toe0", "Foot", 9, -12, 2);
            Add("Clavicle", "Bip01_Spine2", 3, 0, 145);
            Add("UpperArm", "Clavicle", 18, 0, 145);
            Add("Forearm", "UpperArm", 39, 0, 124);
            Add("Hand", "Forearm", 60, 0, 103);
            for (int f = 0; f < 5; f++)
            {
                // The thumb (f 0) sits at y -4; the other fingers spread at -2.25, -0.75, 0.75 and
                // 2.25.
                float y = f == 0 ? -4 : (f - 2.5f) * 1.5f;
                Add($"Finger{f}", "Hand", 63, y, 100);
                Add($"Finger{f}1", $"Finger{f}", 65.5f, y, 97.5f);
                Add($"Finger{f}2", $"Finger{f}1", 67.5f, y, 95.5f);
            }
        }
        return bones;
    }

    public byte[] ToBytes()
    {
        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        w.Write(Bones.Count);
        foreach (var (name, parent, position) in Bones)
        {
            // FindIndex gives -1 for "" or an unknown parent; -1 is written as the parent index,
            // and the position stays in model space.
            int p = Bones.FindIndex(b => b.Name == parent);
            var local = p < 0 ? position : position - Bones[p].Position;
            w.Write(name);
            w.Write(p);
            // Ten floats: local position, rotation 0,0,0,1 and scale 1,1,1.
            foreach (var f in new[] { local.x, local.y, local.z, 0f, 0f, 0f, 1f, 1f, 1f, 1f })
                w.Write(f);
            // With identity rotation, the inverse of the bone's model-space transform is a
            // translation by minus its position; the indexer writes it column by column.
            var bind = Matrix4x4.Translate(-position);
            for (int k = 0; k < 16; k++) w.Write(bind[k]);
        }
        w.Write(Positions.Length);
        foreach (var v in Positions) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        foreach (var n in Normals) w.Write(n);
        foreach (var uv in UVs) w.Write(uv);
        w.Write(BoneIndices);
        w.Write(Weights);
        w.Write(Submeshes.Count);
        w.Write(IndexFlag);
        foreach (var (material, indices) in Submeshes)
        {
            w.Write(material);
            w.Write(indices.Length);
            // IndexFlag 4 writes each index as a uint, and any other value as a ushort.
            foreach (var i in indices)
                if (IndexFlag == 4) w.Write((uint)i); else w.Write((ushort)i);
        }
        // Flush moves the writer's buffered bytes into body before its length and contents are
        // read below.
        w.Flush();

        var file = new MemoryStream();
        file.Write(System.Text.Encoding.ASCII.GetBytes(Magic));
        file.Write(BitConverter.GetBytes(Version));
        // The DeflateStream leaves file open and must be disposed before file.ToArray, because
        // disposal writes the final compressed block.
        using (var deflate = new DeflateStream(file, CompressionLevel.Optimal, true))
            deflate.Write(body.ToArray(), 0, (int)body.Length - Truncate);
        return file.ToArray();
    }

    public void Save(string path) => File.WriteAllBytes(path, ToBytes());
}
