// Stand-in for Unity's navigation (UnityEngine.AI: NavMesh, NavMeshHit, NavMeshPath); engine stand-in, not the real engine.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public bool hit;
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<(float minX, float maxX, float minZ, float maxZ, float y)> floors = new List<(float, float, float, float, float)>();
        const float OnMesh = 0.5f;

        // Not Unity API: the walkable area of the level.
        public static void AddFloor(float minX, float maxX, float minZ, float maxZ, float y) => floors.Add((minX, maxX, minZ, maxZ, y));

        static bool Nearest(Vector3 p, out Vector3 best)
        {
            best = p;
            float bestD = float.MaxValue;
            foreach (var f in floors)
            {
                var q = new Vector3(Mathf.Clamp(p.x, f.minX, f.maxX), f.y, Mathf.Clamp(p.z, f.minZ, f.maxZ));
                float d = (q - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = q; }
            }
            return floors.Count > 0;
        }

        /// <summary>
        /// areaMask is ignored here, unlike Unity, which only samples the areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Nearest(sourcePosition, out var q)) return false;
            float d = Vector3.Distance(q, sourcePosition);
            if (d > maxDistance) return false;
            hit = new NavMeshHit { position = q, normal = Vector3.up, distance = d, hit = true };
            return true;
        }

        /// <summary>
        /// Unlike Unity, which routes over the baked mesh and around obstacles, this stub gives
        /// just two corners: the floor points nearest the source and the target, joined in a
        /// straight line. It also ignores areaMask.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            if (!Nearest(sourcePosition, out var a) || Vector3.Distance(a, sourcePosition) > OnMesh) return false;
            Nearest(targetPosition, out var b);
            path.status = Vector3.Distance(b, targetPosition) <= OnMesh ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            path.corners = new[] { a, b };
            return true;
        }
    }
}
