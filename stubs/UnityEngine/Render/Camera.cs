// Stand-in for the Unity engine: Camera (a perspective camera that renders nothing).
// Not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private static readonly List<Camera> s_Cameras = new List<Camera>();

        public Camera()
        {
            lock (s_Cameras)
            {
                s_Cameras.Add(this);
            }
        }

        public float fieldOfView { get; } = 60f;

        public float nearClipPlane { get; } = 0.3f;

        public float farClipPlane { get; } = 1000f;

        public int cullingMask { get; set; } = -1;

        /// <summary>
        /// The screen's aspect (width / height), 16:9 when the screen has no size.
        /// </summary>
        public float aspect
        {
            get { return Screen.width > 0 && Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f; }
        }

        /// <summary>
        /// World to camera space, which looks down -Z as in OpenGL.
        /// </summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; }
        }

        /// <summary>
        /// An OpenGL-style perspective projection from fieldOfView (vertical, degrees), aspect and
        /// the clip planes.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                float near = nearClipPlane;
                float far = farClipPlane;
                var m = new Matrix4x4();
                m.m00 = f / aspect;
                m.m11 = f;
                m.m22 = (far + near) / (near - far);
                m.m23 = 2f * far * near / (near - far);
                m.m32 = -1f;
                return m;
            }
        }

        /// <summary>
        /// The first live, enabled camera whose GameObject is active and tagged "MainCamera".
        /// </summary>
        public static Camera main
        {
            get
            {
                lock (s_Cameras)
                {
                    s_Cameras.RemoveAll(c => c == null);
                    foreach (Camera camera in s_Cameras)
                    {
                        if (camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera")
                        {
                            return camera;
                        }
                    }
                }
                return null;
            }
        }

        internal override void OnDestroyObject()
        {
            lock (s_Cameras)
            {
                s_Cameras.Remove(this);
            }
            base.OnDestroyObject();
        }
    }
}
