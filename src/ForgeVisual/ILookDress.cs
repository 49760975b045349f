using System;

namespace ForgeVisual;

/// <summary>A look worn on a body (<see cref="PlayerLooks.Dress"/>); disposing it takes the look off.</summary>
public interface ILookDress : IDisposable
{
}
