namespace ForgeVisual;

/// <summary>
/// What a player says about themselves to the other modded players: the provider that serves one named visual and the data it was given.
/// A look without <see cref="Data"/> keeps the library's default.
/// </summary>
public readonly record struct PlayerLook(string ProviderId, byte[]? Data);

/// <summary>Which provider serves a visual's looks: one at a time, the first to provide keeping it until it withdraws.</summary>
internal sealed class LookRouter<TProvider> where TProvider : class
{
    /// <summary>
    /// Set and cleared together with Provider.
    /// </summary>
    public string? Id { get; private set; }

    public TProvider? Provider { get; private set; }

    /// <summary>Assigns the provider; refused if the look is someone else's.</summary>
    public bool Provide(string id, TProvider provider)
    {
        // The first holder keeps the look: a second provider is refused, even under the same id,
        // until the holder withdraws.
        if (Provider is not null)
        {
            return false;
        }

        Id = id;
        Provider = provider;
        return true;
    }

    /// <summary>Releases the look, if this provider holds it.</summary>
    public void Withdraw(TProvider provider)
    {
        // Compared by reference, so a provider that does not hold the look cannot release it.
        if (!ReferenceEquals(Provider, provider))
        {
            return;
        }

        Provider = null;
        Id = null;
    }

    /// <summary>The provider that serves this look, or null - the library's default kept - when none is held, the look has no data, or it names another provider.</summary>
    public TProvider? For(PlayerLook look) => Provider is not null && look.Data is not null && Id == look.ProviderId ? Provider : null;
}
