// Stand-in for Unity's QueryTriggerInteraction, written from ForgeCore's callers.
namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2,
}
