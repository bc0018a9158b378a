namespace PassiveTree
{
    // Вид, группы и боевая категория оружия
    public struct WeaponProfile
    {
        /// <summary>
        /// Plain value holder; the constructor sets all three fields.
        /// </summary>
        public WeaponKind Kind;
        public WeaponGroup Groups;
        public CombatCategory Combat;
        /// <summary>Held as one of a pair (Grips.InPair); set only on melee profiles.</summary>
        public bool InPair;
        /// <summary>The custom kind that shaped this profile, or null.</summary>
        public CustomKinds.Def Custom;
        /// <summary>The weapon a gem blow takes its crit chance from (GemCast.Inherit), or null.</summary>
        public ItemDrop.ItemData CritFrom;

        public WeaponProfile(WeaponKind kind, WeaponGroup groups, CombatCategory combat)
        {
            Kind = kind;
            Groups = groups;
            Combat = combat;
        }
    }
}
