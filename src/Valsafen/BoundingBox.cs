using System;
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// An axis-aligned box in a model's local space, as stored in the model's configuration and
    /// mesh files. The default value is the empty box at the origin.
    /// </summary>
    [Serializable]
    public struct BoundingBox
    {
        public float minX;
        public float minY;
        public float minZ;
        public float maxX;
        public float maxY;
        public float maxZ;

        public BoundingBox(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            this.minX = minX;
            this.minY = minY;
            this.minZ = minZ;
            this.maxX = maxX;
            this.maxY = maxY;
            this.maxZ = maxZ;
        }

        /// <summary>
        /// Axis 0, 1, 2 = x, y, z.
        /// </summary>
        public float getMin(int axis)
        {
            switch (axis)
            {
                case 0: return minX;
                case 1: return minY;
                case 2: return minZ;
                default: throw new ArgumentOutOfRangeException(nameof(axis));
            }
        }

        public float getMax(int axis)
        {
            switch (axis)
            {
                case 0: return maxX;
                case 1: return maxY;
                case 2: return maxZ;
                default: throw new ArgumentOutOfRangeException(nameof(axis));
            }
        }

        /// <summary>
        /// The faces count as inside.
        /// </summary>
        public bool Contains(Vector3 point)
        {
            return point.x >= minX && point.x <= maxX &&
                   point.y >= minY && point.y <= maxY &&
                   point.z >= minZ && point.z <= maxZ;
        }

        /// <summary>
        /// The squared distance from the point to the nearest point of the box; 0 inside.
        /// </summary>
        public float SqrDistance(Vector3 point)
        {
            float dx = Math.Max(Math.Max(minX - point.x, 0f), point.x - maxX);
            float dy = Math.Max(Math.Max(minY - point.y, 0f), point.y - maxY);
            float dz = Math.Max(Math.Max(minZ - point.z, 0f), point.z - maxZ);
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// The distance from the point to the nearest point of the box; 0 inside.
        /// </summary>
        public float Distance(Vector3 point)
        {
            return (float)Math.Sqrt(SqrDistance(point));
        }

        public float DistanceToCentre(Vector3 point)
        {
            return Vector3.Distance(GetCentre(), point);
        }

        public Vector3 GetCentre()
        {
            return new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f);
        }

        public Vector3 GetDimensions()
        {
            return new Vector3(maxX - minX, maxY - minY, maxZ - minZ);
        }

        public Bounds ToUnityBounds()
        {
            return new Bounds(GetCentre(), GetDimensions());
        }

        /// <summary>
        /// 2(wh + hd + wd).
        /// </summary>
        public double GetSurfaceArea()
        {
            double w = (double)maxX - minX;
            double h = (double)maxY - minY;
            double d = (double)maxZ - minZ;
            return 2.0 * (w * h + h * d + w * d);
        }
    }
}
