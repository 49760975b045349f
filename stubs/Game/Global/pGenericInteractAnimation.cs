// Stand-in for the game's pGenericInteractAnimation, written from ForgeCore's callers.

/// <summary>A generic interaction's animation.</summary>
public struct pGenericInteractAnimation
{
    public TypeEnum type;

    public enum TypeEnum
    {
    }
}
