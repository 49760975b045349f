using System.Text.Json;

namespace ForgeCore;

/// <summary>
/// How many times the current expedition has cleared, for every objective this build
/// distinguishes: the main one, the secondary and third ones, all of them together, and
/// without boosters.
/// </summary>
/// <remarks>
/// A record: equality lets a listener tell a restated progress from a changed one.
/// </remarks>
public readonly record struct ExpeditionProgress(
    int Main,
    int Secondary,
    int Third,
    int AllClear,
    int NoBooster
)
{
    /// <summary>Whether the main objective has been cleared at least once.</summary>
    public bool Cleared => Main > 0;
}
