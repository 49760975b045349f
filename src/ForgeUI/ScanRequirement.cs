namespace ForgeUI;

/// <summary>Who a scan needs in it: anyone, the whole team, or one player alone.</summary>
public enum ScanRequirement : byte { Any, All, Solo }
