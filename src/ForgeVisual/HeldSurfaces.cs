using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The renderers that make up something held, each with its two material sets: the third-person set they
/// wear in the world and the first-person set. Switching between them needs no rebuild.
/// </summary>
public sealed class HeldSurfaces
{
    readonly (Renderer Renderer, Il2CppReferenceArray<Material> ThirdPerson, Il2CppReferenceArray<Material> FirstPerson)[] _surfaces;

    HeldSurfaces((Renderer Renderer, Il2CppReferenceArray<Material> ThirdPerson, Il2CppReferenceArray<Material> FirstPerson)[] surfaces)
        => _surfaces = surfaces;

    /// <summary>The drawn renderers under the given transforms, paired with their materials for both sets.</summary>
    public static HeldSurfaces Of(params Transform[] roots)
    {
        var surfaces = new List<(Renderer, Il2CppReferenceArray<Material>, Il2CppReferenceArray<Material>)>();
        foreach (Transform root in roots)
        {
            // Null roots are skipped, so a transform that may be absent can still be passed.
            if (root == null) continue;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!Models.IsMesh(renderer)) continue;
                // The third-person set is the array as it stood at this point. Show writes it
                // back, so later changes to the renderer's materials are overwritten.
                Il2CppReferenceArray<Material> third = renderer.sharedMaterials;
                var first = new Il2CppReferenceArray<Material>(third.Length);
                // This set has the same length and slot order as the third-person set, so sub-mesh
                // indices still match.
                for (int i = 0; i < third.Length; i++) first[i] = LitMaterial.FirstPerson(third[i]);
                surfaces.Add((renderer, third, first));
            }
        }
        return new HeldSurfaces(surfaces.ToArray());
    }

    public void Show(bool firstPerson)
    {
        foreach (var (renderer, third, first) in _surfaces)
        {
            if (renderer == null || renderer.WasCollected) continue;
            renderer.sharedMaterials = firstPerson ? first : third;
            // Third person always turns casting and receiving shadows on, whatever the renderer
            // had before Of.
            renderer.shadowCastingMode = firstPerson ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = !firstPerson;
        }
    }
}
