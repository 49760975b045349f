// Stand-in for the game's PlayerInteraction, written from ForgeCore's callers.

/// <summary>Which ways the local player can interact (the setters are patched by the input leases).</summary>
public static class PlayerInteraction
{
    private static bool _cameraRay = true;
    private static bool _sphereCheck = true;
    private static bool _ladder = true;

    public static bool CameraRayInteractionEnabled
    {
        get => _cameraRay;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        set => _cameraRay = value;
    }

    public static bool SphereCheckInteractionEnabled
    {
        get => _sphereCheck;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        set => _sphereCheck = value;
    }

    public static bool LadderInteractionEnabled
    {
        get => _ladder;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        set => _ladder = value;
    }
}
