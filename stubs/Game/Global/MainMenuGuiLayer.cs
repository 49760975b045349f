// Stand-in for the game's MainMenuGuiLayer, written from ForgeCore's callers.
using CellMenu;

/// <summary>The main menu: its current page and its pages.</summary>
public class MainMenuGuiLayer : UnityEngine.MonoBehaviour
{
    public MainMenuGuiLayer(nint pointer) : base(pointer)
    {
    }

    public MainMenuGuiLayer() : base(0)
    {
    }

    public eCM_MenuPage m_currentPageEnum;

    public CM_PageIntro PageIntro { get; set; }

    public CM_PageStart PageStart { get; set; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ChangePage(eCM_MenuPage page, bool instant) => m_currentPageEnum = page;

    /// <summary>The menu's pages, by page.</summary>
    public readonly Dictionary<eCM_MenuPage, CM_PageBase> Pages = new();

    public CM_PageBase GetPage(eCM_MenuPage page) => Pages.TryGetValue(page, out var found) ? found : null;
}
