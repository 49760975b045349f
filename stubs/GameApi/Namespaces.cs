// Stand-ins for game-API namespaces that ForgeCore's files import but call nothing from: each holds one empty type,
// so the using directives resolve.
namespace GTFO.API.Utilities
{
    public static class NamespaceHolder
    {
    }
}

namespace GTFO.API.Extensions
{
    public static class NamespaceHolder
    {
    }
}
