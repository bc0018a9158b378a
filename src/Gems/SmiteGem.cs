/*
 * Turns each sceptre blow into a Smite cast, once it has checked the player, charged eitr and
 * entered the gem's scope. GrantedGems registers the gem and its fixed numbers. Strike is the
 * entry point for each trigger. It finds the working gem node on the held sceptre, pays through
 * Pay and Price, and then lets MetaEnergy.Trigger run the cast inside the node's scope. Price
 * calls the game's GetAttackEitr with the pricing flag set, and the postfix rescales that result
 * to the gem's cost. With the flag unset, the postfix returns zero for the local player's sceptre
 * attacks.
 */
using System; using System.Collections.Generic; using HarmonyLib; using UnityEngine;
namespace PassiveTree.Gems {
    public static class SmiteGem {
        public const string Id = "granted-smite"; public const float Step = 50f;
        /// <summary>
        /// The pricing flag is per thread, so it only affects GetAttackEitr calls made on the
        /// thread that is running Price.
        /// </summary>
        private static GemDef def; public static int Strikes, Casts, Unpaid; public static float LastConsumed, LastPaid; [ThreadStatic] private static bool pricing;
        public static bool Is(GemDef d) { return d != null && d.Id == Id; }
        /// <summary>
        /// The definition is looked up on first access and cached from then on.
        /// </summary>
        public static GemDef Def { get { return def ?? (def = GemGrants.Of(Stat.Smite)); } }
        internal static IEnumerable<GemDef> GrantedGems() {
            ItemGrants.Register("PT_SceptrePious", Stat.Smite, true);
            var g = GemCatalog.Grant(Id, "Smite", Role.Gift, Stat.Smite, ActionSlot.None, "Sceptres",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Lightning | Tag.Fire | Tag.Spell | Tag.Strike | Tag.MetaSpell,
                new[] { Subject.SmiteBolt }, "v2:shock",
                "With a sceptre in hand, each blow of the sceptre and each landing of a thrown sceptre casts Smite, a <link=\"strike\">strike</link>: yellow lightning falls on the enemy hit, or in front of you, and deals the sceptre's elemental damage - fire, frost, lightning, poison and spirit - to the enemies around it as a spell; each additional strike calls one more bolt onto another enemy nearby. Each cast first adds {gain} <link=\"meta-energy\">energy</link> to this gem, then consumes it in whole steps of {step}; what is left stays for the next cast. Each trigger costs {eitr} eitr, shared by all its strikes; without enough eitr the blow is the plain blunt blow. Without this gem the sceptre strikes with its blunt damage alone.",
                Array.Empty<Mod>());
            g.Takes = HitData.DamageType.Fire | HitData.DamageType.Frost | HitData.DamageType.Lightning | HitData.DamageType.Poison | HitData.DamageType.Spirit;
            g.Num("gain", Step, false).Num("step", Step, false).Num("eitr", 5f, false).Num("capacity", 2f, false);
            g.Fixed.Add("gain"); g.Fixed.Add("step"); g.PaidIn("eitr");
            // Grants one extra strike per Step of consumed energy, so consuming 100 energy gives 2
            // extra strikes.
            g.Own = new[] { Mod.PerSource(Stat.ExtraStrikes, 1f, AffixSource.EnergyConsumed, Step) };
            g.RowWithoutBoard = true; g.ArtStandIn = "item:PT_SceptrePious"; yield return g;
        }
        public static Node HandNode(ItemDrop.ItemData sceptre) { return ItemGrants.NodeOf(GemPlayer.Scheme, sceptre, n => n.Works && Is(n.Def)); }
        public static void Strike(Player p, ItemDrop.ItemData sceptre, Action cast) {
            if (p == null || p != Player.m_localPlayer || cast == null) return;
            // In this mode there is no node lookup and no payment, and LastConsumed reads zero.
            if (GemGrants.RowsDirect) { LastConsumed = 0f; Casts++; cast(); return; }
            var n = HandNode(sceptre); if (n == null) return;
            // A failed payment is counted, and no cast runs.
            if (!Pay(p, sceptre)) { Unpaid++; return; }
            Strikes++; var tok = GemScope.Enter(n);
            // LastConsumed is captured inside the callback, so it holds the energy consumed by
            // this trigger. Leave sits in finally so the scope closes even if the cast throws.
            try { MetaEnergy.Trigger(n, () => { LastConsumed = MetaEnergy.LastConsumed; Casts++; cast(); }); }
            finally { GemScope.Leave(tok); }
        }
        private static bool Pay(Player p, ItemDrop.ItemData sceptre) {
            var cost = Price(p, sceptre); LastPaid = 0f;
            if (cost <= 0f) return true;
            // The 0.001 slack lets a float shortfall pass: with cost 5, rate 1 and 4.9995 eitr,
            // the check still succeeds.
            if (p.GetEitr() + 0.001f < cost * Game.m_eitrRate) return false;
            p.UseEitr(cost); LastPaid = cost; return true;
        }
        public static float Price(Player p, ItemDrop.ItemData sceptre) {
            var attack = sceptre?.m_shared?.m_attack;
            if (p == null || attack == null || !Sceptres.Is(sceptre)) return 0f;
            pricing = true;
            try { return Mathf.Max(0f, attack.GetAttackEitr(p, sceptre)); }
            finally { pricing = false; }
        }
        [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
        private static class Eitr {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Attack __instance, Character character, ItemDrop.ItemData weapon, ref float __result) {
                if (__result <= 0f || character == null || character != Player.m_localPlayer || !Sceptres.Is(weapon) || GemGrants.RowsDirect) return;
                // Attacks made by AltAttacks keep the cost the game computed.
                if (AltAttacks.MadeBy(__instance) != null) return;
                if (!pricing) { __result = 0f; return; }
                try {
                    var node = SmiteGem.HandNode(weapon);
                    // Scales the gem's eitr by the ratio of the game's result to the base cost.
                    // With result 10, base 10, eitr 5 and CostMore 1, the price is 10*5*1/10 = 5.
                    // A missing node or a base of zero or less gives 0, which also avoids dividing
                    // by zero.
                    var b = weapon.m_shared.m_attack.m_attackEitr; __result = node == null || b <= 0f ? 0f : __result * GemCatalog.Value(node.Def, "eitr", node.Rank) * node.Mods.CostMore / b;
                } catch (Exception e) { Guard.Report("smite: eitr", e); }
            }
        }
    }
}
