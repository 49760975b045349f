// Stand-in for UnityEngine.Plane, written from ForgeCore's callers.
namespace UnityEngine;

public struct Plane
{
    private Vector3 m_Normal;
    private float m_Distance;

    public Plane(Vector3 inNormal, Vector3 inPoint)
    {
        m_Normal = inNormal.normalized;
        m_Distance = -Vector3.Dot(m_Normal, inPoint);
    }

    public Plane(Vector3 inNormal, float d)
    {
        m_Normal = inNormal.normalized;
        m_Distance = d;
    }

    public Vector3 normal { get => m_Normal; set => m_Normal = value; }

    public float distance { get => m_Distance; set => m_Distance = value; }

    public bool Raycast(Ray ray, out float enter)
    {
        float along = Vector3.Dot(ray.direction, m_Normal);
        float toPlane = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
        // A ray counts as parallel here when the dot is below 1e-6, unlike Unity, whose
        // Mathf.Approximately check treats only a near-exact zero as parallel.
        if (MathF.Abs(along) < 1e-6f)
        {
            enter = 0f;
            return false;
        }
        enter = toPlane / along;
        return enter > 0f;
    }
}
