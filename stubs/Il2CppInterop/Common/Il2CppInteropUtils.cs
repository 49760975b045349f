// Stand-in for Il2CppInterop.Common's Il2CppInteropUtils, written from ForgeCore's callers: a generated game method
// keeps its native method info in a static field named NativeMethodInfoPtr_<method>... of its class; a method
// without one (every plain managed method) gives null.
using System.Reflection;

namespace Il2CppInterop.Common;

public static class Il2CppInteropUtils
{
    public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method)
    {
        var prefix = "NativeMethodInfoPtr_" + method.Name;
        return method.DeclaringType?
            .GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .FirstOrDefault(field => field.Name == prefix || field.Name.StartsWith(prefix + "_", StringComparison.Ordinal));
    }
}
