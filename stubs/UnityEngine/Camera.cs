// Stand-in for the Unity engine's Camera: real perspective and orthographic projection over Screen's size, nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public Rect rect = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask = -1;
        public float depth;
        float? aspectSet;

        float W { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        float H { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public Rect pixelRect { get { return new Rect(rect.x * W, rect.y * H, rect.width * W, rect.height * H); } }
        public int pixelWidth { get { return (int)pixelRect.width; } }
        public int pixelHeight { get { return (int)pixelRect.height; } }

        public float aspect
        {
            get { return aspectSet ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); }
            set { aspectSet = value; }
        }

        // Half the height of the view at distance d in front of the camera.
        float HalfHeight(float d) { return orthographic ? orthographicSize : d * (float)Math.Tan(fieldOfView * Math.PI / 360.0); }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hh = HalfHeight(l.z);
            return new Vector3(0.5f + l.x / (2f * hh * aspect), 0.5f + l.y / (2f * hh), l.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hh = HalfHeight(position.z);
            return transform.position + transform.rotation * new Vector3((position.x - 0.5f) * 2f * hh * aspect, (position.y - 0.5f) * 2f * hh, position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) { return ViewportToScreenPoint(WorldToViewportPoint(position)); }
        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 o = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 d = orthographic ? transform.rotation * Vector3.forward : o - transform.position;
            return new Ray(o, d.normalized);
        }

        public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewportPoint(position)); }
    }
}
