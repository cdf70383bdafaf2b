// Stand-in for the Unity engine's navigation (UnityEngine.AI). No navmesh is baked here, so
// every query finds nothing and an agent is never on a navmesh; callers take their fallbacks.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit { public Vector3 position; }

    public struct NavMeshQueryFilter { public int agentTypeID, areaMask; }

    public sealed class NavMeshPath { public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid; }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = default; return false; }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) { hit = default; return false; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) { path.status = NavMeshPathStatus.PathInvalid; return false; }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float radius, height, speed, acceleration, angularSpeed, stoppingDistance, baseOffset;
        public bool updatePosition = true, updateRotation = true, isStopped;
        public int agentTypeID, areaMask = NavMesh.AllAreas;
        public Vector3 nextPosition;
        public bool isOnNavMesh { get { return false; } }
        public bool pathPending { get { return false; } }
        public Vector3 desiredVelocity { get { return Vector3.zero; } }

        public bool SetDestination(Vector3 target) { return false; }
        /// <summary>
        /// Warp leaves the position unchanged in this stub, while Unity moves the agent when the
        /// point lies on a navmesh.
        /// </summary>
        public bool Warp(Vector3 newPosition) { return false; }
    }
}
