namespace PassiveTree
{
    public sealed partial class MinionLife
    {
        // Quality stored under QualityKey (1..Star); a plain starter summon is quality 1.
        public enum Q { Starter = 1 }
    }
}
