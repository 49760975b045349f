// Stand-ins for BepInEx namespaces that ForgeCore's files import but call nothing from: each holds one empty type,
// so the using directives resolve.
namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class NamespaceHolder
    {
    }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    public static class NamespaceHolder
    {
    }
}
