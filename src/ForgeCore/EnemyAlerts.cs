namespace ForgeCore;

/// <summary>
/// Where an alert's notion of awareness gets to disagree with the enemy's own.
/// </summary>
public static class EnemyAlerts
{
    // The game's locomotion state values, spelled out.
    private const int Hibernate = 14;
    private const int HibernateWakeUp = 15;
    private const int StuckInGlue = 17;

    /// <summary>
    /// What an alert should be once the enemy's locomotion state is taken into account: a hibernating enemy
    /// is sleeping, one waking from hibernation is awake, and a sleeping alert on an enemy in any other
    /// state, bar stuck in glue, is hunting.
    /// </summary>
    public static EnemyAlert Settle(EnemyAlert mode, int locomotion)
    {
        // No alert, or a locomotion state of 0 (unknown), leaves the alert as it is.
        if (mode == EnemyAlert.Off || locomotion == 0)
        {
            return mode;
        }

        if (locomotion == Hibernate)
        {
            return EnemyAlert.Sleeping;
        }

        if (locomotion == HibernateWakeUp)
        {
            return EnemyAlert.Awake;
        }

        // A sleeping alert on an enemy stuck in glue stays sleeping; every other alert outside
        // hibernation is kept.
        return mode != EnemyAlert.Sleeping || locomotion == StuckInGlue ? mode : EnemyAlert.Hunting;
    }
}
