using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// The mods' claims on the game's own HUD: each, while active, hides some parts and keeps others
/// up. <see cref="Hidden"/> is what the active claims hide between them, less what any of them
/// keeps; <see cref="Version"/> moves whenever that may have changed.
/// </summary>
internal sealed class GameHudClaims
{
    internal sealed class Claim
    {
        internal Claim(string id) => Id = id;

        internal string Id { get; }
        internal bool Active { get; set; }
        internal GameHudPart Hides { get; set; }
        internal GameHudPart Keep { get; set; }
    }

    private readonly List<Claim> _claims = new();

    internal int Version { get; private set; }

    /// <summary>A new claim, off until it is turned on.</summary>
    internal Claim Add(string id, GameHudPart hides = GameHudPart.None, GameHudPart keep = GameHudPart.None)
    {
        var claim = new Claim(id) { Hides = hides, Keep = keep };
        _claims.Add(claim);
        Version++;
        return claim;
    }

    internal void SetActive(Claim claim, bool on)
    {
        if (claim.Active == on) return;
        claim.Active = on;
        Version++;
    }

    internal void SetHides(Claim claim, GameHudPart parts)
    {
        claim.Hides = parts;
        Version++;
    }

    internal void SetKeep(Claim claim, GameHudPart parts)
    {
        claim.Keep = parts;
        Version++;
    }

    internal void Remove(Claim claim)
    {
        claim.Active = false;
        if (_claims.Remove(claim)) Version++;
    }

    /// <summary>Whether any claim is active.</summary>
    internal bool AnyActive
    {
        get
        {
            foreach (var claim in _claims)
                if (claim.Active) return true;
            return false;
        }
    }

    /// <summary>What the active claims hide, less what any of them keeps up.</summary>
    internal GameHudPart Hidden
    {
        get
        {
            GameHudPart hides = GameHudPart.None, keep = GameHudPart.None;
            foreach (var claim in _claims)
            {
                if (!claim.Active) continue;
                hides |= claim.Hides;
                keep |= claim.Keep;
            }
            return hides & ~keep;
        }
    }

    /// <summary>Turns every claim off; the ones that were on are returned so their owners can be told.</summary>
    internal List<Claim> ReleaseAll()
    {
        var released = new List<Claim>();
        foreach (var claim in _claims)
        {
            if (!claim.Active) continue;
            claim.Active = false;
            released.Add(claim);
        }
        if (released.Count > 0) Version++;
        return released;
    }
}
