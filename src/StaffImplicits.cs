namespace PassiveTree
{
    // The staves' shared implicit: projectiles of one cast may all strike the same target.
    public static class StaffImplicits
    {
        public static readonly Implicits.Def Shotgun = new Implicits.Def
        {
            Id = "staff-shotgun",
            Text = "Projectiles of one cast may all strike the same target",
            Grants = v => new Mod(Stat.VolleyShotgun, 1f) { Form = Form.Flat },
        };

        // The fallback row of spell weapons without a registration of their own.
        public static readonly Implicits.Def SpellDamage = new Implicits.Def
        {
            Id = "staff-spell-damage",
            Text = "{0}% increased spell damage",
            Grants = v => new Mod(Stat.DamagePct, v / 100f) { Form = Form.Inc, Overs = new[] { Subject.Spell } },
        };

        static StaffImplicits()
        {
            // Every listed staff rolls it, always at 1.
            foreach (var id in new[] { "StaffLightning", "PT_StaffStorm", "StaffClusterbomb" })
                Implicits.Register(id, Shotgun, 1, 1);
        }

        /// <summary>
        /// Calling this forces the static constructor to run and register the staves.
        /// </summary>
        public static void Touch() { }
    }
}
