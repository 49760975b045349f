// Stand-in for UnityEngine.Application, written from ForgeCore's callers.
namespace UnityEngine;

public static class Application
{
    public static bool isFocused { get; set; } = true;
}
