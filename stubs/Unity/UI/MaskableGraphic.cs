// Stand-in for Unity's UI.MaskableGraphic, written from ForgeCore's callers.
namespace UnityEngine.UI;

public class MaskableGraphic : Graphic
{
    public MaskableGraphic(nint pointer) : base(pointer)
    {
    }

    public MaskableGraphic() : base(0)
    {
    }
}
