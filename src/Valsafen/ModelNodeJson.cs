/*
 * Reads a model description from a stream, decompressing it first if asked, and returns a node
 * tree plus a table of materials. Parse does the work in the background and reads the whole text
 * as UTF-8. It then deserializes the same JSON twice, once as the node tree and once for its
 * materials map. Files older than version 0.0.3 get their surface areas and per-mesh triangle
 * counts filled in by walking the tree from the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Valsafen
{
    public class ModelNodeJson
    {
        public string version;
        public int normalMapType;

        public int glbParentNode = -1;
        public int skin = -1;
        public ModelNodeJson parent;
        public ModelNodeJson[] children;

        public BoundingBox boundingBox;
        public bool hasBoundingBoxOnly;

        public string[] geometry;
        public string[] material;
        public string[] colorMap;
        public string[] colorMapAlpha;
        public string[] normalMap;
        public string[] metRoughMap;
        public string[] emissiveMap;
        public string[] occlusionMap;

        public string[] diffuseMap;
        public string[] specularGlossinessMap;

        public string[] clearcoatMap;
        public string[] clearcoatRoughnessMap;
        public string[] clearcoatNormalMap;

        public int[] triangleCounts;
        public AnimationsJson animations;

        public double surfaceArea = 1;

        /// <summary>
        /// Compares major, then minor, then patch, and the first part that differs decides the
        /// result. For 0.0.2 against 0.0.3, x and y match and 2 &gt;= 3 fails, so it returns false.
        /// </summary>
        private static bool IsVersionAtLeast(Vector3Int version, Vector3Int minimum)
        {
            if (version.x != minimum.x)
            {
                return version.x > minimum.x;
            }
            if (version.y != minimum.y)
            {
                return version.y > minimum.y;
            }
            return version.z >= minimum.z;
        }

        private void DistributeSurfaceAreaToChildren()
        {
            if (geometry != null)
            {
                // Gives each mesh a made-up triangle count that drops by a factor of four per
                // index, which with integer division gives 50000, 12500, 3125, 781.
                triangleCounts = new int[geometry.Length];
                int triangleCount = 50000;
                for (int mesh = 0; mesh < triangleCounts.Length; mesh++)
                {
                    triangleCounts[mesh] = triangleCount;
                    triangleCount /= 4;
                }
            }

            if (children != null)
            {
                // Splits this node's area equally, so a node of area 10 with four children gives
                // each 2.5, and the split repeats down the tree.
                double surfaceAreaPerChild = surfaceArea / children.Length;
                foreach (ModelNodeJson child in children)
                {
                    child.surfaceArea = surfaceAreaPerChild;
                    child.DistributeSurfaceAreaToChildren();
                }
            }
        }

        public static async Task<Tuple<ModelNodeJson, Dictionary<string, XrgcMaterial>>> Parse(Stream stream,
            bool compressed, CancellationToken ct)
        {
            return await Utilities.RunInBackground<Tuple<ModelNodeJson, Dictionary<string, XrgcMaterial>>>(() =>
            {
                string json;
                if (compressed)
                {
                    using (MemoryStream decompressed = StreamDecompressor.Decompress(stream))
                    {
                        json = new StreamReader(decompressed, Encoding.UTF8).ReadToEnd();
                    }
                }
                else
                {
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        json = reader.ReadToEnd();
                    }
                }

                // Cancellation is checked only after the text is read, and returning null here
                // skips both deserializations.
                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                ModelNodeJson node = JsonSerialization.Deserialize<ModelNodeJson>(json);
                if (!IsVersionAtLeast(Utilities.ParseVersion(node.version), new Vector3Int(0, 0, 3)))
                {
                    node.surfaceArea = node.boundingBox.GetSurfaceArea();
                    node.DistributeSurfaceAreaToChildren();
                    // This is set after distributing, so the children keep their shares while the
                    // root ends with none.
                    node.surfaceArea = 0;
                }

                XrgcMaterialsJson materialsJson = JsonSerialization.Deserialize<XrgcMaterialsJson>(json);
                if (materialsJson != null && materialsJson.materials != null)
                {
                    foreach (XrgcMaterial xrgcMaterial in materialsJson.materials.Values)
                    {
                        // Every material is given the root node's normal map type, replacing any
                        // value it had.
                        xrgcMaterial.normalMapType = node.normalMapType;
                    }
                }

                return Tuple.Create(node, materialsJson.materials);
            }, ct);
        }
    }
}
