namespace ForgeAudio;

/// <summary>A bus of cues.forge: the category its cues play in, its gain, its seats and which
/// categories it ducks while it plays.</summary>
internal sealed class BusDefinition
{
    internal string Name = "";
    internal AudioCategory Category;
    internal float Gain = 1f;
    /// <summary>How many voices the bus plays at once; 0 is no limit.</summary>
    internal int Seats;
    internal AudioCategory[] Duck = [];
    internal int DuckMask;
    /// <summary>How far the ducked categories go down while a voice of this bus plays.</summary>
    internal float DuckDb = -6f;
}
