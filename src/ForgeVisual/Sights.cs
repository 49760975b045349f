using System.Reflection;
using System.Security.Cryptography;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// Sights mounted on guns, each built from a model description, mesh and textures embedded in
/// this assembly, every file checked against the SHA-256 its description names. A sight may
/// replace named parts of the gun model, and moves the gun's sight socket to its look point.
internal static class Sights
{
    internal static GameObject? Attach(Transform root, GunSockets sockets, GunSightFit fit,
        Quaternion front, string name, out SightKind kind)
    {
        kind = GunSights.Kinds[fit.Sight];
        var model = Model(fit.Sight);
        if (model is null)
        {
            return null;
        }
        // The parts the sight replaces are removed first.
        foreach (var part in fit.Replace)
        {
            var node = Models.Find(root, part) ?? throw new InvalidDataException(
                $"The gun model {name} has no part {part} for its sight to replace.");
            // Destroy takes effect only at the end of the frame. Deactivating and detaching the
            // part first removes it from the model now.
            node.gameObject.SetActive(false);
            node.SetParent(null, false);
            UnityEngine.Object.Destroy(node.gameObject);
        }
        var sight = model.Spawn(root, "ForgeVisual.Sight." + fit.Sight);
        sight.transform.localPosition = new Vector3(fit.At.X, fit.At.Y, fit.At.Z);
        // This undoes the gun's front rotation, so the sight's own axes line up with the gun root.
        sight.transform.localRotation = Quaternion.Inverse(front);
        if (sockets.Sight == null) // a prefab that names no sight socket of its own
        {
            // The fallback socket lives under the root, so it moves with the gun.
            var fallback = new GameObject("SightLook").transform;
            fallback.SetParent(root, false);
            sockets.Sight = fallback;
        }
        // The sight must already be placed, because its look point is taken from sight space into
        // world space.
        sockets.Sight.position = sight.transform.TransformPoint(
            new Vector3(kind.Look.X, kind.Look.Y, kind.Look.Z));
        return sight;
    }

    private static ImportedModel Model(string id)
    {
        var descriptor = ImportedModelDescriptor.Parse(
            GunSights.Text(typeof(Sights).Assembly, $"ForgeVisual.Sights.{id}.model.json"),
            out var failure) ?? throw new InvalidDataException(
                $"ForgeVisual's sight {id} has a bad descriptor: {failure}.");
        var textures = new List<byte[]>();
        for (var index = 0; index < descriptor.Textures.Count; index++)
        {
            // Textures are named by index, for example "{id}.t0.png", then t1, and so on.
            textures.Add(Bytes($"{id}.t{index}.png", descriptor.Textures[index].Sha256));
        }
        return Built.Create(descriptor, Bytes($"{id}.forgemesh", descriptor.MeshSha256),
            textures).Model;
    }

    // The sight's embedded bytes, checked against the SHA-256 its descriptor names.
    private static byte[] Bytes(string file, string sha256)
    {
        using var stream = typeof(Sights).Assembly.GetManifestResourceStream(
            "ForgeVisual.Sights." + file) ?? throw new InvalidDataException(
                $"ForgeVisual is built without its sight file {file}.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var buffer = copy.ToArray();
        // Convert.ToHexString gives upper-case hex, so the comparison ignores case.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(buffer)), sha256,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"ForgeVisual's sight file {file} is not the one its descriptor names " +
                $"(SHA-256 {sha256[..8]}).");
        }
        return buffer;
    }

    private static readonly ImportedModels Built = new(0L, true);
}
