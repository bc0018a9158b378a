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

        public WeaponProfile(WeaponKind kind, WeaponGroup groups, CombatCategory combat)
        {
            Kind = kind;
            Groups = groups;
            Combat = combat;
        }
    }
}
