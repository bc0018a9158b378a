/*
 * Runs one coroutine test step that scripts the player through a series of weapons and socket
 * boards in the arena and records a pass or fail for each check. Each phase follows the same
 * order: socket gems with GemDef, equip with Wield, call AltAttacks.Refresh, wait, then check with
 * Ac. The alternative attack is only rebuilt from the current board and weapon after that refresh.
 * The board is captured before the try block so the finally block can put it back along with the
 * aim target, the controller, spawned foes and the combat lock.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator SpellTools1121Step(Player p)
        {
            ErrStart();
            // Reset so that the summary line at the end counts only this step's failed checks.
            acBad = 0;
            Clear(p);
            // Large flat eitr and stamina pools, together with god mode, keep the scripted casts
            // from failing for lack of resources or from the player dying.
            Rows(new Mod(Stat.MaxEitrFlat, 600f, false), new Mod(Stat.MaxStaminaFlat, 500f, false));
            p.SetGodMode(true);
            PinSkillRoll();

            yield return ToArena(p);

            // Captured before any GemDef call. If it is null, the finally block installs a fresh
            // board instead of parsing the saved one.
            var savedBoard = GemPlayer.Raw;
            var foes = new List<Character>();
            try
            {
                // Set for the whole step and cleared last in the finally block.
                GemPlayer.CombatLockOff = true;
                var holder = p.GetComponent<PlayerController>();
                // The controller is switched off for the scripted attacks and re-enabled in the
                // finally block, even when a check throws.
                if (holder != null) holder.enabled = false;
                var cLoc = GbAt(0, 0);
                var vLoc = GbAt(1, 0);
                var vortex = GemCatalog.Find("spell-blade-vortex");
                // Sorted so the joined string can be compared with a fixed list whatever order the
                // catalog holds.
                var hits = GemCatalog.Own.Where(d => d.CastWith.Length == 0).Select(d => d.Id).OrderBy(x => x).ToArray();
                Ac(string.Join(",", hits) == "bat-proc,parry-heal,spell-feather-cloak,spell-muninn-mark,spell-steel-skin,spell-tar-barrel,spell-unbinding,spell-wind-at-heel",
                    "the spells with no damage types of their own are cast with any weapon: " + string.Join(AgComma, hits));
                Ac((vortex.CastWith.Length == 1 && vortex.CastWith[0] == Subject.Knives)
                    && GemCatalog.Find("ice-shards").CastWith.Length == 0,
                    "Blade Vortex's tools: " + string.Join(AgComma, vortex.CastWith.Select(s => s.ToString()).ToArray())
                    + "; Ice Shards: staves only; the tooltip: «" + SpellGems.ToolWords(vortex) + "»");

                var knife = Give(p, "KnifeCopper");
                yield return PutGems(new[] { (cLoc.Id, "spell-blade-vortex") });
                yield return Wield(p, knife, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                var kd = knife.m_shared.m_damages;
                kd.m_fire = 15f;
                if (kd.m_slash <= 0f && kd.m_pierce <= 0f) kd.m_pierce = 10f;
                knife.m_shared.m_damages = kd;
                var ent = GbFoe(p, 4f, 0f);
                foes.Add(ent);
                yield return W(0.5f);
                SpAim(p, ent);
                // Cleared in the finally block so later steps do not inherit this foe as the aim
                // target.
                SpellGems.TestAim = ent;
                var knifeHand = knife.m_shared.m_secondaryAttack;
                Ac(SpellGems.IsHand(knifeHand) && knifeHand.m_attackAnimation == "staff_summon",
                    "a knife's alternative attack is Blade Vortex, the raised hand (" + AltAttacks.MadeBy(knifeHand)?.Id + AgComma + knifeHand?.m_attackAnimation + ")");
                p.AddEitr(9999f);
                // Counters are taken before the attack so the wait can detect a new cast. For
                // example, if HandCasts is 3, SpWait ends once it exceeds 3 or after 3 seconds.
                int hc0 = SpellGems.HandCasts, seen = SpellGems.TriggersSeen;
                var fired = p.StartAttack(null, true);
                yield return SpWait(() => SpellGems.HandCasts > hc0, 3f);
                var cast = SpellGems.LastBase;
                Ac(fired && SpellGems.HandCasts > hc0 && SpellGems.LastRun == "spell-blade-vortex"
                    && cast.m_slash + cast.m_pierce > 0f && cast.m_fire <= 0f && !SpellGems.LastTriggered,
                    string.Format("the knife cast it at the clip's moment (started {0}, moments {1}, last {2}): slash {3:0.#}, pierce {4:0.#}, its fire left out ({5:0.#})",
                        fired, SpellGems.TriggersSeen - seen, SpellGems.LastTriggerAnim, cast.m_slash, cast.m_pierce, cast.m_fire));
                yield return W(1f);

                var axe = Give(p, "AxeBronze");
                yield return Wield(p, axe, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                Ac(!SpellGems.IsHand(axe.m_shared.m_secondaryAttack) && SpellGems.HandFor(axe) == null
                    && !SpellGems.MayCast(vortex, axe),
                    "an axe does not cast Blade Vortex: its alternative attack " + axe.m_shared.m_secondaryAttack?.m_attackAnimation
                    + " by " + (AltAttacks.MadeBy(axe.m_shared.m_secondaryAttack)?.Id ?? "the axe itself"));
                var sword = Give(p, "SwordIron");
                var bleed = GemCatalog.Find("effect-death-bleed");
                // The tech-crossing-cuts gem at (-2,0) takes over the sword's alternative attack.
                // The check expects MadeBy to report the skill, while the bleed effect is still
                // allowed on a sword.
                yield return PutGems(new[] { (cLoc.Id, "effect-death-bleed"), (GbAt(-2, 0).Id, "tech-crossing-cuts") });
                yield return Wield(p, sword, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                var swordHand = sword.m_shared.m_secondaryAttack;
                Ac(!SpellGems.IsHand(swordHand) && SpellGems.MayCast(bleed, sword) && !SpellGems.MayCast(vortex, sword)
                    && AltAttacks.MadeBy(swordHand)?.Id == "skill:tech-crossing-cuts",
                    "a sword with Crossing Cuts on its alternative attack does not cast Blood Legacy: " + AltAttacks.MadeBy(swordHand)?.Id
                    + "; a sword never casts Blade Vortex");
                // Redefining the board with the bleed gem alone removes the technique. After a
                // refresh the sword's alternative attack must become the casting hand.
                yield return PutGems(new[] { (cLoc.Id, "effect-death-bleed") });
                AltAttacks.Refresh();
                Ac(SpellGems.IsHand(sword.m_shared.m_secondaryAttack),
                    "without the technique the sword casts it: " + AltAttacks.MadeBy(sword.m_shared.m_secondaryAttack)?.Id);

                // Two hand spells on one board. HandFor must skip Blade Vortex for the axe because
                // Blade Vortex lists knives only, and must keep Blade Vortex for the knife, which
                // is still in the inventory.
                yield return PutGems(new[] { (cLoc.Id, "spell-blade-vortex"), (GbAt(-2, 0).Id, "spell-steel-skin") });
                Ac(SpellGems.HandFor(axe)?.Def.Id == "spell-steel-skin" && SpellGems.HandFor(knife)?.Def.Id == "spell-blade-vortex"
                    && SpellGems.IsHand(axe.m_shared.m_secondaryAttack),
                    "two hand spells: the axe casts the first it may (Steel Skin: " + SpellGems.HandFor(axe)?.Def.Id
                    + "), the knife the first on the board (Blade Vortex: " + SpellGems.HandFor(knife)?.Def.Id + ")");
                yield return Wield(p, axe, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                p.AddEitr(9999f);
                int hc1 = SpellGems.HandCasts;
                bool hit = p.StartAttack(null, true);
                yield return SpWait(() => SpellGems.HandCasts > hc1, 3f);
                Ac(hc1 < SpellGems.HandCasts && SpellGems.LastRun == "spell-steel-skin",
                    string.Format("the axe cast Steel Skin by its alternative attack (started {0}, last {1}, last moment {2})", hit, SpellGems.LastRun, SpellGems.LastTriggerAnim));
                yield return W(1f);

                p.UnequipAllItems();
                yield return W(0.6f);
                AltAttacks.Refresh();
                yield return W(0.2f);
                var bare = p.m_unarmedWeapon != null ? p.m_unarmedWeapon.m_itemData : null;
                Ac(bare != null && p.GetCurrentWeapon() == bare && SpellGems.IsHand(bare.m_shared.m_secondaryAttack)
                    && SpellGems.HandFor(bare)?.Def.Id == "spell-steel-skin",
                    "bare hands cast Steel Skin: " + AltAttacks.MadeBy(bare?.m_shared?.m_secondaryAttack)?.Id);

                var staff = Give(p, "StaffFireball");
                // Support gems are excluded. The expected count is tied to the id lists of the
                // other spell sets, so adding ids there changes what this check expects.
                var allOwn = GemCatalog.Own.Where(d => d.Role != Role.Support).ToList();
                // Despite its name, this holds the ids the fire staff may not cast. Blade Vortex
                // and the ice spells must be in it, while fire and Steel Skin must not be.
                var staffHands = allOwn.Where(d => !SpellGems.MayCast(d, staff)).Select(d => d.Id).OrderBy(x => x).ToArray();
                Ac(allOwn.Count == 17 + DropSpells.Ids.Length + NewSpells.Ids.Length + PassiveTree.Ravens.RavenGems.SpellIds.Length + PassiveTree.Ravens.RavenGems.MoveIds.Length + 2
                    && staffHands.Contains("spell-blade-vortex") && staffHands.Contains("ice-shards") && staffHands.Contains("ice-on-adrenaline")
                    && !staffHands.Contains("effect-fire") && !staffHands.Contains("spell-steel-skin"),
                    "the fire staff may not cast the spells of types it lacks (" + allOwn.Count + "; not: " + string.Join(AgComma, staffHands) + ")");

                // Ice Shards alone. The fire staff is expected to keep its own alternative attack.
                yield return PutGems(new[] { (cLoc.Id, "ice-shards") });
                yield return Wield(p, staff, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                Ac(!SpellGems.IsHand(staff.m_shared.m_secondaryAttack) && SpellGems.HandFor(staff) == null,
                    "Ice Shards on the board, a fire staff in hand: its own alternative attack stays ("
                    + (AltAttacks.MadeBy(staff.m_shared.m_secondaryAttack)?.Id ?? "the staff's own") + ")");
                var ice = Give(p, "StaffIceShards");
                yield return Wield(p, ice, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                // The knife, still carried, must not be offered Ice Shards while the frost staff
                // takes it.
                Ac(SpellGems.IsHand(ice.m_shared.m_secondaryAttack) && SpellGems.HandFor(knife) == null
                    && SpellGems.HandFor(ice)?.Def.Id == "ice-shards",
                    "Ice Shards (staves only): the frost staff casts it (" + AltAttacks.MadeBy(ice.m_shared.m_secondaryAttack)?.Id + "), the knife does not");

                // Pierce beside a lance that is not a projectile spell must support nothing, so
                // the lance's Supports and the pierce node's Supporting lists are both expected to
                // be empty.
                yield return PutGems(new[] { (cLoc.Id, "spell-spirit-lance"), (vLoc.Id, "pierce") });
                var lance = GemPlayer.Scheme.Nodes[cLoc.Id];
                var pierce = GemPlayer.Scheme.Nodes[vLoc.Id];
                var lanceTags = GemCatalog.Find("spell-spirit-lance").Tags;
                var echoPart = GemCatalog.Find("echo");
                Ac((lanceTags & Tag.Projectile) == 0 && (lanceTags & Tag.Link) != 0
                    && echoPart != null && echoPart.Role == Role.Support && lance.Supports.Count == 0 && pierce.Supporting.Count == 0,
                    "Spirit Lance is Link, not Projectile; Echoing Shaft a support (" + GemCatalog.TagWords(lanceTags) + "); Through the Ranks beside the lance supports " + pierce.Supporting.Count);
                // Baseline reach and width of the lance from base values 20 and 1, taken before
                // the range mods exist.
                float r0 = SpellGems.BeamReach(lance, 20f), w0 = SpellGems.BeamWidth(lance, 1f);
                // Rows replaces the whole mod set, so the eitr and stamina mods are listed again
                // next to the three increased-percent mods.
                Rows(new Mod(Stat.MaxEitrFlat, 600f, false), new Mod(Stat.MaxStaminaFlat, 500f, false),
                    new Mod(Stat.LinkRangePct, 1f, false) { Form = Form.Inc }, new Mod(Stat.LinkAimAreaPct, 1f, false) { Form = Form.Inc },
                    new Mod(Stat.ProjectileSpeedPct, 1f, false) { Form = Form.Inc });
                // Re-socketing rebuilds the scheme. The lance node is fetched again because the
                // earlier reference belongs to the previous scheme.
                yield return PutGems(new[] { (cLoc.Id, "spell-spirit-lance") });
                lance = GemPlayer.Scheme.Nodes[cLoc.Id];
                float r1 = SpellGems.BeamReach(lance, 20f), w1 = SpellGems.BeamWidth(lance, 1f);
                // The +100% range has to add more than 15 m, for example 20 to 40 passes while 20
                // to 30 fails. The width must grow by more than 30%.
                Ac(r1 > r0 + 15f && w1 > w0 * 1.3f,
                    string.Format("+100% link range and link aim area reach the lance: reach {0:0.#} -> {1:0.#} m, width ×{2:0.##} -> ×{3:0.##}", r0, r1, w0, w1));
            }
            finally
            {
                SpellGems.TestAim = null;
                PlayerController holderA = p.GetComponent<PlayerController>();
                if (holderA != null) holderA.enabled = true;
                foreach (Character fx in foes) GbKill(fx);
                // The board is restored before Invalidate, SchemeChanged and Refresh, so that
                // cached values and alternative attacks are rebuilt from the restored board rather
                // than from the test one.
                if (savedBoard != null) GemPlayer.TestSet(BoardState.Parse(savedBoard));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                GemPlayer.CombatLockOff = false;
            }
            // Clears the player's state and the mod rows again, then prints the failure count
            // together with the errors collected since ErrStart.
            Clear(p);
            Rows();
            Line("  spelltools1121: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
