/*
 * Maps enemy block names to family keys through a case-insensitive table. Several names share one
 * family, and the family is prefixed with "enemy.". A null name, or one absent from the table,
 * yields null rather than a fallback key.
 */
namespace ForgeCore;

public static class EnemyNames
{
    private static readonly Dictionary<string, string> Families = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Striker_Wave"] = "striker", ["Striker_Hibernate"] = "striker", ["Striker_Patrol"] = "striker", ["Striker_Wave_Fast"] = "fast-striker",
        ["Shooter_Wave"] = "shooter", ["Shooter_Hibernate"] = "shooter", ["Striker_Big_Wave"] = "giant", ["Striker_Big_Hibernate"] = "giant", ["Striker_Boss"] = "giant",
        ["Shooter_Big"] = "big-shooter", ["Shooter_Big_Infection"] = "big-shooter", ["Shooter_Big_RapidFire"] = "hybrid", ["Scout"] = "scout",
        ["Scout_Shadow"] = "shadow-scout", ["Scout_Bullrush"] = "charger-scout", ["Scout_zoomer"] = "zoomer-scout", ["Scout_nightmare"] = "nightmare-scout",
        ["Shadow"] = "shadow", ["Striker_Big_Shadow"] = "big-shadow", ["Striker_Bullrush"] = "charger", ["Striker_Big_Bullrush"] = "big-charger",
        ["Striker_Child"] = "baby", ["Striker_Child_Nightmare"] = "nightmare-baby", ["Striker_Berserk"] = "nightmare-striker", ["Shooter_Spread"] = "nightmare-shooter",
        ["Striker_Big_nightmare"] = "nightmare-giant", ["Birther"] = "mother", ["Birther_Boss"] = "big-mother", ["MegaMother"] = "mega-mother",
        ["Tank"] = "tank", ["Tank_Boss"] = "immortal", ["Flyer"] = "flyer", ["Flyer_Big"] = "big-flyer", ["Pouncer"] = "snatcher",
        ["Squidward"] = "kraken", ["SquidBoss_Big"] = "kraken", ["SquidBoss_Big_Complex"] = "kraken", ["SquidBoss_VS"] = "kraken", ["Cocoon"] = "cocoon"
    };

    /// <summary>
    /// For example, "striker_wave" matches "Striker_Wave" and returns "enemy.striker", while
    /// "Striker_Unknown" returns null.
    /// </summary>
    public static string? Key(string? blockName) => blockName is not null && Families.TryGetValue(blockName, out string? family) ? "enemy." + family : null;
}
