// Stand-in for the game's CM_ScrollWindow, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace CellMenu;

/// <summary>A scroll window of the menus: its header tabs, its background, its info box and its rows, laid out
/// top to bottom and scrolled.</summary>
public class CM_ScrollWindow : CM_PopupOverlay
{
    public CM_ScrollWindow(nint pointer) : base(pointer)
    {
    }

    public CM_ScrollWindow() : base(0)
    {
    }

    public SpriteRenderer m_background;

    /// <summary>The object the rows stand in, and where it stood before any scrolling.</summary>
    public GameObject m_contentContainer;
    public Vector3 m_originalContentPosition;

    public RectTransform m_clipRect;
    public UIClipFeeder m_uiClipFeeder;
    public CM_ScrollBar m_scrollBar;

    /// <summary>The rows that scroll, and the other items the window keeps.</summary>
    public Il2CppSystem.Collections.Generic.List<iScrollWindowContent> m_contentItems = new();
    public Il2CppSystem.Collections.Generic.List<CM_Item> m_nonContentItems = new();

    public Il2CppReferenceArray<CM_ScrollWindowHeader> m_headers = new(0);

    /// <summary>How far the rows are scrolled, the window's height and the rows' height.</summary>
    public float m_posOffset;
    public float m_windowHeight;
    public float m_contentContainerHeight;
    public float m_posStart;

    public bool hasInfoBox;
    public float m_infoBoxWidth;
    public CM_ScrollWindowInfoBox InfoBox { get; set; }

    public bool IsVisible { get; private set; }

    /// <summary>Readies the window: its content starts where its container stands.</summary>
    public override void Setup()
    {
        base.Setup();
        if (m_contentContainer != null) m_originalContentPosition = m_contentContainer.transform.localPosition;
    }

    public new void SetVisible(bool visible)
    {
        IsVisible = visible;
        gameObject.SetActive(visible);
    }

    public new void SetSize(Vector2 size)
    {
        base.SetSize(size);
        m_windowHeight = size.y;
    }

    /// <summary>Sets the header text, on the first tab too where there is one.</summary>
    public void SetHeader(string header)
    {
        if (m_headers.Length > 0 && m_headers[0] != null)
            m_headers[0].SetText(header);
    }

    /// <summary>Adds a header tab, which calls back with its index when pressed.</summary>
    public void AddHeader(string header, int index, Il2CppSystem.Action<int> onClick)
    {
        var go = new GameObject("CM_ScrollWindowHeader " + index) { layer = gameObject.layer };
        go.transform.SetParent(transform, false);
        var tab = go.AddComponent<CM_ScrollWindowHeader>();
        tab.m_index = index;
        tab.m_onClick = onClick;
        var text = go.AddComponent<TextMeshPro>();
        tab.m_text = text;
        text.text = header;
        var headers = new CM_ScrollWindowHeader[m_headers.Length + 1];
        for (var i = 0; i < m_headers.Length; i++) headers[i] = m_headers[i];
        headers[^1] = tab;
        m_headers = new Il2CppReferenceArray<CM_ScrollWindowHeader>(headers);
    }

    /// <summary>Takes away every header tab.</summary>
    public void ResetHeaders()
    {
        foreach (var header in m_headers)
            if (header != null) UnityEngine.Object.Destroy(header.gameObject);
        m_headers = new Il2CppReferenceArray<CM_ScrollWindowHeader>(0);
    }

    public void SelectHeader(int index)
    {
    }

    /// <summary>Replaces the info box with a copy of the prefab.</summary>
    public void RespawnInfoBoxFromPrefab(GameObject prefab)
    {
        if (InfoBox != null) UnityEngine.Object.Destroy(InfoBox.gameObject);
        var copy = UnityEngine.Object.Instantiate(prefab, transform);
        InfoBox = copy.GetComponent<CM_ScrollWindowInfoBox>();
    }

    public void AddNonContentItem(CM_Item item) => m_nonContentItems.Add(item);

    /// <summary>Takes the rows and lays them out top to bottom, padding apart, each over its own height.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetContentItems(Il2CppSystem.Collections.Generic.List<iScrollWindowContent> contentItems, float padding)
    {
        m_contentItems = contentItems;
        var y = 0f;
        foreach (var content in contentItems)
        {
            var item = content?.TryCast<CM_Item>();
            if (item == null) continue;
            var height = item.GetSize().y;
            item.PosYStartEnd = new Vector2(y, y + height);
            y += height + padding;
        }
        m_contentContainerHeight = y;
        m_posOffset = 0f;
    }

    /// <summary>Places each row at its span's start, below the content's top.</summary>
    public void UpdatePopupChildItems()
    {
        foreach (var content in m_contentItems)
        {
            var item = content?.TryCast<CM_Item>();
            if (item == null) continue;
            var at = item.transform.localPosition;
            item.transform.localPosition = new Vector3(at.x, -item.PosYStartEnd.x, at.z);
        }
    }

    /// <summary>Shows the rows whose span reaches into the scrolled view, and hides the others.</summary>
    public void UpdateContentItemVisibility()
    {
        foreach (var content in m_contentItems)
        {
            var item = content?.TryCast<CM_Item>();
            if (item == null) continue;
            var span = item.PosYStartEnd;
            item.gameObject.SetActive(span.y > m_posOffset && span.x < m_posOffset + m_windowHeight);
        }
    }

    /// <summary>Scrolls by delta, within the rows' overflow, and moves the content with it.</summary>
    public void ScrollDelta(float delta)
    {
        m_posOffset = Mathf.Clamp(m_posOffset + delta, 0f, Mathf.Max(0f, m_contentContainerHeight - m_windowHeight));
        if (m_contentContainer != null)
            m_contentContainer.transform.localPosition = m_originalContentPosition + new Vector3(0f, m_posOffset, 0f);
        UpdateContentItemVisibility();
    }

    /// <summary>Destroys the rows and empties the lists.</summary>
    public void ClearContent()
    {
        foreach (var content in m_contentItems)
        {
            var item = content?.TryCast<Component>();
            if (item != null) UnityEngine.Object.Destroy(item.gameObject);
        }
        m_contentItems = new();
        m_contentContainerHeight = 0f;
        m_posOffset = 0f;
    }
}
