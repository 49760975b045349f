// Stand-in for UnityEngine.Screen, written from ForgeCore's callers: a 1920x1080 screen unless the start sets another.
namespace UnityEngine;

public static class Screen
{
    public static int width { get; set; } = 1920;

    public static int height { get; set; } = 1080;
}
