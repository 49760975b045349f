// Stand-in for the game's Gear.GearPartSpawner (it spawns a gear's parts step by step), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gear;

public class GearPartSpawner : MonoBehaviour
{
    public GearPartSpawner(nint pointer) : base(pointer) { }
    public GearPartSpawner() : base(0) { }

    /// <summary>The parts to spawn, in order, as children of the spawner.</summary>
    public readonly List<string> Parts = new();

    /// <summary>The assembly coroutine: each step spawns one part; false once all are spawned.</summary>
    public class _SpawnAllParts_d__15 : Il2CppSystem.Collections.IEnumerator
    {
        public _SpawnAllParts_d__15(nint pointer) : base(pointer) { }
        public _SpawnAllParts_d__15() : base(0) { }

        public GearPartSpawner __4__this;
        private int _next;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveNext()
        {
            var spawner = __4__this;
            if (spawner == null || _next >= spawner.Parts.Count) return false;
            var part = new GameObject(spawner.Parts[_next++]);
            part.transform.SetParent(spawner.transform, false);
            return _next < spawner.Parts.Count;
        }
    }
}
