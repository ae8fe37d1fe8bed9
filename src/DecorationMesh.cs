/*
 * Builds and keeps one shared mesh of scattered quads. It is a 100 by 100 grid, and each cell gets
 * one quad placed at a random point inside it, one of four texture columns picked at random, and
 * its corner offsets copied into the second UV set. GenerateMesh fills m_mesh and DestroyMesh
 * frees it, so callers must run GenerateMesh before they read the field.
 */
using UnityEngine;
using ColossalFramework.Math;

public static class DecorationMesh {
    public static Mesh m_mesh;

    public static void GenerateMesh() {
        m_mesh = GenerateMesh(100);
    }

    public static void DestroyMesh() {
        if (m_mesh != null) {
            Object.Destroy(m_mesh);
            m_mesh = null;
        }
    }

    static Mesh GenerateMesh(int resolution) {
        int gridCellCount = resolution * resolution;
        // Each cell spans 256 texel units, so for resolution 100 the step is 1/25600 and the whole
        // grid maps onto 0..1 before the -0.5 shift centres it on the origin.
        float texelStep = 1f / (resolution << 8);

        Vector3[] vertices = new Vector3[gridCellCount * 4];
        Vector2[] uv0 = new Vector2[gridCellCount * 4];
        Vector2[] uv1 = new Vector2[gridCellCount * 4];
        int[] indices = new int[gridCellCount * 6];

        // The seed is the resolution, so every call with the same resolution lays out the same
        // pattern.
        Randomizer randomizer = new Randomizer(resolution);
        int vertexIndex = 0, elementIndex = 0;
        for (int y = 0; y < resolution; y++) {
            for (int x = 0; x < resolution; x++) {
                // The random part keeps each quad's centre between 32 and 224 of its cell's 256
                // units, away from the cell edges.
                int texelX = (x << 8) + randomizer.Int32(32, 224);
                int texelY = (y << 8) + randomizer.Int32(32, 224);
                int channel = randomizer.Int32(4u);

                Vector3 center = new Vector3(texelX * texelStep - 0.5f, 0f, texelY * texelStep - 0.5f);
                // Channel 0..3 picks a column of width 0.25 in the texture. Each quad's UVs then
                // cover a 0.25 by 0.25 tile, from u = channel*0.25 and v from 0 to 0.25.
                Vector2 tileUV = new Vector2(channel * 0.25f, 0f);

                // Corners are offset by ±0.5 in x and y around a centre that lies in the xz plane.
                // uv2 holds the same corner offsets so the shader can read them.
                vertices[vertexIndex] = center + new Vector3(-0.5f, -0.5f, 0f);
                uv0[vertexIndex] = tileUV + new Vector2(0f, 0f);
                uv1[vertexIndex] = new Vector2(-0.5f, -0.5f);
                vertexIndex++;

                vertices[vertexIndex] = center + new Vector3(-0.5f, 0.5f, 0f);
                uv0[vertexIndex] = tileUV + new Vector2(0f, 0.25f);
                uv1[vertexIndex] = new Vector2(-0.5f, 0.5f);
                vertexIndex++;

                vertices[vertexIndex] = center + new Vector3(0.5f, 0.5f, 0f);
                uv0[vertexIndex] = tileUV + new Vector2(0.25f, 0.25f);
                uv1[vertexIndex] = new Vector2(0.5f, 0.5f);
                vertexIndex++;

                vertices[vertexIndex] = center + new Vector3(0.5f, -0.5f, 0f);
                uv0[vertexIndex] = tileUV + new Vector2(0.25f, 0f);
                uv1[vertexIndex] = new Vector2(0.5f, -0.5f);
                vertexIndex++;

                // These are two triangles over the four corners just written, 0-1-3 and 3-1-2,
                // relative to the quad's first vertex.
                indices[elementIndex++] = vertexIndex - 4;
                indices[elementIndex++] = vertexIndex - 3;
                indices[elementIndex++] = vertexIndex - 1;
                indices[elementIndex++] = vertexIndex - 1;
                indices[elementIndex++] = vertexIndex - 3;
                indices[elementIndex++] = vertexIndex - 2;
            }
        }

        return new Mesh { vertices = vertices, uv = uv0, uv2 = uv1, triangles = indices };
    }
}
