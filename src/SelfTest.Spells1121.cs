/*
 * Exercises spell gems granted by staves inside the running game, from board setup through cast
 * results to teardown, and records each result through Ac. Spells1121Step gives the player flat
 * stamina and eitr rows, god mode and pinned skill rolls, saves the serialized board, and unlocks
 * every cell. Each case then follows the same order: give a staff, move its gem onto the board
 * with SpDeploy, wield it, wait for the attack to become the spell, read baseline counters from
 * StaffSpells, attack, and compare. The finally block puts back the saved board, turns the
 * controller on again and destroys leftover foes and minions, including when a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    // A granted spell gem's cast, end to end - the gem is on the attack.
    //   k) Unlock the whole board, pin the skill rolls.
    //   o) The 12 spell gems: 12, on the attack, 15 levels, hidden, non-rankless, Spell-tagged.
    //   p) All 26 staves of the real table grant their spells.
    //   r) Attack skills never clash with the fireball gem.
    //   l) Staff of Embers with its Fireball gem on the board: not in hand - no spell; in hand - the
    //      staff's attack is the spell, eitr is the gem's share of the staff's, the fireball hits an
    //      enemy with fire and blunt only (the staff's own poison and frost left out), eitr is spent,
    //      a landing telegraph is drawn and the weapon fights as a Spell.
    //   m) Scale: at item level 246 the gem works at level 15 and the blow grows.
    //   n) The gem back home: the staff swings in melee again.
    //   s) Each staff spell through its staff's gem: the attack is the spell, the enemy is hit by the
    //      spell's own types only, eitr is spent.
    //   y) Blood Ward: the ward outlasts the staff put away and ends when the gem goes home.
    //   z) The summons: Swarm Call and Champion Call call creatures through the gem.
    //   zb) Bond Beam: the staff's attack loops and the gem's range row reaches the beam.

    public static partial class SelfTest
    {
        // k) -----------------------------------------------------------------------------------------------
        static IEnumerator Spells1121Step(Player p)
        {
            // The summary at the end reports acBad as this step's failure count, so it starts from
            // zero here; ErrStart pairs with the ErrStop call in finally, whose result the summary line reports.
            ErrStart();
            acBad = 0;
            // The 500 flat stamina and 600 flat eitr are applied through Rows after Clear, so the
            // casts below have a pool to draw on; finally passes an empty array to Rows to
            // take them off again.
            var cs = new[] {new Mod(Stat.MaxStaminaFlat, 500f), new Mod(Stat.MaxEitrFlat, 600f)};
            Clear(p);
            Rows(cs);
            p.SetGodMode(true);
            // Pin the skill rolls.
            PinSkillRoll();
            yield return ToArena(p);
            // The raw board is kept as a string and parsed back in finally; when it is null,
            // finally installs a fresh board instead.
            string keepBoard = GemPlayer.Raw;
            // Foes and summoned creatures go into these lists as soon as they appear, so finally
            // can destroy them if a later check throws.
            var foes = new List<Character>();
            var minions = new List<Character>();
            object errs = null;
            try
            {
                // k0 - Unlock every cell of the board.
                var f = BoardState.Fresh();
                // With every cell unlocked, no lock on the board can keep out a gem that the steps
                // below deploy.
                foreach (Cell c in GemBoard.Cells) f.Unlocked.Add(c.Id);
                GemPlayer.TestSet(f);
                // Invalidate, SchemeChanged and ItemGrants.Forget run after TestSet, in the same
                // order finally uses on restore, so later reads are built from the new board.
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                ItemGrants.Forget();
                GemPlayer.CombatLockOff = true;
                yield return W(ArenaBumpsMax);
                // Turn to the first of 16 directions with a clear line at eye height and just above
                // the ground.
                Vector3 fwd = p.transform.forward;
                // Flattening and normalizing keeps the search and the final rotation level even
                // when the player faces up or down.
                fwd.y = 0f;
                fwd.Normalize();
                // The 16 tries are 22.5° apart and cover the full 360°, and k = 0 is the current
                // facing itself. A direction counts as clear only when both rays miss Solids
                // within ArenaRadius. If none is clear, fwd stays the flattened original facing.
                for (int k = 0; k < 16; k++)
                {
                    Vector3 d = Quaternion.AngleAxis(22.5f * k, Vector3.up) * fwd;
                    bool clear = !Physics.Raycast(p.GetEyePoint(), d, ArenaRadius, RecallThrow.Solids, QueryTriggerInteraction.Ignore) &&
                                 !Physics.Raycast(p.transform.position + Vector3.up * 0.5f, d, ArenaRadius, RecallThrow.Solids, QueryTriggerInteraction.Ignore);
                    if (clear) { fwd = d; break; }
                }
                p.transform.rotation = Quaternion.LookRotation(fwd);
                PlayerController ctl = p.GetComponent<PlayerController>();
                // The controller would turn the player away from the chosen direction.
                if (ctl != null) ctl.enabled = false;
                // Yaw and pitch are set to match the body rotation, so the aim looks level along
                // fwd.
                p.m_lookYaw = Quaternion.LookRotation(fwd);
                p.m_lookPitch = 0f;

                // k1 - o) The 12 spell gems: 12, on the attack, 15 levels, hidden, non-rankless,
                //      Spell-tagged.
                List<GemDef> spellGems = StaffSpells.All.Select(d => d.Def).ToList();
                // One Ac covers the count and every flag. The message counts only non-null
                // definitions, so it shows how many gems were actually found.
                Ac(spellGems.Count == 12 && spellGems.All(d => d != null && d.IsGranted && d.IsSpell && d.ByRows &&
                    d.Replaces == ActionSlot.Attack && d.Hidden && !d.Rankless && d.TopRank == 15 &&
                    (d.Tags & Tag.Spell) != 0),
                    $"12 spell gems: granted spells on the attack (owner 24.11), 15 levels, tagged Spell ({spellGems.Count(d => d != null)} found)");

                // k2 - p) Every staff of the real table grants its own spell.
                int staves = 0;
                int staffOk = 0;
                foreach (var d in StaffSpells.All)
                    foreach (string id in d.Staves)
                    {
                        // A staff with no prefab is still counted in staves but never in staffOk,
                        // so the 26-of-26 check fails and the log names the id.
                        staves++;
                        GameObject pf = ObjectDB.instance.GetItemPrefab(id);
                        ItemDrop.ItemData s0 = pf != null ? pf.GetComponent<ItemDrop>()?.m_itemData : null;
                        if (s0 == null) { Line("  ! no prefab " + id); continue; }
                        // The item data is read straight from the prefab, and its drop prefab is
                        // filled in before GemOf and Of are asked about it.
                        s0.m_dropPrefab = pf;
                        // Both lookups must agree: the granted gem is this spell's Def, and
                        // StaffSpells.Of returns this same spell entry.
                        if (ItemGrants.GemOf(s0) == d.Def && StaffSpells.Of(s0) == d) staffOk++;
                        else Line("  ! " + id + " grants " + (ItemGrants.GemOf(s0)?.Id ?? "nothing"));
                    }
                Ac(staves == 26 && staffOk == 26, $"the 26 staves of the table grant their spells: {staffOk}/{staves}");

                // r) Attack skills never clash: the fireball gem against Throw the Axe, Cyclone and
                //    Rime Volley.
                GemDef rime = GemCatalog.Find("spell-rime-volley");
                GemDef fireball = GemCatalog.Find("spell-fireball");
                GemDef cyclone = GemCatalog.Find("tech-cyclone");
                GemDef axeThrow = GemCatalog.Find("tech-axe-throw");
                // The message repeats each Clash result, so a failure shows which pairing clashed.
                Ac(!GemGrants.Clash(fireball, axeThrow) && !GemGrants.Clash(fireball, cyclone) && !GemGrants.Clash(fireball, rime),
                    $"attack skills never clash: with Throw the Axe {GemGrants.Clash(fireball, axeThrow)}, with Cyclone {GemGrants.Clash(fireball, cyclone)}, with Rime Volley {GemGrants.Clash(fireball, rime)}");

                // k3 - Staff of Embers: its fireball gem onto the board; not in hand, no spell.
                ItemDrop.ItemData staff = Give(p, "StaffFireball");
                yield return W(0.5f);
                // SpDeploy returns a cell id or null; the check needs the id to be non-null and
                // also present in the board state.
                string cell = SpDeploy(staff, fireball);
                yield return W(ArenaBumpsMax);
                Ac(cell != null && GemPlayer.State.Cells.ContainsKey(cell),
                    "the Staff of Embers' Fireball gem went from its home onto the board (" + cell + ")");
                // Attacks are rebuilt before the check. While the staff sits in the hotbar, its
                // attack must not be the spell; the message names whatever made the attack, or
                // "own".
                AltAttacks.Refresh();
                yield return W(0.2f);
                Ac(!StaffSpells.Is(SpAtk(staff)), "staff in the hotbar, not in hand: no spell on its attack (" + (AltAttacks.MadeBy(staff.m_shared.m_attack)?.Id ?? "own") + ")");

                // k4 - In hand: the attack is the Fireball spell - the staff's own cast, geometry and
                //      animation, its eitr the gem's share of the staff's (m_eitr × the gem's "eitr" row).
                yield return Wield(p, staff, 4f);
                // The Ac below tests the attack again itself, so a wait that runs out shows up as
                // a failed check.
                yield return SpWait(() => StaffSpells.Is(SpAtk(staff)), 2f);
                Attack atk = SpAtk(staff);
                Ac(StaffSpells.Is(atk) && atk.m_attackType == Attack.AttackType.Projectile &&
                   atk.m_attackAnimation == AltAttacks.OwnPrimary(staff.m_shared).m_attackAnimation &&
                   atk.m_attackProjectile == AltAttacks.OwnPrimary(staff.m_shared).m_attackProjectile,
                    "in hand: the attack is the Fireball spell - the staff's own cast (" + AltAttacks.MadeBy(atk)?.Id +
                    AgComma + atk.m_attackAnimation + AgComma + atk.m_attackProjectile?.name + ")");
                // Worked example: a primary costing 20 eitr with a gem "eitr" row of 0.5 must give
                // a spell cost of 10, within 0.01.
                Ac(Mathf.Abs(atk.m_attackEitr - AltAttacks.OwnPrimary(staff.m_shared).m_attackEitr *
                    fireball.P("eitr")) < 0.01f, $"its eitr is the staff's × the gem's share: {atk.m_attackEitr:0.#}");

                // Give the staff poison and frost of its own: the spell's blow must leave them out.
                staff.m_shared.m_damages.m_poison = 30f;
                staff.m_shared.m_damages.m_frost = 10f;

                // k5 - Cast at an enemy straight ahead.
                Character foe = ArFoe(p, fwd, GbClear);
                // The foe is listed before any wait, so cleanup finds it whatever happens next.
                foes.Add(foe);
                yield return W(0.6f);
                SpAim(p, foe);
                // Eitr is topped up, and every counter is read just before the attack. The
                // StaffSpells counters keep growing across cases, so each check compares against
                // these baselines.
                p.AddEitr(600f);
                float e0 = p.GetEitr();
                int hits0 = StaffSpells.Hits;
                int casts0 = StaffSpells.Casts;
                int tele0 = StaffSpells.Telegraphs;
                float h0 = foe.GetHealth();
                p.StartAttack(null, SpAlt(staff));
                yield return SpWait(() => StaffSpells.Casts > casts0, 2f);
                yield return Shot("spell-fireball", ArenaBumpsMax);
                // SpBlows waits, up to 4 s, for hits beyond hits0.
                yield return SpBlows(hits0, 4f);
                Ac(StaffSpells.Casts > casts0 && StaffSpells.LastCast == "spell-fireball",
                    $"the cast went ({StaffSpells.Casts - casts0} burst(s), {StaffSpells.LastCast})");
                Ac(StaffSpells.Hits > hits0 && foe.GetHealth() < h0,
                    $"the fireball struck the enemy: {h0 - foe.GetHealth():0} damage");
                // The staff's own poison and frost are not in the blow - only fire and blunt.
                Ac(SpOnly(StaffSpells.LastHit, HitData.DamageType.Blunt | HitData.DamageType.Fire) &&
                   StaffSpells.LastHit.m_fire > 0f,
                    "only fire and blunt in the blow, the staff's poison and frost left out: " + SpTypes(StaffSpells.LastHit));
                // Any spend above 1 passes; the amount is not compared with the attack's eitr
                // cost.
                Ac(e0 - p.GetEitr() > 1f, $"eitr spent: {e0 - p.GetEitr():0.#}");
                Ac(StaffSpells.Telegraphs > tele0 && SpellFx.LandingsShown > 0,
                    $"a landing telegraph was drawn ({StaffSpells.Telegraphs - tele0} sent, {SpellFx.LandingsShown} shown)");
                // "Because the Staff's primary has become a Spell, the Staff is now classified as one."
                WeaponProfile prof = WeaponAffixes.For(staff, true, false, null);
                // The weapon profile must report the Spell category, and StaffMelee must not treat
                // the staff as swinging.
                Ac(prof.Combat == CombatCategory.Spell && !StaffMelee.Swinging(staff, null),
                    $"the cast fights as a spell: {prof.Combat}");

                // l) Scale: the gem levels with the item - the same staff at item level 246, same target.
                float lvl1 = spMax;
                // When the board has no node for the fireball gem, the level is taken as 1.
                int lv0 = GemPlayer.Scheme.Nodes.Values.FirstOrDefault(n => n.Def == fireball)?.Rank ?? 1;
                // The gem's growth at its current level, read before the raise.
                float grow0 = GemCatalog.Rank(fireball, 1f, lv0);
                // The item level is changed only once the first cast has finished.
                yield return SpWait(() => !p.InAttack(), 3f);
                // Item levels live in the envelope; the raise rewrites it.
                PassiveTree.Loot.GearEnvelope levelEnv = PassiveTree.Loot.GearEnvelope.Of(staff);
                // A staff without an envelope gets a new one carrying its uid and a "craft"
                // origin. keepLevel then holds whatever a new envelope starts with, and that value
                // is written back later.
                if (levelEnv == null)
                {
                    levelEnv = new PassiveTree.Loot.GearEnvelope();
                    levelEnv.Guid = ItemGrants.UidOf(staff);
                    levelEnv.Origin = "craft";
                }
                int keepLevel = levelEnv.ItemLevel;
                levelEnv.ItemLevel = 246;
                levelEnv.Write(staff);
                yield return W(0.5f);
                // The fallback here is 0, not 1, so a node that cannot be found fails the level-15
                // check.
                int lv15 = GemPlayer.Scheme.Nodes.Values.FirstOrDefault(n => n.Def == fireball)?.Rank ?? 0;
                Ac(lv15 == 15, $"item level 246: the gem works at level {lv15}");
                // The high health keeps the larger blow from killing the foe, so the health
                // comparison still works.
                foe.SetHealth(20000f);
                h0 = foe.GetHealth();
                hits0 = StaffSpells.Hits;
                p.AddEitr(600f);
                SpAim(p, foe);
                // The spell gem's more-damage row, for the report.
                float more15 = Progress.Current?.Stats?.MulOf(Stat.DamagePct, Subjects.Of(Subject.SpellGem)) ?? 0f;
                p.StartAttack(null, SpAlt(staff));
                yield return SpBlows(hits0, 4f);
                float grown = spMax;
                // The biggest blow goes through the same armour: level 15's ×1.7 over the old level's growth.
                float want = 1.7f / grow0;
                Ac(StaffSpells.Hits > hits0 && lvl1 > 0f && Mathf.Abs(grown / lvl1 - want) < 0.1f,
                    $"level 15 hits ×{(lvl1 > 0f ? grown / lvl1 : 0f):0.00} of level {lv0} (want ×{want:0.00}: " +
                    $"×1.7 over ×{grow0:0.00}; the biggest blow before " +
                    $"armour {lvl1:0.#} then {grown:0.#}; the rows say ×{more15:0.00} over the spell's chip)");

                // k6 - Restore the staff's item level.
                levelEnv.ItemLevel = keepLevel;
                levelEnv.Write(staff);
                yield return SpWait(() => !p.InAttack(), 3f);

                // n) Return the gem to its home by name: the staff swings in melee again.
                string s = "home:" + fireball.Id + "@" + ItemGrants.UidOf(staff);
                string moved = GemPlayer.Move(cell, s);
                yield return SpWait(() => !StaffSpells.Is(SpAtk(staff)), 2f);
                Ac(moved == null && StaffMelee.Is(staff.m_shared.m_attack),
                    "gem at home: the staff swings in melee (" + (AltAttacks.MadeBy(staff.m_shared.m_attack)?.Id ?? "own") + ")");
                // Removing the staff and destroying the foe leaves the arena empty for the
                // table-driven cases.
                p.GetInventory().RemoveItem(staff);
                yield return W(ArenaBumpsMax);
                foreach (Character c in foes) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
                foes.Clear();

                // s) Each staff spell, its gem in hand: the staff, the gem, the enemy's distance, whether
                //    the trigger is held for a volley, and whether the staff loads before it casts.
                var order = new[]
                {
                    (st: "PT_StaffRime", gem: "spell-rime-volley", reach: 6f, ground: 0f, flat: true, typed: false),
                    (st: "StaffLightning", gem: "spell-thunder-scatter", reach: 6f, ground: 0f, flat: false, typed: true),
                    (st: "StaffGreenRoots", gem: "spell-wild-roots", reach: 7f, ground: -4f, flat: false, typed: false),
                    (st: "StaffClusterbomb", gem: "spell-fracture", reach: 7f, ground: -4f, flat: false, typed: false),
                    (st: "StaffFrostOrbs", gem: "spell-frost-orbs", reach: 3.5f, ground: 0f, flat: false, typed: false),
                    (st: "StaffThunderBlood", gem: "spell-thunderfall", reach: 7f, ground: -4f, flat: false, typed: false),
                    (st: "StaffOrbofAhri", gem: "spell-echo-spike", reach: 4f, ground: 0f, flat: false, typed: false),
                };
                // In each row, st names the staff, reach is the foe's distance, flat holds the
                // trigger for a volley, and typed reloads before casting.
                foreach ((string spot, string gem, float reach, float ground, bool flat, bool typed) in order)
                {
                    // First throws when no spell has this id, and finally still runs its cleanup.
                    StaffSpells.Spell sp = StaffSpells.All.First(x => x.Id == gem);
                    ItemDrop.ItemData w = Give(p, spot);
                    yield return W(0.5f);
                    cell = SpDeploy(w, sp.Def);
                    yield return Wield(p, w, 4f);
                    yield return SpWait(() => StaffSpells.Is(SpAtk(w)), 2f);
                    bool on = StaffSpells.Is(SpAtk(w));
                    // A type of the staff's own that the spell must leave out.
                    if ((sp.Takes & HitData.DamageType.Poison) == 0)
                        w.m_shared.m_damages.m_poison = 25f;
                    else w.m_shared.m_damages.m_spirit = 25f;

                    // Every character is recorded before the foe spawns and before the cast.
                    // Anything new, including the foe and any creature the cast brings, is
                    // destroyed after the case.
                    HashSet<Character> crowd = new HashSet<Character>(Character.GetAllCharacters());
                    foe = ArFoe(p, fwd, reach);
                    foes.Add(foe);
                    yield return W(0.6f);
                    SpAim(p, foe);
                    yield return SpWait(() => !p.InAttack(), 3f);
                    // Dundr loads before it casts.
                    if (typed)
                    {
                        // QueueReloadAction is found on Player by reflection; when the lookup
                        // fails, the null-conditional skips the call and the wait below simply
                        // runs out after 6 s.
                        AccessTools.Method(typeof(Player), "QueueReloadAction")?.Invoke(p, null);
                        yield return SpWait(() => p.IsWeaponLoaded() && !p.InMinorAction() && !p.InAttack(), 6f);
                        Line($"  Dundr recharged: loaded {p.IsWeaponLoaded()}, minor action {p.InMinorAction()}, in attack {p.InAttack()}");
                    }
                    p.AddEitr(600f);
                    e0 = p.GetEitr();
                    hits0 = StaffSpells.Hits;
                    casts0 = StaffSpells.Casts;
                    h0 = foe.GetHealth();
                    int orbs0 = StaffSpells.OrbsSent;
                    bool started = p.StartAttack(null, SpAlt(w));
                    // This diagnostic line records the attack's starting state, costs, distances
                    // and whether the weapon is loaded, to help explain a failed case.
                    Line($"  {sp.Name}: started {started}, anim {p.m_currentAttack?.m_attackAnimation}, loaded {p.IsWeaponLoaded()}, minor {p.InMinorAction()}, can move {p.CanMove()}, eitr {p.GetEitr():0}/{SpAtk(w).m_attackEitr:0}, alt {SpAlt(w)}, skill {w.m_shared.m_skillType}, health cost {SpAtk(w).m_attackHealth:0.#}/{SpAtk(w).m_attackHealthPercentage:0.#}%, hp {p.GetHealth():0}, foe at {Vector3.Distance(p.transform.position, foe.transform.position):0.0} m");
                    // Hold the trigger for the volley; wait for the hit or the time-out.
                    float t0 = Time.time;
                    bool shot = false;
                    float minEitr = p.GetEitr();
                    // Frost orbs and echo spike get 10 s to land; every other spell gets 6 s.
                    float wait = gem == "spell-frost-orbs" || gem == "spell-echo-spike" ? 10f : 6f;
                    // The loop ends at the time-out or once the foe has lost health and a shot has
                    // been taken. A hit before the shot keeps the loop going.
                    while (Time.time - t0 < wait && (foe.GetHealth() >= h0 || !shot))
                    {
                        // For the volley, the trigger is held for the first 1.4 s and then let go.
                        if (flat) p.m_attackHold = Time.time - t0 < 1.4f;
                        // The spend is measured down to the lowest eitr seen during the loop, not
                        // to the value at the end.
                        minEitr = Mathf.Min(minEitr, p.GetEitr());
                        // The shot is taken once, after a cast has been counted and at least 0.1 s
                        // has passed.
                        if (!shot && StaffSpells.Casts > casts0 && Time.time - t0 > 0.1f)
                        {
                            // Every gem id starts with "spell-", six characters long, so for
                            // example "spell-frost-orbs" is cut to "frost-orbs" and then becomes
                            // "spell-frost-orbs" again.
                            yield return Shot("spell-" + gem.Substring(6), gem == "spell-frost-orbs" ? ArenaFlat : 0.25f);
                            shot = true;
                        }
                        yield return null;
                    }
                    // The hold is let go here as well, because the loop can end inside the 1.4 s
                    // window.
                    p.m_attackHold = false;
                    Ac(on && started && StaffSpells.Casts > casts0,
                        $"{sp.Name} ({spot}): the attack is the spell ({on}), the cast went ({StaffSpells.Casts - casts0} burst(s))");
                    if (gem == "spell-frost-orbs")
                    {
                        // The sphere is on the caster's skin; the bursts went out on their own.
                        StatusEffect sphere = w.m_shared.m_attackStatusEffect ?? ObjectDB.instance.GetStatusEffect("Staff_FrostOrbs".GetStableHashCode());
                        // A status effect counts as the sphere if its name contains "FrostOrbs" or
                        // its hash matches the sphere's.
                        bool worn = ((Character)p).GetSEMan().GetStatusEffects().Any(se => se.name.Contains("FrostOrbs") ||
                                    (sphere != null && se.NameHash() == sphere.NameHash()));
                        Ac(worn && StaffSpells.OrbsSent > orbs0 && StaffSpells.Hits > hits0 && foe.GetHealth() < h0 &&
                           SpOnly(StaffSpells.LastHit, sp.Takes),
                            $"{sp.Name}: the sphere of orbs is on the caster ({worn}); orbs sent at the enemy by themselves " +
                            $"{StaffSpells.OrbsSent - orbs0}, orb blows {StaffSpells.Hits - hits0}, enemy lost {h0 - foe.GetHealth():0}, types " + SpTypes(StaffSpells.LastHit));
                    }
                    else
                        Ac(StaffSpells.Hits > hits0 && foe.GetHealth() < h0 && SpOnly(StaffSpells.LastHit, sp.Takes),
                            $"{sp.Name}: the enemy was hit ({h0 - foe.GetHealth():0} damage) by its own types only: " +
                            SpTypes(StaffSpells.LastHit));
                    // The eitr check runs for every staff in the table except StaffLightning.
                    if (spot != "StaffLightning")
                        Ac(e0 - minEitr > 0.5f, $"{sp.Name}: eitr spent {e0 - minEitr:0.#} (hp now {p.GetHealth():0}, eitr now {p.GetEitr():0})");

                    yield return SpWait(() => !p.InAttack(), 4f);
                    // Remove whatever the cast brought into the world.
                    foreach (Character c in Character.GetAllCharacters().ToArray())
                        if (c != null && !c.IsPlayer() && !crowd.Contains(c)) ZNetScene.instance.Destroy(c.gameObject);
                    // Removing all status effects keeps a sphere or similar effect from carrying
                    // over into the next case.
                    p.GetSEMan().RemoveAllStatusEffects(false);
                    foreach (Character c in foes) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
                    foes.Clear();
                    p.GetInventory().RemoveItem(w);
                    yield return W(ArenaBumpsMax);
                }

                // y) Blood Ward: the ward on release, it stays when the staff is put away and ends when
                //    the gem goes back to its home.
                {
                    StaffSpells.Spell sp = StaffSpells.All.First(x => x.Id == "spell-blood-ward");
                    ItemDrop.ItemData w = Give(p, "StaffShield");
                    yield return W(0.5f);
                    cell = SpDeploy(w, sp.Def);
                    yield return Wield(p, w, 4f);
                    yield return SpWait(() => StaffSpells.Is(SpAtk(w)), 2f);
                    // Item level 246: the gem works at level 15.
                    GearEnvelope wardEnv = GearEnvelope.Of(w);
                    // As with the fireball staff, a staff without an envelope gets one with its
                    // uid and a "craft" origin before the raise to level 246.
                    if (wardEnv == null)
                    {
                        wardEnv = new GearEnvelope();
                        wardEnv.Guid = ItemGrants.UidOf(w);
                        wardEnv.Origin = "craft";
                    }
                    int wardLevel = wardEnv.ItemLevel;
                    wardEnv.ItemLevel = 246;
                    wardEnv.Write(w);
                    yield return W(0.5f);
                    p.AddEitr(600f);
                    casts0 = StaffSpells.Casts;
                    // Reset the ward power so only this cast can set it.
                    StaffSpells.LastWardPower = 1f;
                    p.StartAttack(null, SpAlt(w));
                    yield return SpWait(() => StaffSpells.Casts > casts0, 2f);
                    yield return Shot("spell-blood-ward", 0.6f);
                    // Polls for up to 4 s until the ward left on the player is above zero.
                    yield return SpWait(() => AppliedWard.LeftOn(p) > 0f, 4f);
                    Ac(StaffSpells.Is(SpAtk(w)) && StaffSpells.Casts > casts0 && AppliedWard.LeftOn(p) > 0f,
                        $"Blood Ward through the gem: ward {AppliedWard.LeftOn(p):0} on the caster");
                    // The power must come out at 1.7 within 0.01.
                    Ac(Mathf.Abs(StaffSpells.LastWardPower - 1.7f) < 0.01f,
                        $"at level 15 the ward is ×{StaffSpells.LastWardPower:0.00}");
                    // The level is put back before the staff is put away, so the later checks run
                    // at the staff's own level.
                    wardEnv.ItemLevel = wardLevel;
                    wardEnv.Write(w);
                    yield return SpWait(() => !p.InAttack(), 4f);
                    // Put the staff away: the ward stays.
                    float wardLeft = AppliedWard.LeftOn(p);
                    p.UnequipItem(w, false);
                    yield return W(ArenaFlat);
                    Ac(wardLeft > 0f && AppliedWard.LeftOn(p) > 0f,
                        $"Blood Ward: the staff put away - the ward stays ({wardLeft:0} -> {AppliedWard.LeftOn(p):0})");
                    string back = "home:" + sp.Def.Id + "@" + ItemGrants.UidOf(w);
                    // Without a cell, the string "no cell" stands in for Move's result, which
                    // makes the check below fail.
                    string wardWhy = cell != null ? GemPlayer.Move(cell, back) : "no cell";
                    yield return W(0.8f);
                    Ac(wardWhy == null && AppliedWard.LeftOn(p) <= 0f,
                        $"Blood Ward: the gem back to its home ({wardWhy ?? "moved"}) - the ward ends ({AppliedWard.LeftOn(p):0})");
                    p.GetInventory().RemoveItem(w);
                }
                yield return W(ArenaBumpsMax);

                // z) The two pure summons through a staff's gem: Swarm Call and Champion Call.
                (string st, string gem)[] summons =
                {
                    ("PT_StaffBoneCall", "spell-swarm-call"),
                    ("StaffSkeleton", "spell-swarm-call"),
                    ("StaffRedTroll", "spell-champion-call"),
                };
                // Two staves share Swarm Call, so that gem is tested from two different staves.
                foreach ((string spot, string gem) in summons)
                {
                    StaffSpells.Spell sp = StaffSpells.All.First(x => x.Id == gem);
                    ItemDrop.ItemData w = Give(p, spot);
                    yield return W(0.5f);
                    cell = SpDeploy(w, sp.Def);
                    yield return Wield(p, w, 4f);
                    yield return SpWait(() => StaffSpells.Is(SpAtk(w)), 2f);
                    // The snapshot taken before the cast lets the check pick out only the
                    // creatures that the cast called.
                    HashSet<Character> before = new HashSet<Character>(Character.GetAllCharacters());
                    p.AddEitr(600f);
                    p.AddStamina(500f);
                    casts0 = StaffSpells.Casts;
                    bool started = p.StartAttack(null, SpAlt(w));
                    yield return SpWait(() => StaffSpells.Casts > casts0, 2.5f);
                    // The staff id is added to the shot name, so the two Swarm Call runs get
                    // different names.
                    yield return Shot("spell-" + gem.Substring(6) + "-" + spot, 0.8f);
                    yield return SpWait(() => Character.GetAllCharacters().Any(c => !before.Contains(c) && !c.IsPlayer()), 4f);
                    List<Character> summ = Character.GetAllCharacters()
                        .Where(c => c != null && !before.Contains(c) && !c.IsPlayer()).ToList();
                    // Summons go into minions right away, so finally removes them if a later check
                    // throws.
                    minions.AddRange(summ);
                    Ac(StaffSpells.Is(SpAtk(w)) && started && summ.Count > 0,
                        $"{sp.Name} ({spot}): {summ.Count} creature(s) called through the gem: " +
                        string.Join(AgComma, summ.Select(c => c.m_name)));
                    yield return SpWait(() => !p.InAttack(), 4f);
                    foreach (Character c in minions) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
                    minions.Clear();
                    p.GetInventory().RemoveItem(w);
                    yield return W(0.4f);
                }

                // zb) Bond Beam: the staff's attack is the spell and loops, and the gem's range row
                //      reaches the beam.
                {
                    StaffSpells.Spell sp = StaffSpells.All.First(x => x.Id == "spell-bond-beam");
                    ItemDrop.ItemData w = Give(p, "pov_staff_link_wood");
                    yield return W(0.5f);
                    // The range is read before the gem is deployed, and again after wielding and a
                    // settle wait.
                    float before = LinkStaves.Range(w, Progress.Current?.Stats);
                    cell = SpDeploy(w, sp.Def);
                    yield return Wield(p, w, 4f);
                    yield return SpWait(() => StaffSpells.Is(SpAtk(w)), 2f);
                    yield return W(ArenaBumpsMax);
                    float after = LinkStaves.Range(w, Progress.Current?.Stats);
                    Ac(StaffSpells.Is(SpAtk(w)) && SpAtk(w).m_loopingAttack,
                        "Bond Beam: the staff's attack is the spell and loops (" + AltAttacks.MadeBy(SpAtk(w))?.Id + ")");
                    // Worked example: a range of 20 m before needs more than 22 m after.
                    Ac(after > before * 1.1f, $"the gem's own range row reaches the beam: {before:0.#} -> {after:0.#} m");
                    p.GetInventory().RemoveItem(w);
                }
                yield return W(ArenaBumpsMax);
            }
            finally
            {
                // The trigger hold is let go and the controller turned back on, undoing the aiming
                // setup even when a check threw.
                p.m_attackHold = false;
                PlayerController ctl = p.GetComponent<PlayerController>();
                if (ctl != null) ctl.enabled = true;
                foreach (Character c in foes) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
                foreach (Character c in minions) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
                // Dummy, the dev affixes and the grant cache are cleared before the board is
                // restored.
                Dummy.Clear();
                Progress.DevAffixes.Clear();
                Progress.DevAffixesChanged();
                ItemGrants.Forget();
                // The saved board comes back through Parse, followed by the same Invalidate,
                // SchemeChanged and Refresh chain used at setup.
                if (keepBoard != null) GemPlayer.TestSet(BoardState.Parse(keepBoard));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                // The player is cleared, the rows are emptied and error capture stops here, so
                // they are undone even when a step throws.
                Clear(p);
                Rows(Array.Empty<Mod>());
                errs = ErrStop();
            }
            Line("  spells1121: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + errs);
        }
    }
}
