/*
 * Runs an in-world self-test through Harmony patches that share static state such as On, step,
 * Phase, entry, inWorldSince and Out. A Player.Update postfix waits until the local player has
 * spent 25 seconds in the world. It then dispatches on Phase to a coroutine, a one-shot report
 * written to Out, or a survey, and otherwise ends with a quit or a logout. Other patches block
 * random events and nearby spawns while NewTryRunning is set, hold a camera placement that is
 * switched off, and log hits on marked rocks. NetQA packs requests into ZPackages and sends them
 * as routed RPCs to a helper peer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Configs;
using Jotunn.Utils;
using BepInEx;
using Jotunn.Managers;
using Selnotix.Api;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Loot;
using Recipe = global::Recipe;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Fires once per in-world session, gated by step: 2 means waiting in the world, and 3
        /// means the test has already been started.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class InWorld
        {
            static void Postfix(Player __instance)
            {
                // Only the local player counts, and only while step is 2, so other players'
                // updates and other stages of the run are ignored.
                if (!On || __instance != Player.m_localPlayer || step != 2) return;
                // On the first qualifying frame it only records the arrival time and returns; the
                // "newtry" phase also turns on god mode here.
                if (inWorldSince < 0f) { inWorldSince = Time.time; Say("в мире"); if (Phase == "newtry") { __instance.SetGodMode(true); } return; }
                // Waits 25 seconds after arrival, and longer while teleporting or in the intro.
                // Example: arrival at 100 s means the first frame at or after 125 s with neither
                // condition set proceeds.
                if (Time.time - inWorldSince < 25f || __instance.IsTeleporting() || __instance.InIntro()) return;
                // Step is advanced before any work, so an exception or a started coroutine cannot
                // make the test run again on the next frame.
                step = 3;
                try
                {
                    var sb = new StringBuilder();
                    // ClearSpawn runs for every phase except "seed" and "check", and only when the
                    // player is below a height of 3000.
                    if (Phase != "seed" && Phase != "check" && __instance.transform.position.y < 3000f) ClearSpawn(__instance);
                    if (Phase == "seed") Seed(__instance, sb);
                    // Coroutine phases return at once, so the quit or logout at the bottom of this
                    // method is not reached for them.
                    if (Phase == "zoom") { Host.StartCoroutine(ZoomThenQuit(sb)); return; }
                    else if (Phase == "shot") { Host.StartCoroutine(Shots()); return; }
                    else if (Phase == "craftshot") { Host.StartCoroutine(ByName("CraftShots")); return; }
                    else if (Phase == "ride") { Host.StartCoroutine(Rides()); return; }
                    else if (Phase == "notice") { Host.StartCoroutine(Notices()); return; }
                    else if (Phase == "chests") { Host.StartCoroutine(Chests(__instance)); return; }
                    else if (Phase == "smite") { Host.StartCoroutine(ByName("Smites", __instance)); return; }
                    else if (Phase == "vein") { Host.StartCoroutine(ByName("VeinReport", __instance)); return; }
                    else if (Phase == "chisel") { Host.StartCoroutine(Chisels(__instance)); return; }
                    else if (Phase == "rings") { Host.StartCoroutine(Test(__instance)); return; }
                    else if (Phase == "ringsoff") { Host.StartCoroutine(RingWindow(__instance)); return; }
                    else if (Phase == "lootgroups") { Host.StartCoroutine(ByName("LootGroupsTest", __instance)); return; }
                    else if (Phase == "sporehit") { Host.StartCoroutine(ByName("SporeHitTest", __instance)); return; }
                    else if (Phase == "eyerift") { Host.StartCoroutine(ByName("EyeRiftTest", __instance)); return; }
                    else if (Phase == "trinkettip") { Host.StartCoroutine(ByName("TrinketTipTest", __instance)); return; }
                    else if (Phase == "restedsplit") { Host.StartCoroutine(ByName("RestedSplitTest", __instance)); return; }
                    else if (Phase == "phantomghost") { Host.StartCoroutine(ByName("PhantomGhostTest", __instance)); return; }
                    else if (Phase == "phantomvideo") { Host.StartCoroutine(ByName("PhantomVideo", __instance)); return; }
                    else if (Phase == "bowvolley") { Host.StartCoroutine(ByName("BowVolleyTest", __instance)); return; }
                    else if (Phase == "ringshow") { Host.StartCoroutine(ByName("RingShow", __instance)); return; }
                    else if (Phase == "ringmodels") { Host.StartCoroutine(ByName("RingModels", __instance)); return; }
                    else if (Phase == "focus") { Host.StartCoroutine(ByName("FocusShow", __instance)); return; }
                    else if (Phase == "ringcraft")
                    {
                        // Recipes and the offer, without crafting.
                        var sb2 = new StringBuilder();
                        // Lists each ring in Rings.All with the first ObjectDB recipe whose
                        // crafted item's prefab name equals the ring Id.
                        foreach (var k in Rings.All)
                        {
                            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == k.Id);
                            // Produces "Id: station lvl N | item xA, item xB" with AgComma between
                            // resources, or "no recipe"; a recipe without a station shows "no
                            // station".
                            sb2.AppendLine(k.Id + ": " + (recipe == null ? "no recipe" :
                                ((bool)recipe.m_craftingStation ? recipe.m_craftingStation.name : "no station") + " lvl " + recipe.m_minStationLevel + " | " +
                                string.Join(AgComma, recipe.m_resources.Select(q => q.m_resItem.gameObject.name + " x" + q.m_amount))));
                        }
                        // Counts gear candidates whose name starts with "PT_Ring"; a null pool is
                        // reported as "pool null" rather than a count.
                        var offer = Loot.LootDrops.GearCandidates(__instance, false);
                        sb2.AppendLine("rings in the general gear pool: " + (offer == null ? "pool null" : offer.Count(g => g.name.StartsWith("PT_Ring")).ToString()));
                        // The report is written only when Out is set, but the application quits
                        // either way.
                        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb2.ToString());
                        Application.Quit();
                        return;
                    }
                    else if (Phase == "ringcmd")
                    {
                        // The inventory is cleared first, so the lines below describe only what
                        // the pt_rings command produced.
                        Clear(__instance);
                        global::Console.instance.TryRunCommand("pt_rings 60", false, true);
                        // One line per ring item: drop prefab name, rarity, the affixes with their
                        // place and with markup tags stripped by the regex, then the implicits'
                        // text.
                        var lines = __instance.GetInventory().GetAllItems().Where(i => Rings.Is(i)).Select(i =>
                            i.m_dropPrefab.name + " " + Rarity.Of(i) + " | " +
                            string.Join("; ", Selnotix.Api.Items.Affixes(i).Select(x => x.Place + " " + System.Text.RegularExpressions.Regex.Replace(x.Text, "<[^>]+>", ""))) + " | " +
                            string.Join("; ", Selnotix.Api.Items.Implicits(i).Select(x => x.Text)));
                        // Lines are joined with newlines and get a trailing newline.
                        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, string.Join("\n", lines) + "\n");
                        Application.Quit();
                        return;
                    }
                    else if (Phase == "hold") { Host.StartCoroutine(Hold()); return; }
                    else if (Phase == "chain") { Host.StartCoroutine(Chains(__instance)); return; }
                    else if (Phase == "newtry") { Host.StartCoroutine(NewTry(__instance)); return; }
                    else if (Phase == "crate")
                    {
                        // The crate report shares sb with the seed step above, but Seed only runs
                        // in the "seed" phase.
                        Crate(__instance, sb);
                        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
                        Say("опись записана: " + Out);
                        Application.Quit();
                        return;
                    }
                    else
                    {
                        // The default report chains survey, overlaps and inventory into one
                        // builder.
                        Survey(__instance, sb);
                        Overlaps(sb);
                        Inventory(sb);
                        // The first pass writes to Out and the second pass to Out plus ".second";
                        // for example, "a.txt" becomes "a.txt.second".
                        var file = entry == 0 ? Out : Out + ".second";
                        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(file, sb.ToString());
                        Say("опись записана: " + file);
                    }
                }
                catch (Exception e) { Say("проверка: " + e); }
                // Reached after the catch, so a failed report still ends the run. In the "check"
                // phase the first pass logs out instead of quitting, and the second pass quits.
                if (Phase == "check" && entry == 0) // a second pass, through a logout
                {
                    // Resetting step to 0 and inWorldSince to -1 lets the postfix wait its 25
                    // seconds again after re-entry; at is set 8 seconds ahead.
                    entry = 1; step = 0; inWorldSince = -1f;
                    at = Time.time + 8f;
                    Game.instance.Logout(true, true);
                }
                else Application.Quit();
            }
        }

        /// <summary>
        /// A Random whose NextDouble returns the fixed value given to the constructor on every
        /// call.
        /// </summary>
        private sealed class PunchResultRandom : System.Random
        {
            private readonly double roll;
            public PunchResultRandom(double value) { roll = value; }
            public override double NextDouble() { return roll; }
        }
        /// <summary>
        /// Random events are skipped entirely while NewTryRunning is set.
        /// </summary>
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.UpdateRandomEvent))]
        static class NoRaids
        {
            static bool Prefix() { return !NewTryRunning; }
        }
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        static class NoSpawnsHere
        {
            /// <summary>
            /// While NewTryRunning is set, a spawn is cancelled within 60 units (measured through
            /// RcFlat) of a set, non-zero arena or of the local player. Example: 45 units from the
            /// player is blocked, and 70 is allowed.
            /// </summary>
            static bool Prefix(Vector3 spawnPoint)
            {
                // Outside a newtry run, every spawn goes ahead unchanged.
                if (!NewTryRunning) return true;
                if (arena.HasValue && arena.Value != Vector3.zero && RcFlat(spawnPoint - arena.Value).magnitude < 60f) return false;
                var p = Player.m_localPlayer;
                return p == null || RcFlat(spawnPoint - p.transform.position).magnitude >= 60f;
            }
        }

        /// Where the camera sits, re-set after the game's LateUpdate.
        private sealed class AuraCam
        {
            /// <summary>
            /// The player to frame; a null value leaves the game's camera untouched.
            /// </summary>
            public static Player Who;
            /// <summary>
            /// The radius that scales the camera distance.
            /// </summary>
            public static float R;

            [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
            static class Place
            {
                /// <summary>
                /// Prepare returns false, so Harmony does not apply this patch.
                /// </summary>
                static bool Prepare() { return false; }
                static void Postfix(GameCamera __instance)
                {
                    if (AuraCam.Who == null) return;
                    // Distance grows with R; for R = 2, back is 5.4 and up is 4.3.
                    float back = AuraCam.R * 1.45f + 2.5f, up = AuraCam.R * 1.05f + 2.2f;
                    var at = AuraCam.Who.transform.position;
                    // The offset uses the world's -Z axis, not the player's facing, so the view
                    // direction stays fixed as the player turns.
                    var away = -Vector3.forward;
                    var eye = at + away * back + Vector3.up * up;
                    __instance.transform.position = eye;
                    // Aims at a point 0.6 above the player's position.
                    __instance.transform.rotation = Quaternion.LookRotation(at + Vector3.up * 0.6f - eye);
                }
            }
        }
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
        static class ChiselProbe
        {
            /// <summary>
            /// Priority.Last makes this prefix run after the other prefixes, so it logs the hit as
            /// they left it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(MineRock5 __instance, HitData hit)
            {
                // Logs only while chiselLog is set, and only for rocks carrying an AzuriteMark.
                if (chiselLog == null || hit == null || __instance.GetComponent<AzuriteMark>() == null) return;
                chiselLog.AppendLine($"    arrived: tier {hit.m_toolTier} (needs {__instance.m_minToolTier}), pickaxe {hit.m_damage.m_pickaxe:0.#}, attacker {hit.GetAttacker()?.name ?? AgNone}");
            }
        }

        /// The multiplayer test tooling: a second client, commanded over routed RPCs.
        public static partial class NetQA
        {
            /// <summary>
            /// Exposes the helping flag.
            /// </summary>
            static bool Helper { get { return helping; } }
            /// <summary>
            /// The write order (id, z, owner, hp, Notes(), position) must match the order in which
            /// the PT_QAAscAnswer handler reads it.
            /// </summary>
            static void Answer(long to, int id, ZDOID z, long owner, float hp, Vector3 at = default(Vector3))
            {
                var answer = new ZPackage();
                answer.Write(id); answer.Write(z); answer.Write(owner); answer.Write(hp); answer.Write(Notes());
                answer.Write(at);
                ZRoutedRpc.instance.InvokeRoutedRPC(to, "PT_QAAscAnswer", answer);
            }
            /// Spawns a character on the helper and returns its id and HP.
            public static IEnumerator Spawn(string prefab, Vector3 pos, bool tame, float health, NetQAResult res,
                float wait = 15f, float yaw = 0f, bool ground = true, bool hold = false, bool keepAilmentBase = false)
            {
                // The fields must be read in this order by the PT_QAAscSpawn handler; the optional
                // flags go last.
                var pkg = new ZPackage();
                pkg.Write(prefab); pkg.Write(pos); pkg.Write(tame); pkg.Write(health); pkg.Write(yaw); pkg.Write(ground); pkg.Write(hold); pkg.Write(keepAilmentBase);
                // Ask fills res and waits up to the given number of seconds; the loop then waits
                // up to 10 more seconds for the spawned id to appear in the local scene.
                yield return Ask("PT_QAAscSpawn", pkg, res, wait);
                // Give the instance a moment to exist locally.
                for (float t = 0; t < 10f && res.Id != ZDOID.None && ZNetScene.instance.FindInstance(res.Id) == null; t += 0.1f) yield return W(0.1f);
            }
            /// Asks the helper to deal a slash hit from one character to another.
            public static void Hit(ZDOID from, ZDOID to, float slash)
            {
                // With no known peer (Peer is 0) the hit is dropped silently, and nothing reports
                // whether it landed.
                Register();
                if (Peer == 0) return;
                var pkg = new ZPackage(); pkg.Write(from); pkg.Write(to); pkg.Write(slash);
                ZRoutedRpc.instance.InvokeRoutedRPC(Peer, "PT_QAAscHit", pkg);
            }
            /// What a character says about itself on its authority.
            public static IEnumerator Inspect(ZDOID id, NetQAResult res, float wait = 5f)
            {
                // Only the id is sent; the answer arrives through Ask into res within the wait.
                var pkg = new ZPackage(); pkg.Write(id);
                yield return Ask("PT_QAAscInspect", pkg, res, wait);
            }
        }
    }
}
