// Stand-in for the game's NavMarker (a marker on the HUD that follows an object), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class NavMarker : MonoBehaviour
{
    public NavMarker(nint pointer) : base(pointer) { }
    public NavMarker() : base(0) { }

    public string Title = "";

    /// <summary>The marker's text, which the game writes its title and extra info into.</summary>
    public TextMeshPro m_title;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTitle(string title)
    {
        Title = title;
        if (m_title != null) m_title.text = title;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetColor(Color color)
    {
    }
}
