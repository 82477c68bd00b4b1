/*
 * Reads one binary mesh file from the directory in Dir and builds a Unity Mesh from it. The file
 * starts with a four-character tag and the vertex and index counts. Then come all positions, all
 * normals, all UVs and all triangle indices, each block complete before the next, so the read
 * order must match. Dir has to be set before LoadMesh runs, and PieceLook reads its textures from
 * the same directory. A missing file or a wrong tag logs an error and returns null instead of a
 * mesh.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvlaLio
{
    // Loads the .mesh files that convert.py writes.
    internal static class Assets
    {
        internal static string Dir;

        internal static Mesh LoadMesh(string name, float size = 1f)
        {
            string path = Path.Combine(Dir, name + ".mesh");
            if (!File.Exists(path))
            {
                Plugin.Log.LogError("Missing " + path);
                return null;
            }
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(reader.ReadChars(4)) != "PTM1")
                {
                    Plugin.Log.LogError(path + " isn't a model file from convert.py.");
                    return null;
                }
                int vertexCount = reader.ReadInt32();
                int indexCount = reader.ReadInt32();

                Vector3[] vertices = new Vector3[vertexCount];
                Vector3[] normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount];
                int[] triangles = new int[indexCount];

                // Only positions are scaled; for example, size 1.5 turns (1, 0, 2) into (1.5, 0,
                // 3), while normals and UVs are read unchanged.
                for (int i = 0; i < vertexCount; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) * size;
                for (int i = 0; i < vertexCount; i++) normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                for (int i = 0; i < vertexCount; i++) uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                for (int i = 0; i < indexCount; i++) triangles[i] = reader.ReadInt32();

                Mesh mesh = new Mesh { name = "potato_" + name };
                // The format is chosen before any vertices or triangles are assigned, because the
                // default 16-bit indices can't address vertices beyond 65535.
                if (vertexCount > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.triangles = triangles;
                // Tangents are derived from the normals and UVs, so those must already be set.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
