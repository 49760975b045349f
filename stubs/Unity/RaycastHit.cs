// Stand-in for Unity's RaycastHit, written from ForgeCore's callers: the collider is held by its instance id, as in
// Unity.
namespace UnityEngine;

public struct RaycastHit
{
    private Vector3 m_Point;
    private Vector3 m_Normal;
    private float m_Distance;
    public int m_Collider;

    public Vector3 point
    {
        get => m_Point;
        set => m_Point = value;
    }

    public Vector3 normal
    {
        get => m_Normal;
        set => m_Normal = value;
    }

    public float distance
    {
        get => m_Distance;
        set => m_Distance = value;
    }

    public Collider collider => Physics.ColliderOf(m_Collider);

}
