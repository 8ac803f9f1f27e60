/*
 * Checks the embedded OBJ loader against the raw resource text: vertex count, mirrored x, outward
 * winding, and the error for a missing resource. A second test deals one round and checks that the
 * table is built from 26 distinct embedded meshes and that the announcer clips load.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WhiteKnuckleBlackjack;
using WhiteKnuckleBlackjack.Assets;
using Xunit;

public class ArtTests : Host
{
    [Fact]
    public void TheLoaderTurnsTheFilesAxesAndWindingIntoTheEngines()
    {
        const string name = "WhiteKnuckleBlackjack.Assets.HitButton.obj";
        var loaded = EmbeddedObjLoader.Load(name);
        var mesh = loaded.Mesh;
        Assert.Empty(loaded.MaterialNames);
        using var file = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream(name));
        var lines = file.ReadToEnd().Split('\n');
        // Each distinct face-corner token becomes one vertex, so the number of tokens must match
        // the mesh's vertex count.
        var corners = lines.Where(line => line.StartsWith("f ")).SelectMany(line => line.Split(' ').Skip(1)).Distinct();
        Assert.Equal(corners.Count(), mesh.vertices.Length);
        var firstX = float.Parse(lines.First(line => line.StartsWith("v ")).Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture);
        // The loader negates x, so vertex 0 mirrors the first vertex in the file.
        Assert.Equal(-firstX, mesh.vertices[0].x);
        var triangles = mesh.GetTriangles(0);
        Assert.Equal(36, triangles.Length);
        for (var i = 0; i < triangles.Length; i += 3)
        {
            Vector3 a = mesh.vertices[triangles[i]], b = mesh.vertices[triangles[i + 1]], c = mesh.vertices[triangles[i + 2]];
            // For a box around its centre, a triangle faces outward when its cross-product normal
            // points away from the bounds centre; the 36 indices make 12 triangles.
            var outward = (a + b + c) / 3f - mesh.bounds.center;
            Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), outward) > 0f);
        }
        var missing = Assert.Throws<InvalidDataException>(() => EmbeddedObjLoader.Load("WhiteKnuckleBlackjack.Assets.Nothing.obj"));
        Assert.Contains("WhiteKnuckleBlackjack.Assets.Nothing.obj", missing.Message);
    }

    [Fact]
    public void TheTableHasEveryPartFromItsMeshAndTheAnnouncerItsClips()
    {
        var world = GameWorld.Start();
        world.Run("Return");
        var meshes = Table.GetComponentsInChildren<MeshFilter>(true).Select(filter => filter.sharedMesh.name).Distinct();
        Assert.Equal(26, meshes.Count(name => name.StartsWith("WhiteKnuckleBlackjack.Assets.")));
        Assert.DoesNotContain("Could not", Log);
        Assert.DoesNotContain("emergency", Log);
        Assert.Contains("Blackjack PA clips loaded: general=1, win-only=1", Log);
    }
}
