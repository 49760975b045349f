namespace ForgeCore;

// One expedition clear as it is counted into a Rundown's progression record.
public readonly record struct ExpeditionClear(
    uint RundownId,
    int Tier,
    int Index,
    bool Main,
    bool Secondary,
    bool Third,
    bool AllClear,
    bool NoBooster);
