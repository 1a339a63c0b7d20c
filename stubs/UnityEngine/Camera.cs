// Stand-in for UnityEngine's Camera (Unity can't be had here): a plain holder with a real perspective projection on a 1920x1080 screen; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        private static readonly List<Camera> cameras = new List<Camera>();
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public Camera() { cameras.Add(this); }

        // The first enabled camera tagged MainCamera in the scene, else the first enabled camera found.
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => !c);
                Camera first = null;
                foreach (Camera c in cameras)
                {
                    if (!c.isActiveAndEnabled || !c.gameObject.scene.IsValid()) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    // Falling back to an untagged camera differs from Unity, whose Camera.main
                    // gives null when no enabled camera is tagged MainCamera.
                    if (first == null) first = c;
                }
                return first;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// A set aspect is ignored here, so aspect always follows the screen; in Unity it holds
        /// until ResetAspect.
        /// </summary>
        public float aspect { get => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; set { } }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            // Buffers are only listed, never executed; Unity runs them at their camera event.
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer); }

        // Nothing is drawn: rendering only raises onPreCull (the host may render the main camera each frame).
        public void Render() => onPreCull?.Invoke(this);

        private float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(0.5f + l.x / (2f * l.z * TanHalf * aspect), 0.5f + l.y / (2f * l.z * TanHalf), l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float x = (position.x - 0.5f) * 2f, y = (position.y - 0.5f) * 2f;
            var l = new Vector3(x * TanHalf * aspect * position.z, y * TanHalf * position.z, position.z);
            return transform.position + transform.rotation * l;
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 dir = (near - transform.position).normalized;
            return new Ray(near, dir);
        }
    }

}
