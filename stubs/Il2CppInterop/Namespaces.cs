// Stand-ins for Il2CppInterop namespaces that ForgeCore's files import but call nothing from: each holds one empty
// type, so the using directives resolve.
namespace Il2CppInterop.Runtime.Runtime
{
    public static class NamespaceHolder
    {
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    public static class NamespaceHolder
    {
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    public static class NamespaceHolder
    {
    }
}

namespace Il2CppSystem.Linq
{
    public static class NamespaceHolder
    {
    }
}
