// Stand-in for the game's LocalizedText, written from ForgeCore's callers.
namespace Localization;

/// <summary>Writes a localised text into a text mesh.</summary>
public class LocalizedText : UnityEngine.MonoBehaviour
{
    public LocalizedText(nint pointer) : base(pointer)
    {
    }

    public LocalizedText() : base(0)
    {
    }

    /// <summary>The text's id among the game's text blocks (0 for none), the id it had before, and the text
    /// shown when it has no id.</summary>
    public uint Id;
    public uint OldId;
    public string UntranslatedText;
}
