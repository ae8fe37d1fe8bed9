using System.Linq;
using System;
using UnityEngine;

public static class RuntimeMeshUtils
{

    // Transforms mesh
    public static void TransformMesh(Mesh source, Mesh dest, Matrix4x4 trans)
    {
        // These properties return arrays that are edited locally, so source and dest may be the
        // same mesh.
        Vector3[] vertices = source.vertices;
        Vector3[] normals = source.normals;
        Color[] colors = source.colors;
        Vector2[] uv = source.uv;
        Vector4[] tangents = source.tangents;
        int[] indices = source.triangles;

        for (int i = 0; i < vertices.Length; ++i)
            vertices[i] = trans.MultiplyPoint(vertices[i]);

        // Normals use the inverse-transpose so they stay perpendicular to surfaces under
        // non-uniform scale; this clears its translation and projection parts so only the 3x3 part
        // remains.
        Matrix4x4 trans2 = trans.inverse;
        trans2.m30 = 0f; // no translation
        trans2.m31 = 0f;
        trans2.m32 = 0f;
        trans2.m33 = 1f;
        trans2.m23 = 0f; // no depth warping
        trans2.m13 = 0f;
        trans2.m03 = 0f;
        trans2 = trans2.transpose;

        for (int i = 0; i < normals.Length; ++i)
        {
            normals[i] = trans2.MultiplyVector(normals[i]);
            // The transformed normal can change length, so it is rescaled to unit length.
            normals[i].Normalize();
        }

        for (int i = 0; i < tangents.Length; ++i)
        {
            Vector3 t = trans.MultiplyVector(new Vector3(tangents[i].x, tangents[i].y, tangents[i].z)).normalized;
            tangents[i] = new Vector4(t.x, t.y, t.z, tangents[i].w);
        }

        // Clearing first lets the new vertex count be set without the old triangles pointing past
        // its end.
        dest.Clear();
        dest.vertices = vertices;
        dest.normals =  normals;
        dest.colors =   colors;
        dest.uv =       uv;
        dest.tangents = tangents;
        dest.triangles = indices;
    }

    // Creates a deep copy of a mesh
    public static Mesh CopyMesh(Mesh mesh)
    {
        return new Mesh
        {
            name =      mesh.name,
            vertices =  mesh.vertices,
            normals =   mesh.normals,
            colors =    mesh.colors,
            uv =        mesh.uv,
            tangents =  mesh.tangents,
            triangles = mesh.triangles
        };
    }

    // Unsets and copies everithing from source, designed to be used with meshes from the original prefab, where only the mesh data has changed
    public static void ResetMesh(Mesh source, Mesh dest) // copies only mesh data, not materials
    {
        dest.name = source.name;
        dest.vertices = source.vertices;
        dest.normals = source.normals;
        dest.colors = source.colors;
        dest.uv = source.uv;
        dest.tangents = source.tangents;
        // Triangles go last so their indices are checked against the new vertices.
        dest.triangles = source.triangles;
    }

    // Assumes that the pivot point is at the world origin and calculates the necessary offset to set the middle of the bounding box on the pivot
    public static Vector3 CalculatePivotOffset(Mesh source)
    {
        Vector3[] vertices = source.vertices;

        // Calculate bounding box
        float minY = float.PositiveInfinity;
        float minX = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float minZ = float.PositiveInfinity;
        float maxZ = float.NegativeInfinity;
        for (int i = 0; i < vertices.Length; ++i)
        {
            if (vertices[i].y < minY) minY = vertices[i].y;
            if (vertices[i].x < minX) minX = vertices[i].x;
            if (vertices[i].x > maxX) maxX = vertices[i].x;
            if (vertices[i].z < minZ) minZ = vertices[i].z;
            if (vertices[i].z > maxZ) maxZ = vertices[i].z;
        }
        // Centres X and Z and puts the lowest point at y=0. For example, x in [-1,3] with minY 0.5
        // gives -1 for x and -0.5 for y.
        return new Vector3(-(minX + maxX) / 2, -minY, -(minZ + maxZ) / 2);
    }

    // Rotates the mesh and fixes the pivot point
    public static void ProcessMeshTransform(Mesh source, Mesh dest, Vector3 scale, bool adjustPivot, Vector3 rotation)
    {
        // Apply rotation
        TransformMesh(source, dest, Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(rotation), Vector3.one));

        // Find offset
        Vector3 pivotOffset = Vector3.zero;
        // The offset is found on the unscaled mesh, and TRS applies translation after scaling, so
        // it is scaled here too. For example, minY -2 with scale 3 gives a y offset of 6.
        if (adjustPivot) pivotOffset = Vector3.Scale(CalculatePivotOffset(dest), scale);

        // Apply scale and pivot fixing offset
        TransformMesh(dest, dest, Matrix4x4.TRS(pivotOffset, Quaternion.identity, scale));

        return;
    }
}
