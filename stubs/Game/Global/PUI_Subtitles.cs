// Stand-in for the game's subtitle display, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PUI_Subtitles : MonoBehaviour
{
    public PUI_Subtitles(nint pointer) : base(pointer) { }
    public PUI_Subtitles() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowSubtitle(string speaker, string text)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideSubtitle()
    {
    }
}
