using System.Reflection;

namespace ForgeCore;

/// <summary>What a managed-&#x2060;to&#x2060;-native hook must do for one by-reference parameter.</summary>
internal readonly record struct ByRefRepair(int Index, ByRefKind Kind);

/// <summary>
/// Table of reviewed shapes that the pinned support bridge repairs. The stock bridge already handles
/// by-reference <c>System.String</c>, primitives other than floating point, enums and Il2Cpp objects.
/// A by-reference Il2Cpp value type is only accepted for a reviewed method; any other by-reference
/// shape the bridge does not handle is refused.
/// </summary>
internal static class HookByRef
{
    private sealed record Reviewed(Type? ReturnType, ByRefRepair[] Repairs);

    private static readonly Dictionary<string, Reviewed> Table = new(StringComparer.Ordinal)
    {
        // Shape (ref NM_NoiseData, float) -> void. NM_NoiseData is an Il2Cpp value type, so the
        // by-reference argument needs the value-read repair.
        ["Enemies.EB_Hibernating.OnNoiseDetected(NM_NoiseData&,System.Single)"] = new(typeof(void), new[] { new ByRefRepair(0, ByRefKind.ValueRead) }),
        ["Enemies.EB_Patrolling.OnNoiseDetected(NM_NoiseData&,System.Single)"] = new(typeof(void), new[] { new ByRefRepair(0, ByRefKind.ValueRead) }),
        ["Enemies.EB_StateBase.OnNoiseDetected(NM_NoiseData&,System.Single)"] = new(typeof(void), new[] { new ByRefRepair(0, ByRefKind.ValueRead) }),
        ["Enemies.EnemyAgent.ListenerDetectNoise(NM_NoiseData&,System.Single)"] = new(typeof(void), new[] { new ByRefRepair(0, ByRefKind.ValueRead) }),
        // The noise argument is the second parameter here; the trailing int is left to the stock bridge.
        ["NoiseManager.ProcessNode(AIGraph.AIG_CourseNode,NM_NoiseData&,System.Boolean,System.Int32&)"] = new(typeof(void), new[] { new ByRefRepair(1, ByRefKind.ValueRead) }),
        // Shape (ref NM_NoiseData) -> bool.
        ["Enemies.EB_Hibernating.SetNoiseTarget(NM_NoiseData&)"] = new(typeof(bool), new[] { new ByRefRepair(0, ByRefKind.ValueRead) }),
        ["Enemies.EB_Patrolling.SetNoiseTarget(NM_NoiseData&)"] = new(typeof(bool), new[] { new ByRefRepair(0, ByRefKind.ValueRead) }),
    };

    /// <summary>
    /// The repairs needed for one target. Throws <see cref="NotSupportedException" /> when a
    /// by-reference parameter has a shape that is neither reviewed nor handled by the stock bridge.
    /// </summary>
    internal static IReadOnlyList<ByRefRepair> Repairs(MethodBase target)
    {
        ParameterInfo[] parameters = target.GetParameters();
        // Methods with no by-reference parameter need no repair and never touch the table, so they
        // are never refused.
        if (!parameters.Any(parameter => parameter.ParameterType.IsByRef))
        {
            return Array.Empty<ByRefRepair>();
        }

        // Key is declaring type, name and parameter full names, with "&" marking by-reference,
        // e.g.
        // "NoiseManager.ProcessNode(AIGraph.AIG_CourseNode,NM_NoiseData&,System.Boolean,System.Int32&)";
        // types without a full name fall back to the short name.
        string key = $"{target.DeclaringType?.FullName}.{target.Name}({string.Join(",", parameters.Select(parameter => parameter.ParameterType.FullName ?? parameter.ParameterType.Name))})";
        ByRefRepair[] reviewed = Table.TryGetValue(key, out var shape) ? shape.Repairs : Array.Empty<ByRefRepair>();
        var result = new List<ByRefRepair>();
        foreach (ParameterInfo parameter in parameters)
        {
            if (!parameter.ParameterType.IsByRef)
            {
                continue;
            }
            Type element = parameter.ParameterType.GetElementType()!;
            // Table entries are matched by parameter position, so the reviewed index must match
            // the zero-based position in the signature.
            int at = Array.FindIndex(reviewed, entry => entry.Index == parameter.Position);
            if (at >= 0)
            {
                // A reviewed entry still has to agree with the live return type and element kind;
                // a change in the game signature raises reviewed-shape-changed instead of applying
                // a stale repair. Constructors are not MethodInfo and always fail here.
                if (target is not MethodInfo method || method.ReturnType != shape!.ReturnType || !Matches(reviewed[at].Kind, parameter, element))
                {
                    throw Unsupported(parameter, "reviewed-shape-changed");
                }
                result.Add(reviewed[at]);
            }
            else if (parameter.IsOut)
            {
                // Out parameters never take the value-read repair; an out Il2Cpp value type is
                // refused.
                if (!SupportsOutput(element))
                {
                    throw Unsupported(parameter, "unreviewed");
                }
                result.Add(new ByRefRepair(parameter.Position, ByRefKind.Output));
            }
            else if (IsDirect(element))
            {
                result.Add(new ByRefRepair(parameter.Position, ByRefKind.Direct));
            }
            else if (!StockBridgeIsCorrect(element))
            {
                throw Unsupported(parameter, "unreviewed");
            }
        }
        return result;
    }

    private static bool Matches(ByRefKind kind, ParameterInfo parameter, Type element)
    {
        return kind == ByRefKind.ValueRead && IsIl2CppValueType(element) && !parameter.IsOut;
    }

    private static bool IsDirect(Type element)
    {
        // Float and double are routed here because the stock bridge excludes them; other structs
        // qualify only if blittable and not Il2Cpp value types.
        return element == typeof(float) || element == typeof(double) || (element.IsValueType && !element.IsPrimitive && !element.IsEnum && !IsIl2CppValueType(element) && IsBlittable(element));
    }

    private static bool SupportsOutput(Type element)
    {
        return !IsIl2CppValueType(element) && (IsDirect(element) || StockBridgeIsCorrect(element));
    }

    private static bool IsBlittable(Type type)
    {
        // Recurses through every instance field, public or not; a single reference or Il2Cpp
        // value-type field makes the whole struct non-blittable.
        return type.IsPrimitive || type.IsEnum || (type.IsValueType && !IsIl2CppValueType(type) &&
            type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .All(field => IsBlittable(field.FieldType)));
    }

    private static bool StockBridgeIsCorrect(Type element)
    {
        return element == typeof(string) ||
               (IsIl2CppObject(element) && !IsIl2CppValueType(element)) ||
               element.IsEnum ||
               (element.IsPrimitive && element != typeof(float) && element != typeof(double));
    }

    private static bool IsIl2CppValueType(Type type)
    {
        return Inherits(type, "Il2CppSystem.ValueType");
    }

    private static bool IsIl2CppObject(Type type)
    {
        return Inherits(type, "Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase");
    }

    private static bool Inherits(Type type, string fullName)
    {
        // Starts at the base type, so a type never counts as inheriting from itself.
        for (Type? current = type.BaseType; current is not null; current = current.BaseType)
        {
            if (current.FullName == fullName)
            {
                return true;
            }
        }
        return false;
    }

    private static NotSupportedException Unsupported(ParameterInfo parameter, string cause)
    {
        return new NotSupportedException(
            $"native-hook-byref-shape-unsupported parameter={parameter.Position} type={parameter.ParameterType.FullName}{(parameter.IsOut ? " out" : " ref")} cause={cause}"
        );
    }
}
