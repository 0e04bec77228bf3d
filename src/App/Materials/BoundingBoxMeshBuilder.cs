using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BoundingBox = Valsafen.BoundingBox;

namespace App.Materials
{
    /// <summary>
    /// Builds a debug mesh of boxes: 8 corners and 12 triangles per box.
    /// </summary>
    internal static class BoundingBoxMeshBuilder
    {
        // Corner i has x from bit 0, y from bit 1, z from bit 2 (0 = min, 1 = max). Each face is
        // wound clockwise seen from outside, Unity's front face.
        private static readonly int[] CubeTriangles =
        {
            0, 2, 3, 0, 3, 1, // -z
            4, 5, 7, 4, 7, 6, // +z
            0, 4, 6, 0, 6, 2, // -x
            1, 3, 7, 1, 7, 5, // +x
            0, 1, 5, 0, 5, 4, // -y
            2, 6, 7, 2, 7, 3, // +y
        };

        /// <summary>
        /// merge makes one box around all the boxes; otherwise each box is kept. A positive
        /// inflate grows every box by that much on each side. No boxes give an empty mesh.
        /// </summary>
        public static Mesh BuildBoundingBoxesMesh(List<BoundingBox> boxes, bool merge, float inflate)
        {
            var mesh = new Mesh();
            if (boxes.Count == 0)
            {
                return mesh;
            }
            var shown = new List<BoundingBox>();
            if (merge)
            {
                BoundingBox all = boxes[0];
                foreach (BoundingBox box in boxes)
                {
                    all = new BoundingBox(Mathf.Min(all.minX, box.minX), Mathf.Min(all.minY, box.minY), Mathf.Min(all.minZ, box.minZ),
                        Mathf.Max(all.maxX, box.maxX), Mathf.Max(all.maxY, box.maxY), Mathf.Max(all.maxZ, box.maxZ));
                }
                shown.Add(all);
            }
            else
            {
                shown.AddRange(boxes);
            }

            float grow = inflate > 0f ? inflate : 0f;
            var vertices = new Vector3[shown.Count * 8];
            var triangles = new int[shown.Count * CubeTriangles.Length];
            for (int b = 0; b < shown.Count; b++)
            {
                BoundingBox box = shown[b];
                for (int corner = 0; corner < 8; corner++)
                {
                    vertices[b * 8 + corner] = new Vector3(
                        (corner & 1) == 0 ? box.minX - grow : box.maxX + grow,
                        (corner & 2) == 0 ? box.minY - grow : box.maxY + grow,
                        (corner & 4) == 0 ? box.minZ - grow : box.maxZ + grow);
                }
                for (int i = 0; i < CubeTriangles.Length; i++)
                {
                    triangles[b * CubeTriangles.Length + i] = b * 8 + CubeTriangles[i];
                }
            }
            if (vertices.Length > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
