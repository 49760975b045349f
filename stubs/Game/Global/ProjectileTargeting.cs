// Stand-in for the game's ProjectileTargeting (global namespace), written from ForgeCore's callers.
using UnityEngine;

public class ProjectileTargeting : MonoBehaviour
{
    public ProjectileTargeting(nint pointer) : base(pointer)
    {
    }

    public float Speed;
}
