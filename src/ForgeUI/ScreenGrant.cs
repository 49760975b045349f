namespace ForgeUI;

/// <summary>What <see cref="ScreenArbiter.Request"/> answers: the slot is the caller's, it was taken from a weaker holder, or the caller waits its turn.</summary>
internal enum ScreenGrant : byte { Granted, Preempted, Waiting }
