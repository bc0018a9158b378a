/*
 * Runs two arena self-test coroutines against a player and counts failed checks in acBad, printing
 * a summary line at the end of each. Each step resets error capture and the fail count, puts gems
 * on a test board through GemPlayer.TestSet, and calls Invalidate. It then waits so the rebuilt
 * scheme, mods and spawned foes settle before it reads values and checks them with Ac. The first
 * step checks that spell crit follows the triggering weapon and that Bonebreaker's self-hit counts
 * as being hit. The second checks spell lifesteal and chain linking, and each step's finally block
 * undoes its spawns and board changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using PassiveTree.Gems;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Checks spell crit chance for Steel Skin triggered by a sword, a knife and bare hands,
        /// with and without increased crit. It then checks that Bonebreaker's self-hit gives rage
        /// and drains the rune shield while plain self-damage does neither.
        /// </summary>
        static IEnumerator SpellCritSelf1204Step(Player p)
        {
            SelfTest.ErrStart();
            // Zeroed here so the summary at the end counts only this step's failed checks.
            SelfTest.acBad = 0;
            SelfTest.Clear(p);
            SelfTest.Rows();
            // God mode stays on through set-up and is lifted only just before the self-damage
            // checks, which need health and shield to move.
            p.SetGodMode(true);
            yield return SelfTest.ToArena(p);

            // Steel Skin on the board, a foe in front, a sword and a knife.
            string saved = GemPlayer.Raw;
            // Every spawned character goes here so finally destroys it even if a later step ends
            // the coroutine early.
            List<Character> made = new List<Character>();
            try
            {
                GemDef def = GemCatalog.Find("spell-steel-skin");
                SelfTest.Ac(def != null && GemCast.Spell(def), "Steel Skin is a spell gem");
                GemPlayer.TestSet(SelfTest.GbBoard((SelfTest.GbAt(0, 0).Id, "spell-steel-skin")));
                GemPlayer.Invalidate();
                yield return SelfTest.W(SelfTest.ArenaBumpsMax);

                // The node may be missing; it is tested together with the foe and both weapons
                // before any crit is read.
                GemPlayer.Scheme.Nodes.TryGetValue(SelfTest.GbAt(0, 0).Id, out var node);
                Character foe = SelfTest.GbFoe(p, 4f, 0f);
                if (foe != null)
                {
                    made.Add(foe);
                }
                yield return SelfTest.W(0.5f);

                ItemDrop.ItemData sw = SelfTest.Kit(SelfTest.Give(p, "SwordIron"));
                ItemDrop.ItemData kn = SelfTest.Kit(SelfTest.Give(p, "KnifeFlint"));
                SelfTest.Ac(node != null && foe != null && sw != null && kn != null, "set-up: the spell on the board, a greydwarf, a sword and a knife");
                if (node != null && foe != null && sw != null && kn != null)
                {
                    // With a weapon passed in, the spell is expected to use that weapon's base
                    // crit, so a sword with base b gives exactly b, within 0.001.
                    float b = SelfTest.SpellCrit(sw, p, node, foe);
                    float gsw = SelfTest.WeaponCritChance(sw);
                    SelfTest.Ac(Mathf.Abs(b - gsw) < 0.001f, $"a spell triggered by a sword's hit crits with the sword's base: {b:P2} (sword {gsw:P2})");

                    float gkn = SelfTest.SpellCrit(kn, p, node, foe);
                    float kkn = SelfTest.WeaponCritChance(kn);
                    // The knife must also exceed 10%, which keeps it apart from the spell's own 5%
                    // base checked below.
                    SelfTest.Ac(Mathf.Abs(gkn - kkn) < 0.001f && gkn > 0.10f, $"by a knife's hit: {gkn:P2} (knife {kkn:P2}, not the spell's {0.05f:P0})");
                    // All items are unequipped so the next SpellCrit call with a null weapon
                    // really is bare-handed.
                    p.UnequipAllItems();
                    yield return SelfTest.W(0.2f);

                    // Bare hands: the spell crits with its own base.
                    b = SelfTest.SpellCrit(null, p, node, foe);
                    SelfTest.Ac(Mathf.Abs(b - 0.05f) < 0.001f, $"bare hands: the spell's own base {b:P2} ({0.05f:P0})");

                    // «+100% increased crit chance» doubles it, up to the ceiling.
                    Mod inc = new Mod(Stat.CritChance, 1f, false);
                    inc.Form = Form.Inc;
                    SelfTest.Rows(inc);
                    yield return SelfTest.W(SelfTest.ArenaBumpsMax);
                    b = SelfTest.SpellCrit(kn, p, node, foe);
                    SelfTest.Ac(Mathf.Abs(b - Mathf.Min(CriticalHits.Ceiling, 2f * kkn)) < 0.001f, $"+100% increased crit grows it: {b:P2} (expected {2f * kkn:P2})");

                    // «with Swords»: it reaches the spell a sword's hit triggers, not the knife's.
                    Mod swords = new Mod(Stat.CritChance, 1f, false);
                    swords.Form = Form.Inc;
                    // Overs limits the mod to swords. The knife is expected back at its plain
                    // base, so Rows(swords) replaces the earlier +100% row rather than adding to
                    // it.
                    Subject[] overs = new Subject[1] { Subject.Swords };
                    swords.Overs = overs;
                    SelfTest.Rows(swords);
                    yield return SelfTest.W(SelfTest.ArenaBumpsMax);
                    float bySword = SelfTest.SpellCrit(sw, p, node, foe);
                    float byKnife = SelfTest.SpellCrit(kn, p, node, foe);
                    SelfTest.Ac(Mathf.Abs(bySword - Mathf.Min(CriticalHits.Ceiling, 2f * gsw)) < 0.001f && Mathf.Abs(byKnife - kkn) < 0.001f, $"+100% increased crit with swords reaches the sword's spell: {bySword:P2} (expected {2f * gsw:P2}), not the knife's: {byKnife:P2} (knife {kkn:P2})");
                    SelfTest.Rows();
                    yield return SelfTest.W(0.2f);
                }

                // Bonebreaker: its self-hit counts as being hit.
                GemPlayer.TestSet(SelfTest.MbBoard("tech-bonebreaker", 1));
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                yield return SelfTest.W(0.4f);

                Mod rage = new Mod(Stat.RageGain, 2f, false);
                rage.Form = Form.Flat;
                // The rage mod applies only through the WasHit trigger, so rage rising by about 2
                // proves the self-hit was treated as a hit.
                rage.Gates = new Gate[1] { Gate.On(Trigger.WasHit, 3f, Subject.None) };
                Mod more = new Mod(Stat.DamagePct, 20f, false);
                more.Form = Form.More;
                // A large flat shield and stamina pool give the shield something to lose and let
                // the attack start.
                SelfTest.Rows(rage, new Mod(Stat.ShieldFlat, 1000f, false), new Mod(Stat.MaxStaminaFlat, 500f, false), more);
                Effects.Refresh(p);
                yield return SelfTest.W(0.4f);

                ItemDrop.ItemData mace = SelfTest.Give(p, "MaceIron");
                yield return SelfTest.Wield(p, mace, 4f);
                AltAttacks.Refresh();
                yield return SelfTest.W(SelfTest.ArenaBumpsMax);

                // Forward is flattened and then renormalised, because zeroing y shortens it, so
                // the foe spawns level with the player at the given distance.
                Vector3 fwd = p.transform.forward;
                fwd.y = 0f;
                fwd.Normalize();
                Character target = SelfTest.ArFoe(p, fwd, 2.2f);
                if (target != null)
                {
                    made.Add(target);
                }
                yield return SelfTest.W(0.5f);

                // Applied ward is zeroed so any absorbed damage can only show up as a drop in
                // EnergyShield.
                p.SetGodMode(false);
                p.SetHealth(p.GetMaxHealth());
                if (AppliedWard.Of(p) != null)
                {
                    AppliedWard.Of(p).Amount = 0f;
                }
                EnergyShield.Current = EnergyShield.Max;
                yield return SelfTest.W(0.7f);

                // Plain self-damage is no hit: no rage, the shield untouched.
                float rage0 = Rage.Current;
                float shield0 = EnergyShield.Current;
                float health0 = p.GetHealth();
                HitData selfHit = new HitData();
                selfHit.m_hitType = HitData.HitType.Self;
                selfHit.m_point = p.GetCenterPoint();
                selfHit.m_dir = Vector3.up;
                selfHit.m_dodgeable = false;
                selfHit.m_blockable = false;
                selfHit.m_damage.m_blunt = 40f;
                p.Damage(selfHit);
                yield return SelfTest.W(0.7f);
                SelfTest.Ac(Rage.Current <= rage0 + 0.01f && Mathf.Abs(EnergyShield.Current - shield0) < 0.01f && p.GetHealth() < health0, $"plain self-damage is no hit: rage {rage0:0.#} -> {Rage.Current:0.#}, shield {shield0:0.##} -> {EnergyShield.Current:0.##}, health {health0:0.##} -> {p.GetHealth():0.##}");
                // Health, shield and ward are reset so the Bonebreaker case starts from the same
                // state as the control.
                p.SetHealth(p.GetMaxHealth());
                EnergyShield.Current = EnergyShield.Max;
                if (AppliedWard.Of(p) != null)
                {
                    AppliedWard.Of(p).Amount = 0f;
                }

                if (target != null)
                {
                    // The foe is staggered first; the check expects Bonebreaker to shatter a
                    // staggered foe, counted by ClubSkills.Shatters.
                    target.Stagger(-fwd);
                    yield return SelfTest.W(0.25f);
                    // The shatter count is snapshotted, and MeleeBUntil waits up to 2 seconds for
                    // it to rise.
                    var shatters0 = ClubSkills.Shatters;
                    rage0 = Rage.Current;
                    shield0 = EnergyShield.Current;
                    health0 = p.GetHealth();
                    p.AddStamina(500f);
                    p.StartAttack(null, false);
                    yield return SelfTest.MeleeBUntil(() => ClubSkills.Shatters > shatters0, 2f);
                    yield return SelfTest.W(0.6f);
                    SelfTest.Ac(ClubSkills.Shatters > shatters0 && ClubSkills.LastSelfDamage > 0f, $"Bonebreaker shattered the staggered foe; the bearer's share {ClubSkills.LastSelfDamage:0.#}");
                    // A tolerance of 0.1 is allowed, so a gain of 1.9 or more passes for the +2
                    // rage mod.
                    SelfTest.Ac(Rage.Current >= rage0 + 1.9f, $"its self-hit gave rage by «when hit»: {rage0:0.#} -> {Rage.Current:0.#} (+2 expected)");
                    // Passes only if the shield fell by more than 0.01 while health fell by no
                    // more than 0.01, meaning the shield took the bearer's share.
                    SelfTest.Ac(EnergyShield.Current < shield0 - 0.01f && p.GetHealth() >= health0 - 0.01f, $"the rune shield took it: shield {shield0:0.##} -> {EnergyShield.Current:0.##}, health {health0:0.##} -> {p.GetHealth():0.##} (share {ClubSkills.LastSelfDamage:0.#}, applied ward {AppliedWard.LeftOn(p):0.#})");
                }
                else
                {
                    SelfTest.Ac(false, "set-up: no foe for Bonebreaker");
                }
            }
            finally
            {
                // Runs when the iterator finishes or is disposed; it restores god mode and health,
                // removes spawns and restores the saved board and empty mod rows.
                p.SetGodMode(true);
                p.SetHealth(p.GetMaxHealth());
                foreach (Character c in made)
                {
                    if (c != null)
                    {
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }
                GemPlayer.TestSet(saved != null ? BoardState.Parse(saved) : BoardState.Fresh());
                GemPlayer.Invalidate();
                SelfTest.Rows();
                SelfTest.Clear(p);
            }
            // ErrStop closes the error capture opened by ErrStart and supplies its result for the
            // summary line.
            SelfTest.Line("  spellcritself1204: " + SelfTest.acBad + " FAIL(s); errors: " + SelfTest.ErrStop());
        }

        /// <summary>
        /// Checks that spell lifesteal leeches from the full spell blow, counts only marked spell
        /// gem hits, and that Leap makes Spirit Lance chain.
        /// </summary>
        static IEnumerator SpellLeech1203Step(Player p)
        {
            SelfTest.ErrStart();
            SelfTest.acBad = 0;
            SelfTest.Clear(p);
            // The spell lifesteal row applies for the whole step, so every hit below is measured
            // against it.
            SelfTest.Rows(new Mod(Stat.SpellLifestealPct, 0.5f, false));
            p.SetGodMode(true);
            yield return SelfTest.ToArena(p);
            // The foe is spawned before try, and finally destroys it only if it exists.
            Character foe = SelfTest.GbFoe(p, 4f, 0f);
            yield return SelfTest.W(0.6f);
            try
            {
                SelfTest.Ac(foe != null, "a greydwarf stands in front");
                if (foe != null)
                {
                    // The leech reading is zeroed and the foe is set to 2000 health so each hit is
                    // measured alone and cannot kill.
                    DamageNet.LastLeechDealt = 0f;
                    foe.SetHealth(2000f);
                    float b = foe.GetHealth();
                    HitBuilder.Deliver(foe, SelfTest.SpellHit(10f, 40f, 0f, Skills.SkillType.ElementalMagic, 1f, p, foe), HitTag.None);
                    yield return SelfTest.W(SelfTest.ArenaBumpsMax);
                    float took = b - foe.GetHealth();
                    float drank = DamageNet.LastLeechDealt;
                    // Leech must be drawn from more than the health actually lost, by at least 5,
                    // so the fire part counts too.
                    SelfTest.Ac(DamageNet.LastLeechSpell && drank > took + 5f, $"a fireball leeches from its fire too: drank from {drank:0.#}, the blow itself took {took:0.#}");

                    // A marked spell gem hit drinks as a spell.
                    int drinks = DamageNet.SpellGemDrinks;
                    DamageNet.LastLeechDealt = 0f;
                    foe.SetHealth(2000f);
                    HitData hit2 = SelfTest.SpellHit(0f, 30f, 30f, Skills.SkillType.None, 0f, p, foe);
                    DamageNet.MarkSpell(hit2);
                    HitBuilder.Deliver(foe, hit2, HitTag.Gem);
                    yield return SelfTest.W(SelfTest.ArenaBumpsMax);
                    SelfTest.Ac(DamageNet.SpellGemDrinks == drinks + 1 && DamageNet.LastLeechSpell && DamageNet.LastLeechDealt > 10f, $"a spell gem's fire and spirit blow leeches as a spell: drinks {DamageNet.SpellGemDrinks - drinks}, from {DamageNet.LastLeechDealt:0.#}");

                    // An unmarked skill-less blow drinks nothing.
                    drinks = DamageNet.SpellGemDrinks;
                    DamageNet.LastLeechDealt = 0f;
                    foe.SetHealth(2000f);
                    HitBuilder.Deliver(foe, SelfTest.SpellHit(0f, 30f, 30f, Skills.SkillType.None, 0f, p, foe), HitTag.Gem);
                    yield return SelfTest.W(SelfTest.ArenaBumpsMax);
                    SelfTest.Ac(DamageNet.SpellGemDrinks == drinks && DamageNet.LastLeechDealt == 0f, $"an unmarked skill-less blow drinks nothing: drinks {DamageNet.SpellGemDrinks - drinks}, from {DamageNet.LastLeechDealt:0.#}");
                }

                // Leap links the chaining spells and makes Spirit Lance jump.
                GemDef chain = GemCatalog.Find("chain");
                GemDef lance = GemCatalog.Find("spell-spirit-lance");
                GemDef arc = GemCatalog.Find("spell-arc");
                GemDef beam = GemCatalog.Find("spell-bond-beam");
                GemDef aura = GemCatalog.Find("activate-air-aura");
                // No gem may carry Tag.Chain, so Leap's links must come from GemBoard.Supports
                // alone.
                string[] tagged = GemCatalog.Own.Where(g => (g.Tags & Tag.Chain) != 0).Select(g => g.Id).ToArray();
                // Bond Beam and the air aura are optional: if either is missing from the catalog,
                // its clause passes.
                SelfTest.Ac(chain != null && lance != null && arc != null && GemBoard.Supports(chain, lance) && GemBoard.Supports(chain, arc) && (beam == null || !GemBoard.Supports(chain, beam)) && (aura == null || GemBoard.Supports(chain, aura)) && tagged.Length == 0 && GemCast.ChainLightningGem(arc),
                    $"Leap links Spirit Lance {chain != null && lance != null && GemBoard.Supports(chain, lance)}, Arc {chain != null && arc != null && GemBoard.Supports(chain, arc)}, "
                    + $"Storm Crown {aura != null && GemBoard.Supports(chain, aura)}, not Bond Beam {beam == null || !GemBoard.Supports(chain, beam)}; gems with Tag.Chain: [{string.Join(SelfTest.AgComma, tagged)}]; Arc a chain lightning {GemCast.ChainLightningGem(arc)}");
                if (lance != null && chain != null)
                {
                    Cell at = SelfTest.GbAt(0, 0);
                    Cell next = SelfTest.GbAt(1, 0);
                    // The board is saved and restored inside this block, before the check, since
                    // finally here does not restore the board.
                    string saved = GemPlayer.Raw;
                    GemPlayer.TestSet(SelfTest.GbBoard((at.Id, "spell-spirit-lance")));
                    GemPlayer.Invalidate();
                    yield return SelfTest.W(SelfTest.ArenaBumpsMax);
                    // Spirit Lance alone must give 0 chains; with Leap in the neighbouring cell
                    // (1,0), it must give at least 2.
                    GemPlayer.Scheme.Nodes.TryGetValue(at.Id, out var aloneNode);
                    int alone = aloneNode != null ? GemCast.LinkChains(aloneNode, false) : -1;
                    GemPlayer.TestSet(SelfTest.GbBoard((at.Id, "spell-spirit-lance"), (next.Id, "chain")));
                    GemPlayer.Invalidate();
                    yield return SelfTest.W(SelfTest.ArenaBumpsMax);
                    GemPlayer.Scheme.Nodes.TryGetValue(at.Id, out var linkedNode);
                    int linked = linkedNode != null ? GemCast.LinkChains(linkedNode, false) : -1;
                    GemPlayer.TestSet(saved != null ? BoardState.Parse(saved) : BoardState.Fresh());
                    GemPlayer.Invalidate();
                    SelfTest.Ac(alone == 0 && linked >= 2, $"Spirit Lance jumps: alone {alone}, with Leap {linked}");
                }
            }
            finally
            {
                if (foe != null)
                {
                    ZNetScene.instance.Destroy(foe.gameObject);
                }
                SelfTest.Rows();
            }
            // The summary reports this step's fail count and the captured errors.
            SelfTest.Line("  spellleech1203: " + SelfTest.acBad + " FAIL(s); errors: " + SelfTest.ErrStop());
        }

        // The crit chance a spell gem's cast rolls when triggered by this weapon's hit (RolledCritChance).
        static float SpellCrit(ItemDrop.ItemData weapon, Player p, PassiveTree.Gems.Node n, Character foe)
        {
            var run = new asj { p = p };
            var scene = new asl { n = n, foe = foe };
            return RolledCritChance(weapon, ref run, ref scene);
        }

        // A player hit on the foe (PlayerHitOn).
        static HitData SpellHit(float blunt, float fire, float spirit, Skills.SkillType skill, float raise, Player p, Character foe)
        {
            var scene = new SpellHitScene { p = p, foe = foe };
            return PlayerHitOn(blunt, fire, spirit, skill, raise, ref scene);
        }
    }
}
