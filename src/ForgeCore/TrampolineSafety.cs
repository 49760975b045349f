using System.Reflection;

namespace ForgeCore;

/// <summary>
/// What Il2CppInterop's trampoline can build a call for, asked of a method
/// before a harmony patch is laid on it.
/// </summary>
public static class TrampolineSafety
{
    /// <summary>
    /// <c>null</c> when the method's arguments all travel, otherwise the
    /// reason it cannot be patched.
    /// </summary>
    public static string? Why(MethodBase method)
    {
        foreach (var parameter in method.GetParameters())
        {
            var type = parameter.ParameterType;
            // Only a by-ref to a primitive, such as ref int or out float, is refused; by-ref
            // structs and classes are let through.
            if (type.IsByRef && type.GetElementType() is { IsPrimitive: true })
            {
                return $"parameter '{parameter.Name}' is by-ref {type.GetElementType()!.Name}, "
                    + "which Il2CppInterop's trampoline cannot pass";
            }
        }

        return null;
    }
}
