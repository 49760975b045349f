using ForgeCore;

namespace ForgeUI;

// One action a mod keeps bound to a key where the user is to be able to change it.
public sealed class KeyAction
{
    internal readonly UIKitMod Mod;
    internal readonly int Index;               // its place in KeyBinds.Book
    internal KeyGesture Pulse;
    internal int Code;
    internal int OwnMod;
    internal float TapWait;
    int _driven;                               // 0 free, 1 held closed by code, 2 the closing release is owed
    internal string ShownName;
    internal int ShownVersion = -1;
    internal string ShownLanguage = "";

    internal KeyAction(UIKitMod mod, int index) { Mod = mod; Index = index; }

    /// <summary>
    /// Id, Mode and Chord are read from the book entry on each access, so they follow rebinding.
    /// </summary>
    public string Id => KeyBinds.Book[Index].FullId;
    public KeyMode Mode => KeyBinds.Book[Index].Mode;
    // The binding currently in effect.
    public KeyChord Chord => KeyBinds.Book[Index].Effective;
    /// <summary>
    /// Each read syncs the book first; setting On does not.
    /// </summary>
    public bool Pressed { get { KeyBinds.Sync(); return Pulse.Pressed; } }
    public bool Held { get { KeyBinds.Sync(); return Pulse.Held; } }
    public bool Released { get { KeyBinds.Sync(); return Pulse.Released; } }
    public bool On { get { KeyBinds.Sync(); return Pulse.On; } set => Pulse.On = value; }

    public string Name => KeyBinds.NameOf(this);

    // Holds the action as driven by code; ReleaseDriven lets it go, and DrivenDown reports the hold once more
    // before the action is free again.
    public void HoldDriven() => _driven = 1;
    /// <summary>
    /// Only a hold made by code turns into an owed release; calling this while free does nothing.
    /// </summary>
    public void ReleaseDriven() { if (_driven == 1) _driven = 2; }
    /// <summary>
    /// True while held and while a release is owed.
    /// </summary>
    internal bool Driven => _driven != 0;

    // Whether the action is still held by code, clearing an owed release.
    internal bool DrivenDown()
    {
        // With a release owed this returns false and frees the action, so Driven stays true until
        // the first call after ReleaseDriven.
        var down = _driven == 1;
        if (_driven == 2) _driven = 0;
        return down;
    }

    // The version of the binding book, so a caller can tell whether the bindings changed since it looked.
    public static int Version => KeyBinds.Book.Version;
}
