using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A command in the commands strip: its name, arrow code and accent colour, with its uses
/// and cooldown.
/// </summary>
public sealed class CommandItem
{
    /// <summary>
    /// -1 is the default uses value.
    /// </summary>
    public int Uses { get; set; } = -1;

    public CommandItem(string name, IReadOnlyList<ArrowDirection> code, Color accent)
    {
        Name = name ?? throw new System.ArgumentNullException(nameof(name));
        Code = code ?? throw new System.ArgumentNullException(nameof(code));
        Accent = accent;
    }

    public string Name { get; }
    public IReadOnlyList<ArrowDirection> Code { get; }
    /// The command's accent colour.
    public Color Accent { get; }

    public int CooldownSeconds { get; private set; }
    public float CooldownProgress { get; private set; }

    public void SetCooldown(double remaining, double total)
    {
        // Written as !(x > 0), so zero, negative and NaN remaining all clear the cooldown.
        if (!(remaining > 0d))
        {
            CooldownSeconds = 0;
            CooldownProgress = 0f;
            return;
        }
        // Rounded up, so 0.2 s left still shows 1.
        CooldownSeconds = (int)System.Math.Ceiling(remaining);
        // Progress is the elapsed share; a total of zero or less shows 0.
        CooldownProgress = total > 0d ? 1f - CooldownMath.Remaining01((float)remaining, (float)total) : 0f;
    }

    public CommandState State => new(Uses, CooldownSeconds);
}
