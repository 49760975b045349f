// Stand-in for the game's pickup list on the player layer, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>The lines that show what the player just picked up, each on show for a while.</summary>
public class PUI_PickupLog : MonoBehaviour
{
    public PUI_PickupLog(nint pointer) : base(pointer) { }
    public PUI_PickupLog() : base(0) { }

    public Il2CppSystem.Collections.Generic.List<PUI_PickupLogItem> m_items = new();

    /// <summary>Writes a line into a new item under the log, on show.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItem(string text)
    {
        var go = new GameObject("PickupLogItem");
        go.transform.SetParent(transform, false);
        var item = go.AddComponent<PUI_PickupLogItem>();
        item.m_text = go.AddComponent<TextMeshPro>();
        item.m_text.text = text;
        m_items.Add(item);
    }
}

public class PUI_PickupLogItem : MonoBehaviour
{
    public PUI_PickupLogItem(nint pointer) : base(pointer) { }
    public PUI_PickupLogItem() : base(0) { }

    public TextMeshPro m_text;
}
