namespace ForgeVisual;

/// <summary>A run of whole triangles in a model's indices, drawn with one of its materials.</summary>
public sealed record ImportedSubmesh(int IndexStart, int IndexCount, int Material);
