using CellMenu;

namespace ForgeUI;

/// <summary>
/// One category on a settings page, together with the items it added.
/// </summary>
internal abstract class PageRows
{
    internal abstract PageBuilder Builder { get; }
    internal abstract CellMenu.eSettingsSubMenuId Page { get; }

    /// <summary>The mod these rows belong to.</summary>
    internal abstract string Owner { get; }

    /// <summary>
    /// Build these rows into the given scroll window, adding them to <paramref name="content"/>.
    /// </summary>
    internal abstract void Append(CM_ScrollWindow window, Il2CppSystem.Collections.Generic.List<iScrollWindowContent> content);

    internal readonly System.Collections.Generic.List<CM_SettingsItem> Items = new();

    /// <summary>
    /// By default every settings page and list is accepted; overrides may refuse some.
    /// </summary>
    internal virtual bool Takes(CM_PageSettings settings, nint list) => true;

    /// <summary>
    /// Empty by default, so subclasses override only the hooks they need.
    /// </summary>
    internal virtual void PageReset()
    {
    }

    internal virtual void Update()
    {
    }
}
