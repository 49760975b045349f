// Stand-in for the game's SentryScannerPlane (global namespace), written from ForgeCore's callers.
using UnityEngine;

public class SentryScannerPlane : MonoBehaviour
{
    public SentryScannerPlane(nint pointer) : base(pointer)
    {
    }
}
