using System.Collections.Generic;

namespace ForgeUI.Internal;

/// <summary>The questions waiting, the first one shown; its version goes up with each change.</summary>
internal sealed class ConfirmQueue
{
    private readonly List<ConfirmQuestion> _waiting = new();

    /// <summary>Goes up each time the question shown changes.</summary>
    internal int Version { get; private set; }

    /// <summary>Whether a question is waiting.</summary>
    internal bool Showing => _waiting.Count > 0;

    /// <summary>The question shown, or null.</summary>
    internal ConfirmQuestion Current => _waiting.Count > 0 ? _waiting[0] : null;

    internal void Add(ConfirmQuestion question)
    {
        _waiting.Add(question);
        if (_waiting.Count == 1) Version++;
    }

    /// <summary>Answers the question shown and shows the next.</summary>
    internal void Answer(ConfirmAnswer answer)
    {
        if (_waiting.Count == 0) return;
        var question = _waiting[0];
        _waiting.RemoveAt(0);
        Version++;
        question.Answer(answer);
    }
}
