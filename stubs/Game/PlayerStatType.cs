// Stand-in for the host game: PlayerStatType, the kinds of player statistic.

public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, EnemyKillsLastHits, PlayerHits, PlayerKills, HitsTakenEnemies,
    HitsTakenPlayers, ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, DistanceAir,
    TimeInBase, TimeOutOfBase
}
