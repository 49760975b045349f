// Stand-in for the game's SentryGunInstance_ScannerVisuals_Plane (global namespace), written from ForgeCore's
// callers.
using UnityEngine;

public class SentryGunInstance_ScannerVisuals_Plane : MonoBehaviour
{
    public SentryGunInstance_ScannerVisuals_Plane(nint pointer) : base(pointer)
    {
    }

    public SentryScannerPlane m_scannerPlane;
}
