/*
 * Makes a display-only copy of a projectile prefab. It looks up the prefab by projectile type on
 * the current ProjectileManager, instantiates it under an inactive staging object, and strips
 * every component that isn't a transform, renderer, light or particle part. The copy is then
 * detached and activated at the given pose. Expected gaps return null with a short reason code,
 * while a copy that cannot be fully stripped throws.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ForgeCore;
using GameData;
using Gear;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppMesh = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3>;
using Il2CppUV = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector2>;
using Il2CppColors = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Color32>;
using Il2CppTriangles = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>;

namespace ForgeVisual;

/// <summary>One copied projectile visual.</summary>
public static class ProjectileLooks
{
    public static GameObject Copy(ProjectileType type, Vector3 origin, Quaternion rotation, bool needsSpeed,
        out float speed, out string reason)
    {
        // speed stays NaN unless needsSpeed is set, and reason stays empty on success.
        speed = float.NaN;
        reason = "";
        var manager = ProjectileManager.Current;
        if (manager == null)
        {
            reason = "manager-unavailable";
            return null;
        }
        var prefabs = manager.m_projectilePrefabs;
        if (prefabs == null)
        {
            reason = "prefab-table-unavailable";
            return null;
        }
        // The enum value is the index into the prefab table, so a type past the end is reported as
        // a reason instead of thrown.
        var index = (int)type;
        if (index < 0 || index >= prefabs.Length)
        {
            reason = "prefab-index-out-of-range";
            return null;
        }
        var prefab = prefabs[index];
        if (prefab == null)
        {
            reason = "prefab-missing";
            return null;
        }
        if (needsSpeed)
        {
            var targeting = prefab.GetComponent<ProjectileTargeting>();
            speed = targeting == null ? float.NaN : targeting.Speed;
            if (!float.IsFinite(speed))
            {
                reason = "native-speed-unavailable";
                return null;
            }
        }

        GameObject container = null;
        GameObject original = null;
        try
        {
            // The staging parent is inactive, so the copy stays inactive in the hierarchy while
            // its components are being removed.
            container = new GameObject();
            container.name = "ForgeProjectile.Staging";
            container.SetActive(false);
            original = UnityEngine.Object.Instantiate(prefab, container.transform);
            // Each pass destroys every non-presentation component it finds; passes repeat while a
            // pass removed something, up to four, and a pass that removes nothing ends the loop.
            for (var pass = 0; pass < 4; pass++)
            {
                var removed = false;
                foreach (var component in original.GetComponentsInChildren<Component>(true))
                {
                    if (component == null || Presentation(component))
                    {
                        continue;
                    }
                    UnityEngine.Object.DestroyImmediate(component);
                    removed = true;
                }
                if (!removed)
                {
                    break;
                }
            }
            // Anything still left after the passes makes the copy unusable; the throw lands in the
            // catch below, which destroys it.
            foreach (var component in original.GetComponentsInChildren<Component>(true))
            {
                if (component != null && !Presentation(component))
                {
                    throw new InvalidOperationException("projectile-visual-not-pure");
                }
            }
            original.name = "ForgeProjectile.Visual";
            original.transform.position = origin;
            original.transform.rotation = rotation;
            // Detaching keeps the world pose just set, and must happen before finally destroys the
            // staging object, which would otherwise take the copy with it.
            original.transform.SetParent(null, true);
            original.SetActive(true);
            return original;
        }
        catch
        {
            // On any failure the copy is destroyed and the exception rethrown; the staging object
            // is destroyed in every case.
            if (original != null)
            {
                UnityEngine.Object.Destroy(original);
            }
            throw;
        }
        finally
        {
            if (container != null)
            {
                UnityEngine.Object.Destroy(container);
            }
        }
    }

    /// <summary>
    /// The kept set: transforms, mesh filters and renderers, skinned renderers, LOD groups, lights,
    /// particle systems and their renderers, trails and lines.
    /// </summary>
    private static bool Presentation(Component component)
        => component.TryCast<Transform>() != null || component.TryCast<MeshFilter>() != null
            || component.TryCast<MeshRenderer>() != null || component.TryCast<SkinnedMeshRenderer>() != null
            || component.TryCast<LODGroup>() != null || component.TryCast<Light>() != null
            || component.TryCast<ParticleSystem>() != null || component.TryCast<ParticleSystemRenderer>() != null
            || component.TryCast<TrailRenderer>() != null || component.TryCast<LineRenderer>() != null;
}
