using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// A bounding sphere in world space: its centre and radius.
    /// </summary>
    public struct AbsoluteBoundingBox
    {
        public Vector3 Center;
        public float Radius;
    }
}
