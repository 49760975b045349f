namespace ForgeUI;

/// <summary>A colour as plain numbers, 0 to 1 each, for the shapes and items built without Unity.</summary>
internal readonly struct HudColour
{
    public HudColour(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }
}
