// Stand-in for Unity's AI.NavMeshPath, written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.AI;

public class NavMeshPath : Il2CppSystem.Object
{
    private Vector3[] _corners = new Vector3[0];

    public NavMeshPath(nint pointer) : base(pointer)
    {
    }

    public NavMeshPath() : base(0)
    {
    }

    public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

    /// <summary>Copies the corners into results, as many as fit; the count copied.</summary>
    public int GetCornersNonAlloc(Il2CppStructArray<Vector3> results)
    {
        var count = Math.Min(_corners.Length, results.Length);
        for (var i = 0; i < count; i++)
            results[i] = _corners[i];
        return count;
    }

    internal void Set(Vector3[] corners, NavMeshPathStatus pathStatus)
    {
        _corners = corners;
        status = pathStatus;
    }
}

public enum NavMeshPathStatus
{
    PathComplete = 0,
    PathPartial = 1,
    PathInvalid = 2,
}
