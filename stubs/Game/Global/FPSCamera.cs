// Stand-in for the game's FPSCamera, written from ForgeCore's callers.
using UnityEngine;

/// <summary>The local player's first-person camera: its eye offsets and overrides.</summary>
public class FPSCamera : MonoBehaviour
{
    public FPSCamera(nint pointer) : base(pointer)
    {
    }

    public FPSCamera() : base(0)
    {
    }

    public Camera m_camera;

    public Vector3 m_posOffset;

    public Vector3 m_posOffsetStart;

    public Vector3 m_posOffsetTarget;

    public bool m_hasPositionOverride;

    public bool m_hasRotationOverride;

    public Vector3 LookDirection { get; private set; }

    public void SetLookDirection(Vector3 dir)
    {
        LookDirection = dir;
        transform.rotation = Quaternion.LookRotation(dir);
    }

    /// <summary>The amplitude of the last shake asked for.</summary>
    public float m_shakeAmplitude;

    public void Shake(float time, float amplitude, float frequency) => m_shakeAmplitude = amplitude;

    public void Shake(float time, float amplitude, float frequency, Vector3 direction) => m_shakeAmplitude = amplitude;

    public void OverridePositionAndRotation(Vector3 pos, Quaternion rot)
    {
        m_hasPositionOverride = true;
        m_hasRotationOverride = true;
        transform.SetPositionAndRotation(pos, rot);
    }

    public Vector3 Forward => LookDirection != Vector3.zero ? LookDirection : transform.forward;

    /// <summary>What the camera's ray hits and where; null when it hits nothing.</summary>
    public GameObject CameraRayObject;
    public Vector3 CameraRayPos;
}
