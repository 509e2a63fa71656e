// Stand-in for the Unity engine: UnityEngine.Camera with real projection math (it renders nothing); TransparencySortMode.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum TransparencySortMode
    {
        Default = 0,
        Perspective = 1,
        Orthographic = 2,
        CustomAxis = 3
    }

    public sealed class Camera : Behaviour
    {
        private Rect m_Rect = new Rect(0f, 0f, 1f, 1f);
        private Matrix4x4? m_ProjectionMatrix;
        private Matrix4x4? m_WorldToCameraMatrix;

        public Camera()
        {
            fieldOfView = 60f;
            nearClipPlane = 0.3f;
            farClipPlane = 1000f;
            orthographicSize = 5f;
        }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Object obj in Engine.FindLiveObjects(typeof(Camera)))
                {
                    Camera camera = (Camera)obj;
                    if (camera.enabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public float fieldOfView { get; set; }

        public float nearClipPlane { get; set; }

        public float farClipPlane { get; set; }

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; }

        public RenderTexture targetTexture { get; set; }

        public TransparencySortMode transparencySortMode { get; set; }

        public Rect rect
        {
            get { return m_Rect; }
            set { m_Rect = value; }
        }

        public Rect pixelRect
        {
            get
            {
                float width = targetTexture != null ? targetTexture.width : Screen.width;
                float height = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(m_Rect.x * width, m_Rect.y * height, m_Rect.width * width, m_Rect.height * height);
            }
            set
            {
                float width = targetTexture != null ? targetTexture.width : Screen.width;
                float height = targetTexture != null ? targetTexture.height : Screen.height;
                m_Rect = new Rect(value.x / width, value.y / height, value.width / width, value.height / height);
            }
        }

        public int pixelWidth
        {
            get { return (int)pixelRect.width; }
        }

        public int pixelHeight
        {
            get { return (int)pixelRect.height; }
        }

        public float aspect
        {
            get
            {
                Rect r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_ProjectionMatrix.HasValue)
                {
                    return m_ProjectionMatrix.Value;
                }
                if (orthographic)
                {
                    float h = orthographicSize;
                    float w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set { m_ProjectionMatrix = value; }
        }

        /// <summary>
        /// In this stub the getter returns projectionMatrix and the setter overwrites
        /// projectionMatrix, unlike Unity, which keeps the non-jittered matrix apart so that a
        /// jittered projectionMatrix set beside it is not replaced.
        /// </summary>
        public Matrix4x4 nonJitteredProjectionMatrix
        {
            get { return projectionMatrix; }
            set { projectionMatrix = value; }
        }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_WorldToCameraMatrix.HasValue)
                {
                    return m_WorldToCameraMatrix.Value;
                }
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
            set { m_WorldToCameraMatrix = value; }
        }

        public Matrix4x4 cameraToWorldMatrix
        {
            get { return worldToCameraMatrix.inverse; }
        }

        /// <summary>Draws nothing: the stand-in has no renderer.</summary>
        public void Render()
        {
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w != 0f ? clip.w : 1f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Matrix4x4 inverse = (projectionMatrix * worldToCameraMatrix).inverse;
            float ndcX = position.x * 2f - 1f;
            float ndcY = position.y * 2f - 1f;
            Vector3 near = inverse.MultiplyPoint(new Vector3(ndcX, ndcY, -1f));
            Vector3 far = inverse.MultiplyPoint(new Vector3(ndcX, ndcY, 1f));
            Vector3 direction = far - near;
            Vector3 forward = transform.forward;
            float along = Vector3.Dot(direction, forward);
            if (Mathf.Approximately(along, 0f))
            {
                return near;
            }
            float nearDepth = Vector3.Dot(near - transform.position, forward);
            return near + direction * ((position.z - nearDepth) / along);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            Rect r = pixelRect;
            return new Vector3(r.x + viewport.x * r.width, r.y + viewport.y * r.height, viewport.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(pos.x, pos.y, farClipPlane));
            return new Ray(near, far - near);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return ViewportPointToRay(ScreenToViewportPoint(pos));
        }
    }
}
