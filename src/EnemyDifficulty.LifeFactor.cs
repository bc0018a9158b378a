namespace PassiveTree
{
    public static partial class EnemyDifficulty
    {
        /// <summary>The health multiplier the difficulty gives this creature, the health twin of DamageFactor.</summary>
        public static float LifeFactor(Character c) => Desired(c, true);
    }
}
