/*
 * Checks, then moves, the skinned renderers under a part from a source skeleton onto target bones.
 * Each renderer's bones are mapped by native pointer, and each bind pose, turned into a placement
 * in source space, is compared with the target bone's rest matrix. Any missing piece or any error
 * over the tolerance returns a short failure code and leaves every renderer as it was. Only when
 * all renderers pass does the caller's mesh factory get the new bindposes and the renderers get
 * their new bones and root. BindRest gives the rest table, and WithBindposes is a mesh copy that
 * can serve as the factory.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

/// Moves a source skin onto a target skeleton: each source bone's bind pose is checked against
/// its mapped target bone's rest within a tolerance, and only when every bone passes are the
/// renderers rebound. An il2cpp transform compares by native pointer only, so the caller keeps
/// one explicit dictionary key per bone rather than trusting a wrapper object as a dictionary
/// identity.
public readonly record struct SkinRebindResult(
    int Renderers,
    int Bones,
    float PositionError,
    float BasisError);

public static class SkinRebind
{
    /// <summary>
    /// Returns null on success, or the first failure code; on failure the result stays default.
    /// </summary>
    public static string? Rebind(Transform part, Transform source,
        IReadOnlyDictionary<nint, Matrix4x4> targetRest,
        IReadOnlyDictionary<nint, Transform> bones, float tolerance,
        Func<int, Mesh, Matrix4x4[], Mesh> meshFor, out SkinRebindResult result)
    {
        result = default;
        var prepared =
            new List<(SkinnedMeshRenderer Renderer, Transform[] Bones, Matrix4x4[] Binds,
                Transform? Root)>();
        var worstPosition = 0f;
        var worstBasis = 0f;
        var rebound = 0;
        foreach (var renderer in part.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var mesh = renderer == null ? null : renderer.sharedMesh;
            if (mesh == null)
            {
                return "deform-mesh-missing";
            }
            // A non-null mesh means the renderer is non-null here.
            var sourceBones = renderer!.bones;
            var binds = mesh.bindposes;
            if (sourceBones is null || binds is null || binds.Length != sourceBones.Length)
            {
                return "deform-bindpose-mismatch:" + renderer.name;
            }
            // toSource carries renderer space into the source's local space, toTarget into the
            // part's local space.
            var toSource = source.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            var toTarget = part.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            Transform[] rebuilt = new Transform[sourceBones.Length];
            var rebuiltBinds = new Matrix4x4[sourceBones.Length];
            for (var index = 0; index < sourceBones.Length; index++)
            {
                var sourceBone = sourceBones[index];
                if (sourceBone == null)
                {
                    // A null bone slot keeps its old bindpose, stays null among the new bones, and
                    // is not counted.
                    rebuiltBinds[index] = binds[index];
                    continue;
                }
                if (!bones.TryGetValue(sourceBone.Pointer, out var target))
                {
                    return "deform-bone-unmapped:" + sourceBone.name;
                }
                if (!targetRest.TryGetValue(target.Pointer, out var targetBind))
                {
                    return "deform-target-bind-missing:" + target.name;
                }
                // The inverse bind pose places the bone in renderer space; toSource then gives its
                // bind placement in source space, the same frame as the target rest.
                var recomputed = toSource * binds[index].inverse;
                // The worst values are running maxima over every bone of every renderer. With
                // tolerance 0.01, a translation column of (0, 1, 0) against a rest of (0, 1.02, 0)
                // gives 0.02 and fails at that bone.
                worstPosition = Math.Max(worstPosition,
                    (Column(recomputed) - Column(targetBind)).magnitude);
                worstBasis = Math.Max(worstBasis, Basis(recomputed, targetBind));
                if (worstPosition > tolerance || worstBasis > tolerance)
                {
                    return "deform-pose-mismatch:" + sourceBone.name;
                }
                rebuilt[index] = target;
                // The new bind pose carries renderer space, through the part's frame, into the
                // target bone's rest space.
                rebuiltBinds[index] = targetBind.inverse * toTarget;
                rebound++;
            }
            // A root bone missing from the map gives null, and the renderer's existing root is
            // then kept.
            Transform? root = renderer.rootBone == null ? null :
                bones.TryGetValue(renderer.rootBone.Pointer, out var mappedRoot)
                    ? mappedRoot : null;
            prepared.Add((renderer, rebuilt, rebuiltBinds, root));
        }
        if (prepared.Count == 0)
        {
            return "deform-no-renderer";
        }
        // Renderers are rebound only after every bone has passed.
        for (var index = 0; index < prepared.Count; index++)
        {
            var entry = prepared[index];
            // The factory gets the renderer's position in the prepared list, its current mesh and
            // the new bindposes.
            entry.Renderer.sharedMesh = meshFor(index, entry.Renderer.sharedMesh, entry.Binds);
            entry.Renderer.bones = new Il2CppReferenceArray<Transform>(entry.Bones);
            if (entry.Root != null)
            {
                entry.Renderer.rootBone = entry.Root;
            }
        }
        result = new SkinRebindResult(prepared.Count, rebound, worstPosition, worstBasis);
        return null;
    }

    public static Dictionary<nint, Matrix4x4> BindRest(Transform root) =>
        BodyConvert.BindRest(root, root);

    public static Mesh WithBindposes(Mesh mesh, Matrix4x4[] binds)
    {
        var rebuilt = UnityEngine.Object.Instantiate(mesh);
        rebuilt.name = mesh.name + " (Forge skin)";
        // The managed array is wrapped so it can be assigned to the il2cpp bindposes property.
        rebuilt.bindposes = new Il2CppStructArray<Matrix4x4>(binds);
        return rebuilt;
    }

    private static Vector3 Column(Matrix4x4 matrix) =>
        new(matrix.m03, matrix.m13, matrix.m23);

    /// <summary>
    /// The largest absolute difference over the upper-left 3 by 3 entries, which holds rotation and
    /// scale but not translation.
    /// </summary>
    private static float Basis(Matrix4x4 a, Matrix4x4 b)
    {
        var worst = 0f;
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                worst = Math.Max(worst, Mathf.Abs(a[row, column] - b[row, column]));
            }
        }
        return worst;
    }
}
