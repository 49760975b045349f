// Stand-in for the game's InteractionGuiLayer (the interact prompt, its timer and the interaction message), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

public class InteractionGuiLayer : MonoBehaviour
{
    public InteractionGuiLayer(nint pointer) : base(pointer) { }
    public InteractionGuiLayer() : base(0) { }

    public PUI_InteractionPrompt m_interactPrompt;
    public PUI_InteractionPrompt m_message;

    private bool _promptVisible, _timerVisible, _messageVisible, _messageTimerVisible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInteractPrompt(string text, string button, ePUIMessageStyle style)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInteractPromptAdditionalText(string text)
    {
    }

    public bool InteractPromptVisible
    {
        get => _promptVisible;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _promptVisible = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTimer(float fill)
    {
    }

    public bool TimerVisible
    {
        get => _timerVisible;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _timerVisible = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMessage(string text, ePUIMessageStyle style, int priority)
    {
    }

    public bool MessageVisible
    {
        get => _messageVisible;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _messageVisible = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMessageTimer(float fill)
    {
    }

    public bool MessageTimerVisible
    {
        get => _messageTimerVisible;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _messageTimerVisible = value;
    }
}

public class PUI_InteractionPrompt : MonoBehaviour
{
    public PUI_InteractionPrompt(nint pointer) : base(pointer) { }
    public PUI_InteractionPrompt() : base(0) { }

    public Color m_colorButtonPrompt = Color.white;
}
