/*
 * Turns Trigger values into the English phrases used in passive text. Name holds the base phrase
 * for each trigger. Say passes that phrase to L.Id under the key "trigger.<EnumName>". After
 * rewords it as a noun phrase and passes it under "trigger.after.<EnumName>". A trigger with no
 * phrase yields an empty string from all three. Suffered sorts triggers by the enum's numeric
 * order.
 */
namespace PassiveTree
{
    public static class TriggerText
    {
        /// <summary>
        /// Any value without a case, None among them, falls to the empty string. Say and After test
        /// for that and return empty without calling L.Id, so a new Trigger needs a case here
        /// before it can appear in text.
        /// </summary>
        public static string Name(Trigger t)
        {
            switch (t)
            {
                case Trigger.Hit: return "on hit";
                case Trigger.Crit: return "on crit";
                case Trigger.Stagger: return "on stagger";
                case Trigger.Kill: return "on kill";
                case Trigger.Block: return "on block";
                case Trigger.Parry: return "on parry";
                case Trigger.Evade: return "on evade";
                case Trigger.Cast: return "on spell cast";
                case Trigger.Knockback: return "on knockback";
                case Trigger.MeadConsumed: return "on drinking a mead";
                case Trigger.PrimaryAttackHit: return "on attack hit";
                case Trigger.TrinketActivation: return "on trinket activation";
                case Trigger.Dodge: return "on dodge";
                case Trigger.Ignite: return "on ignite";
                case Trigger.Poison: return "on poison";
                case Trigger.Freeze: return "on freeze";
                case Trigger.Shock: return "on shock";
                case Trigger.Bleed: return "on bleed";
                case Trigger.Gather: return "on gather";
                case Trigger.Chop: return "on chop";
                case Trigger.Mine: return "on mine";
                case Trigger.Catch: return "on catch";
                case Trigger.Harvest: return "on harvest";
                case Trigger.Smelt: return "on smelt";
                case Trigger.Brew: return "on brew";
                case Trigger.Craft: return "on craft";
                case Trigger.Build: return "on build";
                case Trigger.Jump: return "on jump";
                case Trigger.Glancing: return "on glancing blow";
                case Trigger.Sprint: return "on sprint";
                case Trigger.ConsecutiveHits: return "on consecutive hits";
                case Trigger.Landed: return "on landing";
                case Trigger.ReloadStart: return "on reload start";
                case Trigger.MinionSacrifice: return "on sacrificing a minion";
                case Trigger.HasteGained: return "when you gain Haste";
                case Trigger.KillNearby: return "on a nearby kill";
                case Trigger.DotApplied: return "on applying damage over time";
                case Trigger.WasHit: return "when hit";
                case Trigger.WasCrit: return "when crit";
                case Trigger.WasStaggered: return "when staggered";
                case Trigger.WasBlocked: return "when blocked";
                case Trigger.WasParried: return "when parried";
                case Trigger.WasIgnited: return "when ignited";
                case Trigger.WasPoisoned: return "when poisoned";
                case Trigger.WasFrozen: return "when frozen";
                case Trigger.WasShocked: return "when shocked";
                case Trigger.WasBleeding: return "when bleeding";
                case Trigger.Died: return "when killed";
                case Trigger.WasMortal: return "when struck down";
                case Trigger.ArmourBroken: return "on fully breaking an enemy's armour";
                case Trigger.MeadEnded: return "when a mead's effect ends";
                case Trigger.MinionDied: return "when your minion is killed";
                default: return "";
            }
        }
        public static string After(Trigger t)
        {
            string a;
            switch (t)
            {
                // These explicit cases are the ones where dropping the prefix from Name would read
                // poorly; "on dodge" would become "dodge" instead of "a dodge".
                case Trigger.Dodge: a = "a dodge"; break;
                case Trigger.Evade: a = "evading a hit"; break;
                case Trigger.Stagger: a = "staggering an enemy"; break;
                case Trigger.Parry: a = "a parry"; break;
                case Trigger.Block: a = "a block"; break;
                case Trigger.Hit: a = "a hit"; break;
                case Trigger.Crit: a = "a critical hit"; break;
                case Trigger.Kill: a = "a kill"; break;
                case Trigger.Jump: a = "a jump"; break;
                case Trigger.Sprint: a = "a sprint"; break;
                case Trigger.Landed: a = "landing"; break;
                case Trigger.Cast: a = "a spell cast"; break;
                case Trigger.HasteGained: a = "gaining Haste"; break;
                case Trigger.KillNearby: a = "a nearby kill"; break;
                // Every other trigger strips one leading prefix from Name. Freeze turns "on
                // freeze" into "freeze", WasFrozen turns "when frozen" into "frozen", and
                // MeadConsumed gives "drinking a mead". A phrase with neither prefix, such as the
                // empty one for None, passes through unchanged.
                default:
                    a = Name(t);
                    if (a.StartsWith("on ")) a = a.Substring(3);
                    else if (a.StartsWith("when ")) a = a.Substring(5);
                    break;
            }
            // The key differs from Say's, so the noun-phrase form has its own entry apart from the
            // plain phrase.
            return a.Length == 0 ? "" : L.Id("trigger.after." + t.ToString(), a);
        }
        // True for triggers that fire on something done to the player.
        public static bool Suffered(Trigger t)
        {
            // The test uses the enum's numeric order, so it holds only while the suffered triggers
            // are declared contiguously from WasHit to WasMortal. Adding or moving an enum value
            // changes which triggers count.
            return t >= Trigger.WasHit && t <= Trigger.WasMortal;
        }
        public static string Say(Trigger t)
        {
            string name = Name(t);
            // An empty name returns at once, so L.Id is never called with an empty default.
            return name.Length == 0 ? "" : L.Id("trigger." + t.ToString(), name);
        }
    }
}
