using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Reflection;

namespace ForgeVisual;

/// <summary>The built-in sights by id, each embedded as ForgeVisual.Sights.{id}.model.json,
/// .forgemesh and .t{n}.png.</summary>
public static class GunSights
{
    public static readonly IReadOnlyDictionary<string, SightKind> Kinds = new Dictionary<string, SightKind>
    {
        // A red-dot sight at 1×, looked through 4 cm above its base.
        ["reflex"] = new SightKind(1f, new Vector3(0f, 0.04f, 0f)),
    };

    /// <summary>An embedded text file of the assembly.</summary>
    internal static string Text(Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException($"ForgeVisual is built without its sight file {resource}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
