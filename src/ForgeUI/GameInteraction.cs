/*
 * Mirrors the game's interaction prompt into one GameInteraction object, UIKit.InteractionReading,
 * through Harmony postfixes on InteractionGuiLayer methods and property setters, all tagged
 * PatchGroup.Interaction. Each postfix runs after the game call and copies that call's arguments,
 * turning null strings into empty ones. Each timer's fill is always kept in a private field, but
 * it is surfaced through Progress or MessageProgress only while that timer's visibility flag is
 * on; otherwise those read -1.
 */
using HarmonyLib;

namespace ForgeUI;

/// <summary>
/// The game's interaction prompt as it shows it: the call, its key and its extra line, whether the
/// prompt is up and usable, the hold timer under it (-1 while there is none), and the interaction
/// message with its style and its own timer. <see cref="Version"/> moves whenever the words or the
/// style change.
/// </summary>
public sealed class GameInteraction
{
    internal GameInteraction() { }

    public int Version { get; private set; }
    public string Text { get; private set; } = "";
    public string Key { get; private set; } = "";
    public string AdditionalText { get; private set; } = "";
    public bool Visible { get; private set; }
    public bool Usable { get; private set; } = true;
    public float Progress { get; private set; } = -1f;
    public string Message { get; private set; } = "";
    public bool MessageVisible { get; private set; }
    public InteractionStyle MessageStyle { get; private set; } = InteractionStyle.Message;
    public float MessageProgress { get; private set; } = -1f;

    private float _timer;
    private bool _timerShown;
    private float _messageTimer;
    private bool _messageTimerShown;

    /// <summary>
    /// Every postfix writes into this one shared instance, so all InteractionGuiLayer objects feed
    /// the same reading.
    /// </summary>
    private static GameInteraction Reading => UIKit.InteractionReading;

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.SetInteractPrompt))]
    private static class PromptSet
    {
        private static void Postfix(string text, string button, ePUIMessageStyle style)
        {
            var r = Reading;
            r.Text = text ?? "";
            r.Key = button ?? "";
            // Usable is true only when the prompt style maps to InteractionStyle.Usable; any other
            // style marks the prompt unusable.
            r.Usable = InteractionReading.Style((int)style) == InteractionStyle.Usable;
            // Version changes on prompt text, extra text, message text and message visibility;
            // prompt visibility and both timers leave it alone, so polling Version misses those.
            r.Version++;
        }
    }

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.SetInteractPromptAdditionalText))]
    private static class ExtraSet
    {
        private static void Postfix(string text)
        {
            Reading.AdditionalText = text ?? "";
            Reading.Version++;
        }
    }

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.InteractPromptVisible), MethodType.Setter)]
    private static class PromptShown
    {
        private static void Postfix(bool value) => Reading.Visible = value;
    }

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.SetTimer))]
    private static class TimerSet
    {
        private static void Postfix(float fill)
        {
            var r = Reading;
            r._timer = Ease.Clamp01(fill);
            // Example: with the timer hidden, SetTimer(0.5) only updates _timer and Progress stays
            // -1; when TimerVisible turns true, TimerShown copies _timer into Progress.
            if (r._timerShown) r.Progress = r._timer;
        }
    }

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.TimerVisible), MethodType.Setter)]
    private static class TimerShown
    {
        private static void Postfix(bool value)
        {
            var r = Reading;
            r._timerShown = value;
            // Hiding the timer resets Progress to -1 but keeps _timer, so showing it again
            // restores the last fill without a new SetTimer call.
            r.Progress = value ? r._timer : -1f;
        }
    }

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.SetMessage))]
    private static class MessageSet
    {
        private static void Postfix(string text, ePUIMessageStyle style)
        {
            var r = Reading;
            r.Message = text ?? "";
            // The message keeps the full mapped style, while the prompt keeps only whether its
            // style is Usable.
            r.MessageStyle = InteractionReading.Style((int)style);
            r.Version++;
        }
    }

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.MessageVisible), MethodType.Setter)]
    private static class MessageShown
    {
        private static void Postfix(bool value)
        {
            Reading.MessageVisible = value;
            Reading.Version++;
        }
    }

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.SetMessageTimer))]
    private static class MessageTimerSet
    {
        private static void Postfix(float fill)
        {
            var r = Reading;
            r._messageTimer = Ease.Clamp01(fill);
            // Same scheme as the prompt timer, with its own stored fill and visibility flag.
            if (r._messageTimerShown) r.MessageProgress = r._messageTimer;
        }
    }

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(InteractionGuiLayer), nameof(InteractionGuiLayer.MessageTimerVisible), MethodType.Setter)]
    private static class MessageTimerShown
    {
        private static void Postfix(bool value)
        {
            var r = Reading;
            r._messageTimerShown = value;
            r.MessageProgress = value ? r._messageTimer : -1f;
        }
    }
}
