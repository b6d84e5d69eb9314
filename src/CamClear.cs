using UnityEngine;

namespace PainMod
{
    /// <summary>
    /// Keeps flying pieces out of the local gameplay camera. Each Need gives the world offset that
    /// moves a sphere or a box clear of the camera, zero when it already is, and whether the camera
    /// is inside it.
    /// </summary>
    public static class CamClear
    {
        /// <summary>
        /// The camera's position, false when there is no camera.
        /// </summary>
        public static bool CameraPos(out Vector3 pos)
        {
            Camera cam = Fx.Cam();
            pos = cam ? cam.transform.position : Vector3.zero;
            return cam;
        }

        /// <summary>
        /// Moves the sphere along the line from the camera through its centre until the camera is
        /// margin outside it, by at most maxPush.
        /// </summary>
        public static Vector3 Need(Vector3 centre, float radius, out bool inside, float margin = 0.6f, float maxPush = 20f)
        {
            inside = false;
            if (!CameraPos(out Vector3 cam)) return Vector3.zero;
            Vector3 d = centre - cam;
            float dist = d.magnitude;
            inside = dist < radius;
            float gap = radius + margin - dist;
            if (gap <= 0f) return Vector3.zero;
            // A centre on the camera itself goes straight ahead of it.
            Vector3 dir = dist > 1e-4f ? d / dist : Fx.Cam().transform.forward;
            return dir * Mathf.Min(gap, maxPush);
        }

        /// <summary>
        /// Moves the box along the world axis that needs the least travel until the camera is margin
        /// outside it.
        /// </summary>
        public static Vector3 NeedBounds(Bounds box, out bool inside, float margin)
        {
            inside = false;
            if (!CameraPos(out Vector3 cam)) return Vector3.zero;
            inside = box.Contains(cam);
            Vector3 d = cam - box.center;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            float[] reach = { box.extents.x, box.extents.y, box.extents.z };
            Vector3 push = Vector3.zero;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float off = Vector3.Dot(d, axes[i]);
                float gap = reach[i] + margin - Mathf.Abs(off);
                // Clear on any one axis is clear of the whole box.
                if (gap <= 0f) return Vector3.zero;
                // Away from the camera's side of the centre.
                if (gap < best) { best = gap; push = axes[i] * (off >= 0f ? -gap : gap); }
            }
            return push;
        }
    }
}
