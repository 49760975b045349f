namespace ForgeUI;

using ForgeCore;

// One layer of the current objective: its tier, tag, main and sub text, status and whether it is shown.
public readonly struct ObjectiveLayer
{
    internal ObjectiveLayer(ObjectiveTier tier, string tag, string main, string sub, ObjectiveStatus status, bool visible)
    {
        Tier = tier; Tag = tag; Main = main; Sub = sub; Status = status; Visible = visible;
    }

    public ObjectiveTier Tier { get; }
    public string Tag { get; }
    public string Main { get; }
    public string Sub { get; }
    public ObjectiveStatus Status { get; }
    public bool Visible { get; }
}

/// <summary>
/// One line of the objective log: a header with its text.
/// </summary>
public readonly struct ObjectiveLine
{
    internal ObjectiveLine(string header, string text) { Header = header; Text = text; }
    public string Header { get; }
    public string Text { get; }
}
