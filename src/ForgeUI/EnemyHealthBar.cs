using System;

namespace ForgeUI;

/// <summary>
/// A bar over an enemy's head while you can see it, for as long as your mod
/// keeps it active. Where it is drawn, how long it stays and what it says is
/// the current <see cref="EnemyHealthBarStyle"/>'s to decide.
/// </summary>
public sealed class EnemyHealthBar
{
    EnemyHealthBarStyle _style;

    internal EnemyHealthBar(string id, EnemyHealthBarStyle style)
    {
        Id = id;
        _style = style;
    }

    public string Id { get; }

    /// <summary>
    /// While true, your style draws the bars for what you hit. When no bars
    /// are active any more, what was being watched is wiped.
    /// </summary>
    public bool Active
    {
        get => EnemyHealthBars.IsOn(this);
        set => EnemyHealthBars.SetActive(this, value);
    }

    /// <summary>
    /// How the bars look. <c>null</c> throws; a style that will not do is
    /// refused in the log and the old one kept.
    /// </summary>
    public EnemyHealthBarStyle Style
    {
        get => _style;
        set
        {
            // A non-null problem keeps the old style. Only null throws.
            ArgumentNullException.ThrowIfNull(value);
            var problem = value.Problem();
            if (problem is not null)
            {
                Plugin.Error("ui-enemy-health-bar-style-refused", $"{Id}: enemy health bar style refused: {problem}.");
                return;
            }
            _style = value;
        }
    }

    /// <summary>
    /// Switched off first, so removing a bar that is still active also clears the books when it was
    /// the last one.
    /// </summary>
    public void Remove() => EnemyHealthBars.Remove(this);
}
