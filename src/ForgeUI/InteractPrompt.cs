using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The game's own interaction prompt — its actual features, nothing new drawn:
/// <b>Show</b> sets the prompt itself, <b>Progress</b> fills the radial timer
/// under the crosshair.
/// </summary>
/// <remarks>
/// Both can be called every frame while the state holds; Hide turns the prompt
/// and the timer off again.
/// </remarks>
public sealed class InteractPrompt
{
    private bool _timer;

    internal InteractPrompt(string id) { Id = id; }

    /// <summary>The claim id, for a conflict line.</summary>
    public string Id { get; }

    /// <summary>Whether this prompt currently holds the game's prompt.</summary>
    public bool IsShown { get; private set; }

    /// <summary>
    /// Sets the game's prompt: <paramref name="text"/> is the call, shown the way
    /// the game shows it; an empty key shows none.
    /// </summary>
    public void Show(string text, string key = "")
    {
        var interaction = GuiManager.InteractionLayer;
        if (interaction == null) return;
        // A null text or key is written as "".
        interaction.SetInteractPrompt(text ?? "", key ?? "", ePUIMessageStyle.Default);
        interaction.InteractPromptVisible = true;
        IsShown = true;
    }

    /// <summary>Fills the timer under the crosshair; a negative fraction clears it.</summary>
    public void Progress(float fraction)
    {
        var interaction = GuiManager.InteractionLayer;
        if (interaction == null) return;
        // A negative fraction turns the timer off only if this prompt turned it on.
        if (fraction < 0) { if (_timer) { _timer = false; interaction.TimerVisible = false; } return; }
        _timer = true;
        interaction.TimerVisible = true;
        // The fill is kept to 0..1; 1.4 shows as full.
        interaction.SetTimer(Mathf.Clamp01(fraction));
    }

    /// <summary>Hides the game's prompt and the timer this prompt showed.</summary>
    public void Hide()
    {
        // Hide acts only after Show, so a timer started by Progress alone is cleared only by a
        // negative Progress.
        if (!IsShown) return;
        IsShown = false;
        var interaction = GuiManager.InteractionLayer;
        // IsShown is cleared even when the layer is gone.
        if (interaction == null) return;
        interaction.InteractPromptVisible = false;
        if (_timer) { _timer = false; interaction.TimerVisible = false; }
    }
}
