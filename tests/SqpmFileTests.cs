/*
 * Round-trips .sqpm files: each test sets up an SqpmWriter, saves it to a fresh temporary file and
 * checks what SqpmFile.Load rejects or decodes.
 */
namespace SquadPlayermodels.Tests;

public class SqpmFileTests
{
    static SqpmFile Load(SqpmWriter writer)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("squadpm").FullName, "model.sqpm");
        writer.Save(path);
        return SqpmFile.Load(path);
    }

    [Fact]
    public void AWrongMagicOrVersionOrATruncatedBodyIsRejected()
    {
        Assert.Throws<InvalidDataException>(() => Load(new SqpmWriter { Magic = "SQPN" }));
        Assert.Throws<InvalidDataException>(() => Load(new SqpmWriter { Version = 3 }));
        // Truncate shortens the body before compression, so the data inflates cleanly but ends
        // early.
        Assert.Throws<EndOfStreamException>(() => Load(new SqpmWriter { Truncate = 5 }));
    }

    [Fact]
    public void BonesVerticesAndBothIndexWidthsDecodeAsTheFileSays()
    {
        // Index 70000 is above 65535, so it needs the 4-byte index width.
        var writer = new SqpmWriter { IndexFlag = 4, Submeshes = [("body", [0, 1, 70000])] };
        writer.Normals[0] = -32767;
        writer.Normals[2] = 0;
        writer.UVs[0] = 0x3C00;             // 1
        writer.UVs[1] = 0xB800;             // -0.5
        writer.BoneIndices[1] = 7;
        writer.Weights[0] = 204;
        writer.Weights[1] = 51;

        var f = Load(writer);

        Assert.Equal([0, 1, 70000], f.SubmeshIndices[0]);
        // Normal shorts are scaled by 32767: -32767 gives -1, and the default 32767 gives 1.
        Assert.Equal((-1f, 1f, 0f), (f.Normals[0].x, f.Normals[0].y, f.Normals[0].z));
        Assert.Equal((1f, -0.5f), (f.UVs[0].x, f.UVs[0].y));
        var w = f.Weights[0];
        // Weight bytes are scaled by 255: 204 gives 0.8 and 51 gives 0.2.
        Assert.Equal((0, 0.8f, 7, 0.2f, 0f), (w.boneIndex0, w.weight0, w.boneIndex1, w.weight1, w.weight2));
        // Spine sits at z 105 under the pelvis at 95, so its local z is 10, and its bind pose, a
        // translation by -105 along z, holds -105 at index 14.
        Assert.Equal(("Bip01_Spine", 0, 10f, -105f), (f.BoneNames[1], f.BoneParents[1], f.BonePositions[1].z, f.BindPoses[1][14]));
        Assert.Equal(-1, f.BoneParents[0]);

        Assert.Equal([0, 1, 65535], Load(new SqpmWriter { IndexFlag = 2, Submeshes = [("body", [0, 1, 65535])] }).SubmeshIndices[0]);
    }
}
