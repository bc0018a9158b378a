/*
 * Shows lingering tar pools on the ground and gives the player a ranged test kit from the console.
 * PitchLook turns three RangedFx cues into calls that lay, ignite or remove a pool. Each pool is
 * stored in one dictionary keyed by the cue's id. A Player.Update postfix sweeps out expired
 * pools, and ZNet shutdown clears them all. RangedKit.Run hands over the chosen group's items and
 * gems, sets the session's stamina and eitr bonus and spawns dummies, then a coroutine equips the
 * weapon and tops up stamina and eitr.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree.RangedGroup
{
    public static class PitchLook
    {
        // the pitch pool on the ground - a dark, slightly rising steam, nothing bright.
        public static int Count => pools.Count;
        /// <summary>
        /// One entry per cue id; Lay always clears an existing entry for that id first, so a
        /// repeated splash replaces rather than stacks.
        /// </summary>
        private static readonly Dictionary<long, Pool> pools = new Dictionary<long, Pool>();
        private static readonly Color Tar = new Color(0.07f, 0.06f, 0.05f);

        /// <summary>
        /// Runs on the first access to any static member of PitchLook, including the Sweep postfix
        /// reading pools, so the listeners exist only from then on.
        /// </summary>
        static PitchLook()
        {
            // The splash's size is negated into the radius, so a cue size of -3 lays a pool of
            // radius 3; a positive size gives a negative radius, which the 0.5 floors below then
            // override.
            RangedFx.Listeners[RangedFx.Cue.PitchSplash] = (at, dir, size, seconds, id) => Lay(id, at, -size, seconds);
            RangedFx.Listeners[RangedFx.Cue.PitchIgnite] = (at, dir, size, value, id) => Burn(id, at);
            RangedFx.Listeners[RangedFx.Cue.PitchGone] = (at, dir, size, value, id) => Remove(id);
        }

        private static void Lay(long id, Vector3 at, float radius, float seconds)
        {
            if (Env.Headless) return;                     // the server keeps no pools on the ground; the owner (client) shows them
            // Clears an earlier pool with the same id so its disc and bubbles are not orphaned
            // when the entry is overwritten.
            Remove(id);
            // Radius and duration are floored at 0.5 for the disc only; the stored expiry below
            // uses the unfloored seconds.
            var disc = GroundTelegraph.Zone(at, Mathf.Max(0.5f, radius), Mathf.Max(0.5f, seconds), DangerTheme.Poison);
            if (disc != null) disc.Tint(Tar);
            GameObject bubbles = null;
            var steam = WaveFx.Resolve("fx_tar_bubbles");
            if (steam != null)
            {
                bubbles = Fx.Local(steam, at + Vector3.up * 0.05f, Quaternion.identity);
                if (bubbles != null)
                    foreach (var emitter in bubbles.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // Hierarchy scaling lets the emitters follow their parent's scale, and
                        // looping keeps the bubbles going until Remove destroys them instead of
                        // ending after one cycle.
                        var main = emitter.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy; main.loop = true;
                        // Widens the emitter to at least 80% of the pool: a radius of 3 gives a
                        // shape radius of at least 2.4.
                        var shape = emitter.shape; if (shape.enabled) shape.radius = Mathf.Max(shape.radius, radius * 0.8f);
                    }
            }
            // The sweep drops this entry 0.5 s after Until, e.g. a pool laid at time 10 for 6 s
            // goes after time 16.5.
            pools[id] = new Pool { Disc = disc, Bubbles = bubbles, Until = Time.time + seconds };
        }

        private static void Burn(long id, Vector3 at)
        {
            // Remove also runs on a headless server, where Lay stored nothing, so there it does
            // nothing.
            Remove(id);
            var fire = WaveFx.Resolve("vfx_Burning");
            if (fire != null && !Env.Headless)
            {
                // The fire effect is destroyed on its own after 2.5 s and is never tracked in
                // pools.
                var f = Fx.Local(fire, at + Vector3.up * 0.2f, Quaternion.identity);
                if (f != null) UnityEngine.Object.Destroy(f, 2.5f);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Sweep
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's update sweeps, so the check runs once per frame however
                // many players exist.
                if (__instance != Player.m_localPlayer || pools.Count == 0) return;
                List<long> gone = null;
                // Expired ids are gathered first because removing from a Dictionary while
                // enumerating it throws; the list is only allocated when something has expired.
                foreach (var kv in pools) if (Time.time > kv.Value.Until + 0.5f) { (gone ?? (gone = new List<long>())).Add(kv.Key); }
                if (gone != null) foreach (var id in gone) Remove(id);
            }
        }

        private static void Remove(long id)
        {
            // Unknown ids are ignored, so a PitchGone arriving after a burn or sweep is harmless.
            if (!pools.TryGetValue(id, out var p)) return;
            if (p.Disc != null) p.Disc.Release();
            if (p.Bubbles != null) UnityEngine.Object.Destroy(p.Bubbles);
            pools.Remove(id);
        }

        private sealed class Pool { public GroundTelegraph Disc; public UnityEngine.GameObject Bubbles; public float Until; }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Exit
        {
            /// <summary>
            /// The keys are copied for the same reason as in the sweep, and clearing here keeps no
            /// pool alive past leaving the world.
            /// </summary>
            private static void Prefix() { foreach (var id in new List<long>(pools.Keys)) Remove(id); }
        }
    }

    public static class RangedKit
    {
        /// <summary>
        /// Builds one result line per step and returns them joined by newlines; a missing or
        /// unknown group argument falls back to bows.
        /// </summary>
        public static string Run(Player p, string[] args)
        {
            // The casts use Unity's object comparison, so destroyed objects count as null too.
            if ((UnityEngine.Object)p == (UnityEngine.Object)null || (UnityEngine.Object)ObjectDB.instance == (UnityEngine.Object)null) return "no character";
            // 7.0 DEV: the group behind the weapon - «ranged [bows|crossbows|bombs|sceptres]»,
            // bows by default. The weapons, their ammunition, the band's gems on the board,
            // three dummies ahead.
            string ranged = args != null && args.Length > 0 && groups.ContainsKey(args[0]) ? args[0] : "bows";
            var pack = groups[ranged];
            var lines = new System.Collections.Generic.List<string>();
            for (int i = 0; i < pack.items.Length; i++)
                lines.Add(KitTools.Item(p, pack.items[i], pack.items[i].StartsWith("Arrow") || pack.items[i].StartsWith("Bolt") ? 100 : pack.items[i].StartsWith("Bomb") ? 20 : 1, ItemRarity.Common));
            bool placed = true;                                        // the first gem goes on the board for a shot
            for (int i = 0; i < pack.gems.Length; i++)
            {
                var def = GemCatalog.Find(pack.gems[i]);
                if (def == null) { lines.Add("no gem " + pack.gems[i]); continue; }
                var g = GemItems.ItemOf(new GemInstance { Def = def, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 });
                if (!DevKits.Put(p, g)) { lines.Add(GemCatalog.Name(def) + ": no room in the bag"); continue; }
                // QuickPlace returns null on success or a reason otherwise; the slot is used by
                // the first gem that reached the bag, even if placing failed, while gems not found
                // or with no room leave it free.
                if (placed) { string why = GemPlayer.QuickPlace(g); lines.Add(GemCatalog.Name(def) + (why == null ? " put on the board" : " stays in the bag: " + why)); placed = false; }
                else lines.Add(GemCatalog.Name(def) + " in the bag");
            }
            // Clearing first makes a repeated run replace the +150 bonus instead of stacking it;
            // DevAffixesChanged comes after all the adds.
            Progress.DevAffixes.Clear();                               // the group does what it is meant to: a little more of what it needs
            Progress.DevAffixes.Add(new Mod(Stat.MaxStaminaFlat, 150f));
            Progress.DevAffixes.Add(new Mod(Stat.MaxEitrFlat, 150f));
            Progress.DevAffixesChanged();
            lines.Add("this session: +150 maximum stamina and eitr");
            // Old dummies go first, so repeated runs always leave exactly three, at 5, 8 and 11.
            Dummy.Clear();
            float[] dist = { 5f, 8f, 11f };
            for (int i = 0; i < dist.Length; i++) lines.Add(Dummy.SpawnAround("Draugr", dist[i], 0f));
            lines.Add(pack.note + " «pt_dummy clear» removes the dummies; pt_kit ranged bows|crossbows|bombs|sceptres.");
            // taken out, stamina and eitr filled - pouring them before the draw charges nothing.
            p.StartCoroutine(Ready(p, pack.items[0]));
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Waits 0.3 s, then tries up to 15 times, 0.2 s apart, to equip the first kit item, found
        /// by its drop prefab name; it stops once the item is equipped or missing, and it never
        /// equips mid-attack.
        /// </summary>
        private static System.Collections.IEnumerator Ready(Player p, string weapon)
        {
            yield return new UnityEngine.WaitForSeconds(0.3f);
            for (int i = 0; (UnityEngine.Object)p != (UnityEngine.Object)null && i < 15; i++)
            {
                ItemDrop.ItemData held = null;
                foreach (var it in p.GetInventory().GetAllItems())
                    if ((UnityEngine.Object)it.m_dropPrefab != (UnityEngine.Object)null && it.m_dropPrefab.name == weapon) { held = it; break; }
                if (held == null) break;
                if (p.IsItemEquiped(held)) break;
                if (!p.InAttack()) p.EquipItem(held);
                yield return new UnityEngine.WaitForSeconds(0.2f);
            }
            // The player can be destroyed during the waits, so the top-up is skipped then.
            if ((UnityEngine.Object)p == (UnityEngine.Object)null) yield break;
            // Adding 1000 fills both bars after the equip, once the +150 bonus has raised their
            // maximums.
            p.AddStamina(1000f); p.AddEitr(1000f);
            AltAttacks.Refresh();                                      // the band's presence reaches this hand at once
        }

        // the groups: weapon, ammunition, the band's gems, and the keys that use them.
        private static readonly Dictionary<string, (string[] items, string[] gems, string note)> groups
            = new Dictionary<string, (string[] items, string[] gems, string note)>
        {
            { "bows", (new[] { "BowFineWood", "ArrowWood" },
                       new[] { "tech-barrage", "tech-spore-arrow", "tech-escape-shot" },
                       "LMB drawn: Barrage - a line of four arrows. Put Spore Arrow or Escape Shot on the board: MMB is the quick shot (pods on the ground / a hop back with a chilling shot).") },
            { "crossbows", (new[] { "CrossbowArbalest", "BoltIron" },
                       new[] { "tech-scatter-bolt", "tech-ap-rounds", "tech-pitch-grenade" },
                       "LMB: Scatter Bolt - a cone of fragments. Armour-Piercing Rounds instead: three light bolts per reload. Pitch Grenade on the board: MMB lobs a tar flask; fire ignites the pool.") },
            { "bombs", (new[] { "BombOoze" },
                       new[] { "tech-cluster-charge", "tech-flash-powder", "tech-cooked-fuse" },
                       "LMB: Cluster Charge - the bomb cracks into bomblets. Cooked Fuse instead: hold LMB to cook (past 3 s it blows in your hand). Flash Powder on the board: MMB throws a flash, no bomb spent.") },
            { "sceptres", (new[] { "PT_SceptrePious" },
                       new[] { "tech-hallowed-ground", "tech-war-banner" },
                       "MMB: Hallowed Ground - a gold disc that heals you and burns them. War Banner: hit with the sceptre to fill valour, then press the sceptre's hotbar key to plant the banner.") },
        };

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            /// <summary>
            /// Registers the command each time the terminal initialises, with Run as its handler.
            /// </summary>
            private static void Postfix()
            {
                DevKits.Register("ranged", "[bows|crossbows|bombs|sceptres] - the ranged skills 7.0: the group's weapons and ammunition, its gems (the first on the board), three dummies ahead", RangedKit.Run);
            }
        }
    }
}
