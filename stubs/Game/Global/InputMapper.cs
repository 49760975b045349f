// Stand-in for the game's InputMapper, written from ForgeCore's callers.

/// <summary>
/// The game's input queries: each is a replaceable game delegate. The stand-in's default delegates
/// read the buttons that a test sets in Buttons; no axis moves and no key is bound.
/// </summary>
public class InputMapper : UnityEngine.MonoBehaviour
{
    public InputMapper(nint pointer) : base(pointer) { }
    public InputMapper() : base(0) { }

    /// <summary>The live mapper, which the start or a test sets.</summary>
    public static InputMapper Current { get; set; }

    /// <summary>Whether the mapper keeps the mouse locked to the view.</summary>
    public bool m_mouseLocked = true;

    /// <summary>Buttons held now; a test sets them.</summary>
    public static readonly HashSet<InputAction> Buttons = new();

    /// <summary>The name the game prints for the key an action is bound to.</summary>
    public static string GetBindingName(InputAction action) => "";

    public static DelGetButton GetButton = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<DelGetButton>(
        (Func<InputAction, eFocusState, bool>)((action, focus) => Buttons.Contains(action)));

    public static DelGetButton GetButtonDown = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<DelGetButton>(
        (Func<InputAction, eFocusState, bool>)((action, focus) => Buttons.Contains(action)));

    public static DelGetButton GetButtonUp = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<DelGetButton>(
        (Func<InputAction, eFocusState, bool>)((action, focus) => !Buttons.Contains(action)));

    public static DelGetAxis GetAxis = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<DelGetAxis>(
        (Func<InputAction, eFocusState, float>)((action, focus) => 0f));

    public class DelGetButton : Il2CppSystem.MulticastDelegate
    {
        public DelGetButton(nint pointer) : base(pointer)
        {
        }

        public bool Invoke(InputAction action, eFocusState focus) => (bool)DynamicInvoke(action, focus);
    }

    public class DelGetAxis : Il2CppSystem.MulticastDelegate
    {
        public DelGetAxis(nint pointer) : base(pointer)
        {
        }

        public float Invoke(InputAction action, eFocusState focus) => (float)DynamicInvoke(action, focus);
    }
}
