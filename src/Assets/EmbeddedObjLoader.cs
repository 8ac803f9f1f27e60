/*
 * Turns an embedded OBJ text resource into a Unity Mesh in one pass. v, vt and vn lines fill
 * lookup lists, each f line welds its corners into shared vertices and adds fan triangles to the
 * current submesh, and usemtl lines open submeshes and record their names. After the last line,
 * the vertex, uv and normal arrays and each submesh's indices go into the mesh, which is returned
 * with the material names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WhiteKnuckleBlackjack.Assets;

/// <summary>
/// Reads a Wavefront OBJ mesh embedded in this assembly. The file is right-handed, so x is negated
/// and each triangle's winding reversed, as the engine's own OBJ import does. Each "usemtl" starts
/// a new submesh. A missing resource or an unreadable line throws an exception naming the resource.
/// </summary>
internal static class EmbeddedObjLoader
{
    /// <summary>
    /// MaterialNames[i] names submesh i only when a usemtl comes before every face; faces before
    /// the first usemtl fill an unnamed submesh 0, and each name then belongs to the following
    /// submesh.
    /// </summary>
    internal sealed class LoadedMesh
    {
        internal Mesh Mesh = null!;
        internal string[] MaterialNames = Array.Empty<string>();
    }

    internal static LoadedMesh Load(string resourceName)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException("Embedded mesh not found: " + resourceName);
        using var reader = new StreamReader(stream);
        var positions = new List<Vector3>();
        var textureCoordinates = new List<Vector2>();
        var fileNormals = new List<Vector3>();
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        // Each distinct v/vt/vn corner becomes one mesh vertex.
        var corners = new Dictionary<(int, int, int), int>();
        var submeshes = new List<List<int>> { new List<int>() };
        var materialNames = new List<string>();
        var lineNumber = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            lineNumber++;
            // A null separator splits on any whitespace, so tabs and repeated spaces both work.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and # lines are skipped here, and keywords the switch does not name,
            // such as o, g or s, are read past without effect.
            if (parts.Length == 0 || parts[0].StartsWith("#", StringComparison.Ordinal)) continue;
            try
            {
                switch (parts[0])
                {
                    case "v":
                        positions.Add(new Vector3(-Number(parts[1]), Number(parts[2]), Number(parts[3])));
                        break;
                    case "vt":
                        textureCoordinates.Add(new Vector2(Number(parts[1]), Number(parts[2])));
                        break;
                    case "vn":
                        fileNormals.Add(new Vector3(-Number(parts[1]), Number(parts[2]), Number(parts[3])));
                        break;
                    case "usemtl":
                        // The faces before the first usemtl keep the first submesh.
                        if (materialNames.Count > 0 || submeshes[0].Count > 0) submeshes.Add(new List<int>());
                        materialNames.Add(parts[1]);
                        break;
                    case "f":
                        var face = new int[parts.Length - 1];
                        for (var i = 1; i < parts.Length; i++)
                        {
                            var indices = parts[i].Split('/');
                            // "3//5" splits into 3, an empty string and 5, giving the key (2, -1,
                            // 4), where -1 marks a missing vt or vn. Indices are checked against
                            // the elements read so far, so a face can refer only to earlier lines.
                            var key = (Index(indices[0], positions.Count),
                                indices.Length > 1 && indices[1].Length > 0 ? Index(indices[1], textureCoordinates.Count) : -1,
                                indices.Length > 2 && indices[2].Length > 0 ? Index(indices[2], fileNormals.Count) : -1);
                            if (!corners.TryGetValue(key, out var vertex))
                            {
                                vertex = vertices.Count;
                                corners[key] = vertex;
                                vertices.Add(positions[key.Item1]);
                                // A corner without vt or vn gets a zero uv or normal.
                                uvs.Add(key.Item2 >= 0 ? textureCoordinates[key.Item2] : default);
                                normals.Add(key.Item3 >= 0 ? fileNormals[key.Item3] : default);
                            }
                            face[i - 1] = vertex;
                        }
                        if (face.Length < 3) throw new FormatException("a face needs three corners");
                        // A fan from the first corner, each triangle wound the other way.
                        for (var i = 1; i + 1 < face.Length; i++)
                            submeshes[submeshes.Count - 1].AddRange(new[] { face[0], face[i + 1], face[i] });
                        break;
                }
            }
            catch (Exception error)
            {
                // Any error inside a line, from a missing field to a bad number or index, is
                // rethrown with the resource name, line number and line text.
                throw new InvalidDataException($"{resourceName} line {lineNumber} could not be read: {line} ({error.Message})", error);
            }
        }

        var mesh = new Mesh { name = resourceName };
        mesh.vertices = vertices.ToArray();
        mesh.uv = uvs.ToArray();
        // File normals are used as read, zero where absent; only the bounds are recalculated.
        mesh.normals = normals.ToArray();
        mesh.subMeshCount = submeshes.Count;
        for (var i = 0; i < submeshes.Count; i++) mesh.SetTriangles(submeshes[i].ToArray(), i);
        mesh.RecalculateBounds();
        return new LoadedMesh { Mesh = mesh, MaterialNames = materialNames.ToArray() };
    }

    private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>OBJ indices start at 1; a negative one counts back from the last element read.</summary>
    private static int Index(string text, int count)
    {
        var index = int.Parse(text, CultureInfo.InvariantCulture);
        // With 5 elements read, "1" gives 0, "-1" gives 4 and "0" gives -1, which throws.
        var result = index < 0 ? count + index : index - 1;
        if (result < 0 || result >= count) throw new FormatException("index " + text + " is out of range");
        return result;
    }
}
