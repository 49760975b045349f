namespace ForgeUI;

/// <summary>How a timeline mark is drawn in its lane.</summary>
public enum TimelineShape : byte { Tick, Triangle, Cross, Plus, Diamond, Square }
