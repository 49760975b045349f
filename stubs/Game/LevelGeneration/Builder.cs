// Stand-in for the game's Builder, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace LevelGeneration;

/// <summary>Builds and cleans up the level.</summary>
public class Builder : Il2CppSystem.Object
{
    public Builder(nint pointer) : base(pointer) { }
    public Builder() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLevelCleanup()
    {
    }

    /// <summary>The built level; null outside a level, a test sets it.</summary>
    public static LG_Floor CurrentFloor;

    public static uint BuildSeed;

    public static SeedRandom HostIDSeedRandom;

    public static SeedRandom SessionSeedRandom;

    public static LevelChecksum CombinedCheckSum;

    public static LevelExpedition LevelGenExpedition;

    /// <summary>A seeded random source.</summary>
    public class SeedRandom : Il2CppSystem.Object
    {
        public SeedRandom(nint pointer) : base(pointer) { }
        public SeedRandom() : base(0) { }

        public int Seed;
    }

    /// <summary>The level's combined checksum.</summary>
    public class LevelChecksum : Il2CppSystem.Object
    {
        public LevelChecksum(nint pointer) : base(pointer) { }
        public LevelChecksum() : base(0) { }

        public ulong Checksum;
    }

    /// <summary>The expedition the level was built for.</summary>
    public class LevelExpedition : Il2CppSystem.Object
    {
        public LevelExpedition(nint pointer) : base(pointer) { }
        public LevelExpedition() : base(0) { }

        public uint Checksum;

        public uint GetChecksum() => Checksum;
    }}
