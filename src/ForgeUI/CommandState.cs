namespace ForgeUI;

/// <summary>
/// Whether a command can be used now: its uses left (-1 for no limit) and the whole seconds of
/// cooldown it still has.
/// </summary>
public readonly struct CommandState
{
    public CommandState(int uses, int cooldownSeconds)
    {
        Uses = uses;
        CooldownSeconds = cooldownSeconds;
    }

    public int Uses { get; }
    public int CooldownSeconds { get; }

    /// <summary>Out of uses: a limit that has reached zero.</summary>
    public bool Spent => Uses == 0;

    /// <summary>Still cooling down.</summary>
    public bool Cooling => CooldownSeconds > 0;

    /// <summary>Whether it can be used now.</summary>
    public bool Ready => !Spent && !Cooling;
}
