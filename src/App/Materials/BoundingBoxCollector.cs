using System;
using System.Buffers;
using System.Collections.Generic;
using BoundingBox = Valsafen.BoundingBox;

namespace App.Materials
{
    /// <summary>
    /// Growable list of boxes over ArrayPool arrays. It is a mutable struct, so pass it by ref;
    /// Dispose must run once to return the array.
    /// </summary>
    internal struct BoundingBoxCollector : IDisposable
    {
        private BoundingBox[] boxes;
        private int count;

        public static BoundingBoxCollector Create(int capacity)
        {
            return new BoundingBoxCollector
            {
                boxes = ArrayPool<BoundingBox>.Shared.Rent(capacity)
            };
        }

        public void Add(BoundingBox box)
        {
            if (count == boxes.Length)
            {
                BoundingBox[] larger = ArrayPool<BoundingBox>.Shared.Rent(boxes.Length * 2);
                Array.Copy(boxes, larger, count);
                ArrayPool<BoundingBox>.Shared.Return(boxes);
                boxes = larger;
            }
            boxes[count++] = box;
        }

        public List<BoundingBox> ToList()
        {
            var list = new List<BoundingBox>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(boxes[i]);
            }
            return list;
        }

        public void Dispose()
        {
            ArrayPool<BoundingBox>.Shared.Return(boxes);
            boxes = null;
        }
    }
}
