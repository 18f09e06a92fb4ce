/*
 * Builds the keyboard's look and its map dot in code and keeps them in four static properties for
 * the prefab. Build adds one board box and a 5 by 14 grid of key boxes through AddBox into shared
 * vertex, normal and index lists, then makes one mesh of them; BuildDisc makes the dot as a
 * triangle fan. The properties stay null until Build has run, and any later call to Build returns
 * at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvilTimKeyboard
{
    /// <summary>
    /// The keyboard's look, built once in code before the prefab.
    ///
    /// The board stands upright on its bottom edge at the origin, Width wide and Height tall,
    /// with rows of keys on its face (+Z). The map dot is a flat disc seen from above.
    /// </summary>
    internal static class KeyboardModel
    {
        public const float Width = 1.9f;
        /// <summary>Height of the board, bottom edge to top edge.</summary>
        public const float Height = 0.95f;
        private const float BoardDepth = 0.12f;
        private const float KeyDepth = 0.06f;
        private const int KeyRows = 5;
        private const int KeysPerRow = 14;
        private const float Margin = 0.08f;
        private const float KeyGap = 0.02f;
        private const float MapDotRadius = 0.6f;
        private const int MapDotSegments = 16;

        /// <summary>The shader colour property of the lit material, written by the tint.</summary>
        public static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int UnlitColorId = Shader.PropertyToID("_UnlitColor");

        /// <summary>
        /// The six outward directions of a box; AddBox emits one four-vertex face for each entry,
        /// so every box is 24 vertices and 12 triangles.
        /// </summary>
        private static readonly Vector3[] FaceNormals =
        {
            new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f),
            new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f),
        };

        public static Mesh KeyboardMesh { get; private set; }
        public static Material KeyboardMaterial { get; private set; }
        public static Mesh MapDotMesh { get; private set; }
        public static Material MapDotMaterial { get; private set; }

        public static void Build()
        {
            // Only KeyboardMesh is checked, so a second call keeps every asset from the first.
            if (KeyboardMesh != null) return;

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();

            // The board's centre sits half its height up, which puts its bottom edge at y = 0.
            AddBox(vertices, normals, triangles, new Vector3(0f, Height * 0.5f, 0f), new Vector3(Width, Height, BoardDepth));

            // The keys share the face inside the margin: keyWidth = (1.9 - 0.16) / 14 ≈ 0.124 and
            // keyHeight = (0.95 - 0.16) / 5 = 0.158; each key is its cell less KeyGap, which
            // leaves 0.02 between neighbours.
            float keyWidth = (Width - 2f * Margin) / KeysPerRow;
            float keyHeight = (Height - 2f * Margin) / KeyRows;
            var keySize = new Vector3(keyWidth - KeyGap, keyHeight - KeyGap, KeyDepth);
            for (int row = 0; row < KeyRows; row++)
            {
                for (int column = 0; column < KeysPerRow; column++)
                {
                    // Row 0 is the bottom row, its centres at y = 0.08 + 0.079 ≈ 0.159. The z of
                    // (0.12 + 0.06) / 2 = 0.09 makes a key span z 0.06 to 0.12, so its back face
                    // lies on the board's front face and it sticks out by KeyDepth.
                    var center = new Vector3(
                        -Width * 0.5f + Margin + (column + 0.5f) * keyWidth,
                        Margin + (row + 0.5f) * keyHeight,
                        (BoardDepth + KeyDepth) * 0.5f);
                    AddBox(vertices, normals, triangles, center, keySize);
                }
            }

            // The vertices are assigned before the triangles, in the order written, because Unity
            // rejects triangle indices beyond the current vertex count. The 71 boxes make 71 × 24
            // = 1704 vertices, well under the 65535 of the default 16-bit index format.
            KeyboardMesh = new Mesh
            {
                name = "EvilTimKeyboard",
                hideFlags = HideFlags.HideAndDontSave,
                vertices = vertices.ToArray(),
                normals = normals.ToArray(),
                triangles = triangles.ToArray(),
            };

            // HideAndDontSave keeps these assets out of the hierarchy and from being unloaded with
            // scenes. The lit colour starts white, so a tint written under BaseColorId shows as
            // its own colour.
            KeyboardMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "EvilTimKeyboard", hideFlags = HideFlags.HideAndDontSave };
            KeyboardMaterial.SetColor(BaseColorId, Color.white);

            MapDotMesh = BuildDisc();
            MapDotMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "EvilTimKeyboardMapDot", hideFlags = HideFlags.HideAndDontSave };
            // The dot uses HDRP's Unlit shader, whose colour property is _UnlitColor, not
            // _BaseColor.
            MapDotMaterial.SetColor(UnlitColorId, Color.red);
        }

        /// <summary>
        /// A box of six flat faces, four vertices each. Each face winds clockwise as seen from
        /// outside, so it faces its normal.
        /// </summary>
        private static void AddBox(List<Vector3> vertices, List<Vector3> normals, List<int> triangles, Vector3 center, Vector3 size)
        {
            Vector3 half = size * 0.5f;
            foreach (Vector3 normal in FaceNormals)
            {
                // The top and bottom faces use forward as their in-plane up, because their normal
                // is parallel to world up and the cross product would be zero.
                Vector3 up = normal.y != 0f ? Vector3.forward : Vector3.up;
                // The side is normal × up; for the +Z face, (0,0,1) × (0,1,0) = (-1,0,0), so its
                // side points toward -X.
                Vector3 side = Vector3.Cross(normal, up);
                Vector3 faceCenter = center + Vector3.Scale(normal, half);
                // normal, side and up are unit axis vectors, so scaling by half keeps only the
                // box's half-size along that axis.
                Vector3 du = Vector3.Scale(side, half);
                Vector3 dv = Vector3.Scale(up, half);

                // first is where this face's vertices begin in the shared list, which already
                // holds every earlier box, so the indices below are offset to point at this face.
                int first = vertices.Count;
                vertices.Add(faceCenter - du - dv);
                vertices.Add(faceCenter - du + dv);
                vertices.Add(faceCenter + du + dv);
                vertices.Add(faceCenter + du - dv);
                for (int i = 0; i < 4; i++) normals.Add(normal);
                // The two triangles (0,1,2) and (0,2,3) split the quad along its 0-2 diagonal, and
                // both keep the corner order above.
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
        }

        /// <summary>A flat disc facing up, wound clockwise as seen from above.</summary>
        private static Mesh BuildDisc()
        {
            // Vertex 0 is the centre and is left at the origin; the ring fills indices 1 to 16.
            var vertices = new Vector3[MapDotSegments + 1];
            var normals = new Vector3[MapDotSegments + 1];
            var triangles = new int[MapDotSegments * 3];
            normals[0] = Vector3.up;
            for (int i = 0; i < MapDotSegments; i++)
            {
                float angle = 2f * Mathf.PI * i / MapDotSegments;
                // Negating the sine sends the ring from +X toward -Z as the angle grows, which
                // runs clockwise seen from above; Unity treats that winding as front-facing.
                vertices[i + 1] = new Vector3(Mathf.Cos(angle) * MapDotRadius, 0f, -Mathf.Sin(angle) * MapDotRadius);
                normals[i + 1] = Vector3.up;
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = i + 1;
                // The modulo closes the fan: for i = 15 the last triangle joins vertex 16 back to
                // vertex 1.
                triangles[i * 3 + 2] = (i + 1) % MapDotSegments + 1;
            }

            return new Mesh
            {
                name = "EvilTimKeyboardMapDot",
                hideFlags = HideFlags.HideAndDontSave,
                vertices = vertices,
                normals = normals,
                triangles = triangles,
            };
        }
    }
}
