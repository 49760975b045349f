// Stand-in for the game's CM_PageIntro, written from ForgeCore's callers.
namespace CellMenu;


/// <summary>The intro page: its loading flags and its step.</summary>
public class CM_PageIntro : UnityEngine.MonoBehaviour
{
    public CM_PageIntro(nint pointer) : base(pointer)
    {
    }

    public CM_PageIntro() : base(0)
    {
    }

    public CellMenu.CM_IntroStep m_step;

    public bool m_startupLoaded;

    public bool m_sharedLoaded;

    public bool m_enemiesLoaded;

    /// <summary>Inject leads on to the title page.</summary>
    public void EXT_PressInject(int index) => GuiManager.MainMenuLayer.ChangePage(eCM_MenuPage.Startup_Title, false);
}
