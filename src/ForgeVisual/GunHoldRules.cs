using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using ForgeCore;

namespace ForgeVisual;

/// <summary>
/// The numbers a gun model is held by, read out of ForgeVisual's Data/gun-hold.json: the hold
/// presets a grip table may name, the offset of the hip pose, how far an arm reaches, the range of
/// the game's own gun lengths, the scale a model is shown at, where the left palm touches the gun
/// from the wrist, and the aiming field of view of a sight at 1× together with the change to the
/// hip item FOV.
/// </summary>
public sealed class GunHoldRules
{
    private static readonly string[] Known =
        { "presets", "hold", "maxReach", "lengthMin", "lengthMax", "shownScale", "leftPalm", "sightFov", "hipFovChange" };

    /// <summary>The hold presets by name, each with what it is for.</summary>
    public IReadOnlyDictionary<string, string> Presets { get; private init; } = new Dictionary<string, string>();

    /// <summary>How far the hip and relaxed poses are moved, in the item's space.</summary>
    public Vector3 Hold { get; private init; }

    /// <summary>The farthest a first-person arm reaches from its shoulder, in metres.</summary>
    public float MaxReach { get; private init; }

    /// <summary>The shortest and longest shown length of the game's own guns, in metres.</summary>
    public float LengthMin { get; private init; }

    public float LengthMax { get; private init; }

    /// <summary>The scale a gun model is shown at: it keeps its own size times this.</summary>
    public float ShownScale { get; private init; }

    /// <summary>Where the left palm touches the gun, from the wrist, in the hand's frame.</summary>
    public Vector3 LeftPalm { get; private init; }

    /// <summary>The field of view, in degrees, of a sight at 1× once aimed.</summary>
    public float SightFov { get; private init; }

    /// <summary>Degrees added to the item camera's field of view at the hip.</summary>
    public float HipFovChange { get; private init; }

    /// <summary>Reads the rules; a field missing or out of range throws, naming it.</summary>
    public static GunHoldRules Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        StrictJson.OnlyKnown(root, "", Known, owner: "gun-hold.json");
        var presets = new Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var preset in StrictJson.Object(root, "", "presets").EnumerateObject())
        {
            if (preset.Value.ValueKind != JsonValueKind.String)
                throw new StrictJsonException("presets." + preset.Name, "must be a string.");
            presets[preset.Name] = preset.Value.GetString() ?? "";
        }
        var rules = new GunHoldRules
        {
            Presets = presets,
            Hold = Point(root, "hold", 1f),
            MaxReach = (float)StrictJson.Number(root, "", "maxReach", null, 0.1, 2),
            LengthMin = (float)StrictJson.Number(root, "", "lengthMin", null, 0.05, 5),
            LengthMax = (float)StrictJson.Number(root, "", "lengthMax", null, 0.05, 5),
            ShownScale = (float)StrictJson.Number(root, "", "shownScale", null, 0.05, 10),
            LeftPalm = Point(root, "leftPalm", 0.5f),
            SightFov = (float)StrictJson.Number(root, "", "sightFov", null, 1, 179),
            HipFovChange = (float)StrictJson.Number(root, "", "hipFovChange", null, -60, 60),
        };
        if (rules.LengthMax < rules.LengthMin)
            throw new StrictJsonException("lengthMax", "must not be below lengthMin.");
        return rules;
    }

    // An {x, y, z} object in metres, each coordinate within ±limit.
    private static Vector3 Point(JsonElement root, string field, float limit)
    {
        var point = StrictJson.Object(root, "", field);
        var prefix = field + ".";
        StrictJson.OnlyKnown(point, prefix, new[] { "x", "y", "z" });
        return new Vector3(
            (float)StrictJson.Number(point, prefix, "x", null, -limit, limit),
            (float)StrictJson.Number(point, prefix, "y", null, -limit, limit),
            (float)StrictJson.Number(point, prefix, "z", null, -limit, limit));
    }
}
