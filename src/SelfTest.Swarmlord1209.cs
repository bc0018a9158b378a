/*
 * Runs one coroutine step of the mod's self-test for the Swarmlord fusion, driving a live
 * Greydwarf leader through its minion calls and checking each result before moving on. It first
 * checks the fusion's definition, its hint text, prefab sizes and icon, then clears the leader's
 * existing minions and calls new ones. It compares the first mosquito against a still Deathsquito
 * spawned beside it, lets the mosquito chase the player until a sting registers, then kills it and
 * compares experience and loose items before and after. Every spawned object goes into one list so
 * the closing cleanup can remove it, and the step always ends by printing the failure count and
 * the output of ErrStop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Swarmlord 1209: a Greydwarf leader is fused with Swarmlord. Its first calls (the knob's count)
        /// make mosquitoes the First Swarm ring's size, scaled the way the world scales enemies, and the call after
        /// them makes its land's kin. The mosquito is a minion on its leader's side with no loot table, it follows
        /// and STINGS the player, its death gives no experience and leaves nothing on the ground, and its health is
        /// <see cref="ModifierTuning.LeadMinionHealth"/> of a Deathsquito's on the same spot.</summary>
        private static IEnumerator Swarmlord1209Step(Player p)
        {
            ErrStart(); acBad = 0;
            // Collects every object this step spawns, so the final loop can remove them whatever
            // path the test takes.
            var born = new List<GameObject>();
            // God mode keeps the player alive while the mosquito stings during the wait further
            // down.
            p.SetGodMode(true);
            // Flattening and normalizing the facing keeps the 9-unit and 4-unit spawn offsets
            // horizontal and at their full length.
            Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            var zns = ZNetScene.instance;
            var fu = RarityFusion.Of(RarityFusion.Fuse.Swarmlord);
            Ac(fu != null && fu.Built && fu.Mods == (RarityMods.Mod.Piercing | RarityMods.Mod.Leader), "Swarmlord: Leader + Piercing, built");
            // The knob must be at least 1, and its rounded value must appear in the hint text, so
            // a knob of 3.4 needs "3" in the hint.
            Ac(Tunables.Of("swarmlord.count") >= 1f && fu != null && fu.Hint.Contains(((int)Mathf.Round(Tunables.Of("swarmlord.count"))).ToString()),
                "its text names the knob's number: " + (fu != null ? fu.Hint.Replace("\n", " | ") : "-"));
            var moz = zns.GetPrefab("PT_SwarmMosquito");
            var ring = zns.GetPrefab("PT_FirstSwarmMosquito");
            // Only the x scale of the two prefabs is compared, within 0.001.
            Ac(moz != null && ring != null && Mathf.Abs(moz.transform.localScale.x - ring.transform.localScale.x) < 0.001f,
                string.Format("the mosquito is the First Swarm ring's size: {0:0.###} vs {1:0.###}",
                    moz != null ? moz.transform.localScale.x : -1f, ring != null ? ring.transform.localScale.x : -1f));
            var lead = TgMob(born, "Greydwarf", p.transform.position + fwd * 9f, -fwd, RarityMods.Mod.None);
            // Leaving early still prints the summary and calls ErrStop, so ErrStart is always
            // paired with ErrStop.
            if (lead == null) { Ac(false, "no Greydwarf"); Line("  swarmlord1209: " + acBad + " FAIL(s); errors: " + ErrStop()); yield break; }
            // The flag is set and the level fixed before the mods are reset to None, and the
            // fusion is given after that reset; Refresh runs last, once both are in place.
            lead.m_nview.GetZDO().Set("pt.crar.manual", true);
            lead.SetLevel(3);
            RarityMods.Set(lead, RarityMods.Mod.None);
            RarityFusion.Give(lead, RarityFusion.Fuse.Swarmlord);
            RarityMods.Refresh(lead);
            yield return W(0.5f);
            Ac(RarityFusion.Has(lead, RarityFusion.Fuse.Swarmlord), "the leader wears Swarmlord: " + RarityFusion.Names(lead));
            // The fused slot carries the pack's own icon, loaded at 128 pixels.
            var fusedSlot = RarityFusion.Slots(lead).Where(s => s.Fused && s.Id == "swarmlord").ToList();
            string fuIcon = fusedSlot.Count > 0 ? fusedSlot[0].Icon : null;
            var fuSpr = fuIcon != null ? PassiveTree.UI.IconRegistry.Get(fuIcon) : null;
            // Passes only with the exact icon id and a texture exactly 128 pixels wide.
            Ac(fuIcon == "enemymod2:swarmlord" && fuSpr != null && fuSpr.texture != null && fuSpr.texture.width == 128,
                "its icon: " + (fuIcon ?? "no fused slot") + AgComma + (fuSpr != null && fuSpr.texture != null ? fuSpr.texture.width + "x" + fuSpr.texture.height : "not loaded"));
            int n = (int)Mathf.Round(Tunables.Of("swarmlord.count"));
            // Expected limit is the rounded Leader count plus the rounded swarm count, e.g.
            // LeadCount 2.4 and n 3 give 5; the message prints LeadCount without rounding.
            Ac(RarityMods3.EscortLimit(lead) == ((int)Mathf.Round(ModifierTuning.LeadCount.Value)) + n,
                string.Format("its escort limit: {0} (the Leader's {1} + {2} mosquitoes)",
                    RarityMods3.EscortLimit(lead), ModifierTuning.LeadCount.Value, n));
            // Minions the leader already has are cleared first.
            foreach (var c in Character.GetAllCharacters().ToArray())
                if (c != null && RarityMods3.IsMinion(c) && RarityMods3.ForPacks.MasterOf(c) == lead.GetZDOID()) Gone4(c);
            // The short wait separates the removals above from the calls below.
            yield return W(0.2f);
            var made = new List<Character>();
            // One call per mosquito, then one more that makes its land's kin.
            for (int i = 0; i < n + 1; i++)
            {
                // A null result is skipped, so fewer than n + 1 results fail the count check
                // below.
                var m = RarityMods3.CallMinion(lead);
                if (m != null) { made.Add(m); born.Add(m.gameObject); }
                yield return null;
            }
            int mosquitoes = made.Count(RarityMods4.Swarm.IsMosquito);
            // With n = 3 this expects four results: three mosquitoes, then a last result that is
            // not one.
            Ac(made.Count == n + 1 && mosquitoes == n && !RarityMods4.Swarm.IsMosquito(made.Last()),
                string.Format("the first {0} calls are mosquitoes, the next its land's kin: {1}", n, string.Join(AgComma, made.Select(c => Utils.GetPrefabName(c.gameObject)))));
            var mosq = made.FirstOrDefault(RarityMods4.Swarm.IsMosquito);
            // With no mosquito made, the whole block is skipped and only cleanup runs.
            if (mosq != null)
            {
                yield return W(0.5f);
                Ac(RarityMods3.IsMinion(mosq) && mosq.GetComponent<CharacterDrop>() == null && mosq.GetHoverName().Contains("("),
                    "a minion: no loot table, «" + mosq.GetHoverName() + "»");
                Ac(mosq.m_faction == lead.m_faction, string.Format("on its leader's side: {0} / {1}", mosq.m_faction, lead.m_faction));
                // Expected scale multiplier: e.g. an enemy size of 1.2 outdoors and world level 2
                // with a multiplier of 0.1 give 1.2 x 1.2 = 1.44, so a ring scale of 0.5 must
                // become 0.72.
                float size = (Game.m_enemySpeedSize != 1f && !mosq.InInterior() ? Game.m_enemySpeedSize : 1f)
                    * (Game.m_worldLevel > 0 ? 1f + Game.m_worldLevel * Game.instance.m_worldLevelEnemyMoveSpeedMultiplier : 1f);
                Ac(Mathf.Abs(mosq.transform.localScale.x - (ring != null ? ring.transform.localScale.x : 0f) * size) < 0.001f,
                    string.Format("in the world at the ring's size: {0:0.###} (the world's enemy size x{1:0.##})", mosq.transform.localScale.x, size));
                // A Deathsquito held still beside it shows the land's own strength to compare with.
                var wild = RcSpawn("Deathsquito", mosq.transform.position + Vector3.right * 3f, fwd);
                if (wild != null)
                {
                    born.Add(wild.gameObject);
                    wild.m_nview.GetZDO().Set("pt.crar.manual", true);
                    wild.SetLevel(1);
                    RarityMods.Set(wild, RarityMods.Mod.None);
                    // Disabling its AI holds it still; the wait of ArenaBumpsMax comes before its
                    // life factor is read.
                    var wai = wild.GetBaseAI(); if (wai != null) wai.enabled = false;
                    EnemyDifficulty.Ensure(wild);
                    yield return W(ArenaBumpsMax);
                    float life = EnemyDifficulty.LifeFactor(mosq), wildLife = EnemyDifficulty.LifeFactor(wild);
                    float want = wild.GetMaxHealth() * ModifierTuning.LeadMinionHealth.Value;
                    // Life factors must agree within LumClipMax of the Deathsquito's factor, and
                    // health within 5% of the target; e.g. a 200-health Deathsquito and a tuning
                    // of 0.5 want 100 with a margin of 5. The floors keep both margins above zero
                    // when the values are zero.
                    Ac(Mathf.Abs(life - wildLife) <= LumClipMax * Mathf.Max(wildLife, 0.01f)
                            && Mathf.Abs(mosq.GetMaxHealth() - want) <= 0.05f * Mathf.Max(want, 1f),
                        string.Format("strength of the land: level {0} ({1}), life x{2:0.###} as a Deathsquito here x{3:0.###}, health {4:0} = {5:0} x {6:0.##} (the game's Deathsquito {7:0})",
                            CreatureLevels.Of(mosq), Heightmap.FindBiome(mosq.transform.position), life, wildLife,
                            mosq.GetMaxHealth(), wild.GetMaxHealth(), ModifierTuning.LeadMinionHealth.Value, moz.GetComponent<Character>().m_health));
                    Gone4(wild);
                }
                // It is THIS mosquito that follows and STINGS; the rest go.
                foreach (var c in made) if (c != mosq) Gone4(c);
                RcPut(mosq, p.transform.position + fwd * 4f + Vector3.up * 1.5f);
                // The AI is switched on and pointed at the player.
                var gai = mosq.GetBaseAI() as MonsterAI; if (gai != null) gai.enabled = true; if (gai != null) gai.m_targetCreature = p;
                // Stings are counted from this baseline; the loop stops at the first new sting,
                // after 15 seconds, or once the mosquito is gone or dead.
                int since = swarmStings;
                float end = Time.time + 15f;
                while (Time.time < end && swarmStings == since && mosq != null && !mosq.IsDead())
                {
                    // The target is set back to the player whenever it is cleared during the wait.
                    if (gai != null && gai.m_targetCreature == null) gai.m_targetCreature = p;
                    yield return W(0.25f);
                }
                Ac(swarmStings > since, string.Format("it stung the player ({0})", swarmStings - since));
                // Its death gives the player no experience and leaves nothing on the ground.
                var beforeLV = Progress.Current;
                // Level and experience are folded into one number, e.g. level 3 with 500
                // experience gives 30000500. A level change therefore also changes it, as long as
                // experience stays below 1e7.
                double xp0 = beforeLV != null ? beforeLV.Level * 1e7 + beforeLV.Xp : 0;
                var atMosq = mosq != null ? mosq.transform.position : Vector3.zero;
                // Counts only unparented item drops with an x scale above 0.05. Items that vanish
                // during the wait can only lower the later count, so the check uses "at most".
                int items0 = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(i => i.transform.parent == null && i.transform.localScale.x > 0.05f);
                if (mosq != null) TgKill(mosq, p);
                yield return W(2.5f);
                double xp1 = beforeLV != null ? beforeLV.Level * 1e7 + beforeLV.Xp : 0;
                int items1 = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(i => i.transform.parent == null && i.transform.localScale.x > 0.05f);
                // A null check covers the case where the killed mosquito's object has already been
                // destroyed.
                Ac(mosq == null || mosq.IsDead(), "the mosquito fell");
                Ac(xp1 == xp0, string.Format("no experience for it ({0} -> {1})", xp0, xp1));
                Ac(items1 <= items0, string.Format("no loot for it ({0} -> {1} things on the ground)", items0, items1));
            }
            // Null checks cover objects already removed earlier in the step.
            Gone4(lead); foreach (var t in born) { var ch = t != null ? t.GetComponent<Character>() : null; if (ch != null) Gone4(ch); }
            Line("  swarmlord1209: " + acBad + " FAIL(s); errors: " + ErrStop());
        }
    }
}
