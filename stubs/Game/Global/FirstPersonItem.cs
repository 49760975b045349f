// Stand-in for the game's FirstPersonItem, written from ForgeCore's callers.

/// <summary>The first-person item's states.</summary>
public static class FirstPersonItem
{
    public class FPIS_Base : Il2CppSystem.Object
    {
        public FPIS_Base(nint pointer) : base(pointer)
        {
        }

        public FPIS_Base() : base(0)
        {
        }
    }

    public class FPIS_Relaxed : FPIS_Base
    {
        public FPIS_Relaxed(nint pointer) : base(pointer)
        {
        }

        public FPIS_Relaxed() : base(0)
        {
        }
    }
}
