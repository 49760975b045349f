namespace ForgeCore;

/// <summary>
/// One note on the recording channel: who wrote it, what kind it is, and what it says.
///
/// A struct, so a note is built, handed over and sent without a heap allocation of its own.
/// </summary>
public readonly record struct RecordingNote(string ModId, string Kind, string Payload, bool Mark);
