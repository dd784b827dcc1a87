using UnityEngine;

namespace SoulOut
{
    /// <summary>
    /// A player without the mod places the ghost at target centre - DirectionFromLook(look) * zoom
    /// + 0.5 up. This turns a wanted ghost position into that look and zoom.
    /// </summary>
    public static class GhostPositionCodec
    {
        public struct GhostEncoding
        {
            public Vector2 LookValues;
            public float Zoom;
        }

        static readonly Vector3 Lift = Vector3.up * 0.5f;

        static bool IsFinite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

        public static bool IsFinite(Vector3 v) { return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z); }

        /// <summary>
        /// look.x is the yaw in degrees, 0 along +z and turning toward +x; look.y the pitch in
        /// degrees, up positive.
        /// </summary>
        public static Vector3 DirectionFromLook(Vector2 look)
        {
            float yaw = look.x * Mathf.Deg2Rad, pitch = look.y * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));
        }

        // The inverse of DirectionFromLook, as (yaw, pitch, 0) like the game's converter.
        public static Vector3 DirectionToLook(Vector3 dir)
        {
            dir = dir.normalized;
            return new Vector3(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg, 0f);
        }

        /// <summary>
        /// The unit direction from the goal toward the point 0.5 above the target centre. Coinciding
        /// points leave no direction.
        /// </summary>
        public static bool TrySolveDirection(Vector3 targetCenter, Vector3 goal, out Vector3 dir)
        {
            dir = Vector3.zero;
            if (!IsFinite(targetCenter) || !IsFinite(goal)) return false;
            Vector3 d = targetCenter + Lift - goal;
            if (d.sqrMagnitude < 1e-8f) return false;
            dir = d / d.magnitude;
            return true;
        }

        /// <summary>
        /// With a last look, the yaw moves by whole turns to lie nearest it, so peers easing toward
        /// the new look don't spin the long way round.
        /// </summary>
        public static bool TryEncodeLook(Vector3 targetCenter, Vector3 goal, Vector2 look, bool hasLast, Vector2 last, out GhostEncoding encoding)
        {
            encoding = default(GhostEncoding);
            if (!IsFinite(targetCenter) || !IsFinite(goal) || !IsFinite(new Vector3(look.x, look.y, hasLast ? last.x : 0f))) return false;
            if (hasLast) look.x += Mathf.Round((last.x - look.x) / 360f) * 360f;
            encoding.LookValues = look;
            // The zoom that brings the decoded point nearest the goal along the look's direction.
            encoding.Zoom = Vector3.Dot(targetCenter + Lift - goal, DirectionFromLook(look));
            return true;
        }
    }
}
