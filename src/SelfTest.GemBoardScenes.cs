/*
 * Runs the gem-board checks as one coroutine in the arena, comparing live game state against fixed
 * expected figures and feeding each verdict to Ac. The player's serialized board is saved in raw
 * before anything changes, and GemPlayer.TestSet swaps in a purpose-built board for each scene.
 * Combat scenes spawn greydwarfs with GbFoe, fire synthetic hits or events, wait, then read health
 * or the GemHits, SpellGems and GemRuntime counters. Later scenes reuse the cells w, h, s2 and e1,
 * the club and the veil board, so the order matters. A try/finally puts back ForceProc and the
 * saved board even when a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.Ravens;
using UnityEngine;
using UnityEngine.UI;
using static PassiveTree.Constants;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The body yields nested enumerators (ToArena, Wield, GbOpenGround, GemUiStep and W), so
        /// it must be driven by a scheduler that steps into them, as Unity's coroutine runner does;
        /// p is the player whose board, inventory, eitr and customData are changed throughout.
        /// </summary>
        private static IEnumerator GemsStep(Player p)
        {
            ErrStart();
            // acBad is zeroed here, so the summary on the last line reports only failures raised
            // during this step; ErrStart is paired with the ErrStop call in that same summary.
            acBad = 0;
            Clear(p);
            // The step starts with a 400 flat MaxEitrFlat row. The Rune Veil section later
            // switches to 120, the parked-gem section to -1000, and Rows() with no rows is called
            // before the capacity and sigil checks.
            Rows(new Mod(Stat.MaxEitrFlat, 400f, false));
            // God mode stays on for the combat scenes. It is switched off only inside the block
            // scene, where the heal has to show up on real health.
            p.SetGodMode(true);
            yield return ToArena(p);

            // raw is read before the first TestSet so the finally can restore it; when raw is null
            // the player gets a fresh board instead.
            var raw = GemPlayer.Raw;
            GemRuntime.ForceProc = true;
            try
            {
                // the board and the catalogue
                var start = GemBoard.Cells.Where(c => c.Start).ToList();
                var sym = start.All(c => start.Any(k => Vector2.Distance(GemBoard.AxialLocal(k), Quaternion.Euler(0f, 0f, 120f) * GemBoard.AxialLocal(c)) < 0.01f));
                // Comparing the Distinct count of ids with 19 catches a duplicated cell id even
                // when the cell count itself is right.
                Ac(GemBoard.Cells.Length == 19 && start.Count == 4 && sym && GemBoard.Cells.Select(c => c.Id).Distinct().Count() == 19,
                    $"board: {GemBoard.Cells.Length} cells, {start.Count} open from the start, 120° symmetric {sym}");
                var gemsN = GemCatalog.Own.Count(g => !g.IsMeta);
                var itemsN = GemCatalog.Own.Count(g => g.PrefabId != null);
                // builtin is true only if all four ids resolve through GemCatalog.Find; one
                // missing entry makes it false.
                var builtin = new[] { "PT_GemUncutTrigger", "PT_GemUncutEffect", "PT_GemUncutSupport", "PT_GemPatternChisel" }
                    .All(id => GemCatalog.Find(id) != null);
                Ac(gemsN > 0 && itemsN == GemCatalog.Own.Count(g => g.PrefabId != null && PrefabManager.Instance.GetPrefab(g.PrefabId) != null) && builtin && GemCatalog.Own.Count >= 61,
                    $"items: {gemsN}/{GemCatalog.Own.Count} gems with {itemsN} icons, blanks and chisel {builtin}");
                // The expected number of gems without a prefab is built from the lengths of the
                // four id arrays plus 17 and 2. Adding ids to any of those arrays raises the
                // expected count with no edit needed here.
                Ac(GemCatalog.Own.Count(g => g.IsMeta) == 6
                   && GemCatalog.Own.Count(g => g.PrefabId == null) == 17 + DropSpells.Ids.Length + NewSpells.Ids.Length
                      + RavenGems.SpellIds.Length + RavenGems.MoveIds.Length + 2
                   && GemCatalog.Own.Count(g => g.Role == Role.Support) == 17
                   && GemCatalog.Own.Count(g => g.Role == Role.Aura) == 10
                   && GemCatalog.Own.Count(g => g.Role == Role.Curse) == 8
                   && GemCatalog.Own.Count(g => g.Context == Context.Attack) >= 13,
                    $"catalogue: 6 meta gems, {GemCatalog.Own.Count(g => g.Context == Context.Spell)} spells (6 movement, Curse Cast, Hallowed Ground), 8 curses, 17 supports (2 of meta gems), 10 auras (Murder), {GemCatalog.Own.Count(g => g.Role == Role.Attack)} attacks");
                try
                {
                    // Icons go to a pov-gem-icons folder under BepInEx's config path.
                    // CreateDirectory does nothing if the folder exists, and WriteAllBytes
                    // overwrites files left by an earlier run.
                    var dir = Path.Combine(BepInEx.Paths.ConfigPath, "pov-gem-icons");
                    Directory.CreateDirectory(dir);
                    foreach (var d in GemCatalog.All)
                    {
                        // Gems whose Cut returns null are skipped quietly rather than counted as a
                        // failure.
                        var sprite = GemArt.Cut(d);
                        if (sprite != null) File.WriteAllBytes(Path.Combine(dir, d.Id + ".png"), sprite.texture.EncodeToPNG());
                    }
                    // The three uncut blanks, one per role, have no null check. A null sprite
                    // throws into the catch, which turns the whole dump into one failed check.
                    foreach (var role in new[] { Role.Trigger, Role.Effect, Role.Support })
                        File.WriteAllBytes(Path.Combine(dir, "uncut-" + role + ".png"), GemArt.Uncut(role).texture.EncodeToPNG());
                    File.WriteAllBytes(Path.Combine(dir, "chisel.png"), GemArt.Chisel().texture.EncodeToPNG());
                    foreach (var d in GemCatalog.All)
                    {
                        // EncodeToPNG throws on a texture that is not readable, so cells with
                        // unreadable textures are skipped instead of aborting the dump.
                        var cell = GemArt.HexCell(d, 96);
                        if (cell != null && cell.texture.isReadable) File.WriteAllBytes(Path.Combine(dir, "cell-" + d.Id + ".png"), cell.texture.EncodeToPNG());
                    }
                    // Ids after the first BuiltinCount catalogue entries count as waiting for art,
                    // and only the remaining missing ids fail the check. Example: if Missing holds
                    // a built-in id A and a later id B, missing is [A], waiting is 1, and the
                    // check fails because of A.
                    var wait = new HashSet<string>(GemCatalog.Own.Skip(GemCatalog.BuiltinCount).Select(d => d.Id));
                    var waiting = GemArt.Missing.Where(m => wait.Contains(m)).ToList();
                    var missing = GemArt.Missing.Except(waiting).ToList();
                    Line("  gem art missing in the registry: [" + string.Join(AgComma, missing.ToArray())
                         + "]; techniques waiting for art: " + waiting.Count);
                    Ac(missing.Count == 0, "no gem icon missing (techniques and the 7.0 skills apart)");
                }
                catch (Exception e) { Ac(false, "icon dump: " + e.Message); }

                // the hexagon and its scheme
                GemPlayer.TestSet(BoardState.Fresh());
                // origin0 is the first cell that is not open from the start, so opening it by task
                // is a real change.
                var origin0 = GemBoard.Cells.First(c => !c.Start);
                // OpenByTask must return true only the first time. Opening the same cell again, or
                // a start cell, returns false. Four start cells plus origin0 give the expected
                // Unlocked count of 5.
                var u0 = GemPlayer.OpenByTask(origin0.Id);
                var u1 = GemPlayer.OpenByTask(origin0.Id);
                var u2 = GemPlayer.OpenByTask(start[0].Id);
                Ac(u0 && !u1 && !u2 && GemPlayer.State.IsOpen(origin0.Id) && GemPlayer.State.Unlocked.Count == 5,
                    $"task: cell {origin0.Id} opened {u0} (again {u1}, start cell {u2}), open cells {GemPlayer.State.Unlocked.Count}");
                // Capacity is read before Invalidate and compared with the recomputed scheme after
                // it, so opening a cell must not change capacity.
                var capDrain = GemPlayer.Capacity();
                GemPlayer.Invalidate();
                Ac(Mathf.Approximately(capDrain, GemPlayer.Scheme.Capacity), $"capacity unchanged by opening: {capDrain} = {GemPlayer.Scheme.Capacity}");

                // The round trip compares serialized strings, so any field that Parse drops or
                // reorders fails this check.
                var board = GbBoard(("c00", "activate-hit"), ("c01", "storm-proc"));
                var back = BoardState.Parse(board.Serialize());
                Ac(back != null && back.Serialize() == board.Serialize(), "save: the board reads back exactly");

                // These four cells, at axial positions (0,0), (1,0), (2,0) and (1,-1), are reused
                // by every later scene. The scheme check expects the gem at h to take its input
                // from w and to be supported by both s2 and e1.
                var w = GbAt(0, 0);
                var h = GbAt(1, 0);
                var s2 = GbAt(2, 0);
                var e1 = GbAt(1, -1);
                board = GbBoard((w.Id, "activate-hit"), (h.Id, "storm-proc"), (s2.Id, "chain"), (e1.Id, "support-shock"));
                GemPlayer.TestSet(board);
                var scheme = GemPlayer.Scheme;
                var nw = scheme.Nodes[w.Id];
                var nh = scheme.Nodes[h.Id];
                // The meta gem's Reserve must match storm-proc's "cost" parameter within 0.6. The
                // capacity used must be 7 within 0.01, and the stamina surcharge must be zero.
                var stormCost = GemCatalog.Find("storm-proc").P("cost");
                Ac(nw.Works && nh.Works && nh.Input == nw && nh.Supports.Count == 2 && Mathf.Abs(scheme.CapacityUsed - 7) < 0.01f && Mathf.Abs(scheme.AttackSurcharge) < 0.001f
                    && Mathf.Abs(nw.Reserve - stormCost) < 0.6f,
                    $"scheme: hit -> spark, 2 supports; capacity {scheme.CapacityUsed}/{scheme.Capacity} (expected 7), no stamina surcharge "
                    + $"(+{scheme.AttackSurcharge * 100:0.#}%), the meta gem reserves {nw.Reserve:0.#} (expected {stormCost:0.#})");
                // A board holding only a support at w must leave that node Idle while still
                // charging its capacity of 1.
                var alone = GemBoard.Resolve(GbBoard((w.Id, "chain")), 99f, 0, 0, -1f);
                Ac(alone.Nodes[w.Id].State == NodeState.Idle && Mathf.Approximately(alone.CapacityUsed, 1), "an unconnected support: idle, takes its capacity");

                // the attack: meta gems add no stamina
                var weapon = Give(p, "Club");
                yield return Wield(p, weapon, 4f);
                // The null checks let the step carry on when Give or Wield leaves no usable item.
                // In that case the stamina block is skipped with neither a pass nor a fail.
                if (weapon?.m_shared != null)
                {
                    weapon.m_shared.m_damages.m_lightning = 20;
                    weapon.m_shared.m_damages.m_frost = 20;
                    weapon.m_shared.m_damages.m_fire = 20;
                }

                if (weapon?.m_shared?.m_attack is { } atk)
                {
                    // m_character and m_weapon are set on the clone a, not on atk. The private
                    // GetAttackStamina is then called through AccessTools reflection.
                    var a = atk.Clone();
                    a.m_character = p;
                    a.m_weapon = weapon;
                    var m = AccessTools.Method(typeof(Attack), "GetAttackStamina");
                    var before = (float)m.Invoke(a, null);
                    GemPlayer.TestSet(BoardState.Fresh());
                    var bare = (float)m.Invoke(a, null);
                    Ac(bare > 0 && Mathf.Abs(before / bare - 1) < LumClipMax, $"attack stamina: {bare:0.##} -> {before:0.##} with the scheme - meta gems add none (x{before / Mathf.Max(0.01f, bare):0.###})");
                }

                yield return GbOpenGround(p);

                // the greydwarf cascade
                GemPlayer.TestSet(board);
                var fwd = p.transform.forward;
                var h0 = GbFoe(p, 3, 0);
                var h1 = GbFoe(p, 5, 2f);
                yield return W(0.6f);
                if (h0 != null && h1 != null)
                {
                    // hp0 is read from h1, the second greydwarf. The synthetic hit lands on h0, so
                    // h1 losing health, together with at least two board hits, is what shows the
                    // spark chained.
                    var hp0 = h1.GetHealth();
                    var dealt0 = GemHits.Dealt;
                    // The hit is built by hand with the player as attacker, Clubs skill and 10
                    // blunt damage, so the activate-hit trigger sees it as the player's own
                    // strike.
                    var hit = new HitData { m_skill = Skills.SkillType.Clubs, m_point = h0.GetCenterPoint(), m_dir = fwd };
                    hit.m_damage.m_blunt = 10f;
                    hit.SetAttacker(p);
                    h0.Damage(hit);
                    yield return W(0.5f);
                    Ac(GemHits.Dealt - dealt0 >= 2 && h1.GetHealth() < hp0,
                        $"hit -> Eikthyr's Spark chained: board hits {GemHits.Dealt - dealt0}, second greydwarf {hp0:0} -> {h1.GetHealth():0} ({GemRuntime.Last})");
                }
                else Ac(false, "no greydwarfs");
                GbKill(h0, h1);
                yield return W(ArenaBumpsMax);

                // Ice Shards spread from a hit to the other greydwarfs
                var s0 = GbFoe(p, 3, 0);
                var s1 = GbFoe(p, 6, -2.5f);
                var s2b = GbFoe(p, 6, 2.5f);
                yield return W(0.6f);
                if (s0 != null && s1 != null && s2b != null)
                {
                    // With ice-shards at h and pierce at s2, e1 is empty, so the ice-shards node
                    // must show exactly one support.
                    GemPlayer.TestSet(GbBoard((w.Id, "activate-hit"), (h.Id, "ice-shards"), (s2.Id, "pierce")));
                    var hp1 = s1.GetHealth();
                    var hp2 = s2b.GetHealth();
                    var hit = new HitData { m_skill = Skills.SkillType.Clubs, m_point = s0.GetCenterPoint(), m_dir = fwd };
                    hit.m_damage.m_blunt = 10f;
                    hit.SetAttacker(p);
                    s0.Damage(hit);
                    // The 1.6 s wait gives the shards time to fly. Health lost by either of the
                    // other two greydwarfs is enough to pass.
                    yield return W(1.6f);
                    Ac(s1.GetHealth() < hp1 || s2b.GetHealth() < hp2,
                        $"hit -> Ice Shards: other greydwarfs {hp1:0} -> {s1.GetHealth():0}, {hp2:0} -> {s2b.GetHealth():0} ({GemRuntime.Last}; volley: {GemRuntime.LastShards}; last impact: {GemHits.LastImpact})");
                    Ac(GemPlayer.Scheme.Nodes[s2.Id].Works && GemPlayer.Scheme.Nodes[h.Id].Supports.Count == 1,
                        "Through the Ranks supports Ice Shards (projectile tag)");
                    Ac(GemRuntime.LastShards.Contains("prefab PoV_IceShards_Shard"), $"Ice Shards fly as the icicle shard ({GemRuntime.LastShards})");
                }
                else Ac(false, "no greydwarfs for shards");
                GbKill(s0, s1, s2b);
                yield return W(ArenaBumpsMax);

                // curses befall the target - and the limit
                s2b = GbFoe(p, 3, -1.5f);
                s1 = GbFoe(p, 3, 1.5f);
                yield return W(0.5f);
                if (s2b != null && s1 != null)
                {
                    // Two curses sit on the board, yet after one hit CountBy for this player's ID
                    // must be exactly 1. The 1-blunt hit keeps the target near full health for the
                    // comparison that follows.
                    GemPlayer.TestSet(GbBoard((w.Id, "activate-hit"), (h.Id, "curse-elements"), (e1.Id, "curse-poison")));
                    var hit = new HitData { m_skill = Skills.SkillType.Clubs, m_point = s2b.GetCenterPoint(), m_dir = fwd };
                    hit.m_damage.m_blunt = 1f;
                    hit.SetAttacker(p);
                    s2b.Damage(hit);
                    yield return W(0.4f);
                    var onmine = Curses.CountBy(s2b, p.GetPlayerID());
                    var names = Curses.IdsOn(s2b);
                    Ac(onmine == 1, $"curses: limit 1 per caster - {onmine} on the enemy ({string.Join(AgComma, names)})");

                    // Broken Seals: a cursed enemy takes more elemental damage
                    GemPlayer.TestSet(BoardState.Fresh());
                    Curses.Cast(p, s2b, new GemInstance { Def = GemCatalog.Find("curse-elements"), Iid = "t", Rank = 1 },
                        new SupportMods(), Curses.Mode.Timed, 0f, null);
                    yield return W(ArenaBumpsMax);
                    Rows(new Mod(Stat.CritNoBonus, 1f, false), new Mod(Stat.MaxEitrFlat, 400f, false));
                    yield return W(ArenaBumpsMax);
                    var a0 = s2b.GetHealth();
                    var clean0 = s1.GetHealth();
                    // Both greydwarfs take the same 100-fire hit, each marked with
                    // Combat.Echo.Mark before Damage.
                    foreach (var t in new[] { s2b, s1 })
                    {
                        var fire = new HitData { m_point = t.GetCenterPoint(), m_dir = fwd };
                        fire.m_damage.m_fire = 100;
                        fire.SetAttacker(p);
                        Combat.Echo.Mark(fire);
                        t.Damage(fire);
                    }
                    yield return W(0.4f);
                    var hurt = a0 - s2b.GetHealth();
                    var hurt0 = clean0 - s1.GetHealth();
                    // The cursed target must lose more than 1.08 times what the uncursed one
                    // loses. For example, if the uncursed one loses 50, the cursed one must lose
                    // more than 54.
                    Ac(hurt0 > 0 && hurt > hurt0 * 1.08f,
                        $"Broken Seals: fire 100 - cursed took {hurt:0.#}, uncursed took {hurt0:0.#} (x{hurt / Mathf.Max(0.01f, hurt0):0.##}, curse {Curses.Of(s2b, "curse-elements"):0.##})");
                }
                else Ac(false, "no greydwarfs for curses");
                GbKill(s2b, s1);
                yield return W(ArenaBumpsMax);

                // a TRIGGER on the defence side - block and parry reach the board like an attack
                s1 = GbFoe(p, 2.5f, 0f);
                yield return W(0.5f);
                if (s1 != null)
                {
                    GemPlayer.TestSet(GbBoard((w.Id, "activate-block"), (h.Id, "parry-heal"), (e1.Id, "mirror")));
                    p.SetGodMode(false);
                    // Health is halved and eitr topped up so the parry heal can raise health
                    // measurably and the spells have eitr to spend.
                    p.SetHealth(p.GetMaxHealth() * 0.5f);
                    var life0 = p.GetHealth();
                    var e0 = s1.GetHealth();
                    p.AddEitr(9999);
                    yield return W(0.2f);
                    // Two Block events go straight through GemRuntime.Fire, each with its own
                    // Action value; s1 is both attacker and target, and the club is the weapon.
                    for (var i = 0; i < 2; i++)
                    {
                        var ev = new GemEvent
                        {
                            Kind = TriggerEvent.Block,
                            Attacker = s1,
                            Target = s1,
                            Pos = s1.transform.position,
                            Incoming = new HitData.DamageTypes { m_blunt = 30 },
                            HasIncoming = true,
                            Weapon = weapon,
                            Action = 900100 + i
                        };
                        GemRuntime.Fire(ev);
                    }

                    yield return W(ArenaFlat);
                    // ret0 and e0 are read after the ArenaFlat wait, so only blows returned from
                    // the hit below are counted.
                    var ret0 = SpellGems.Returned;
                    e0 = s1.GetHealth();
                    var blow = new HitData { m_hitType = HitData.HitType.EnemyHit, m_point = p.GetCenterPoint(), m_dir = -fwd };
                    blow.m_damage.m_blunt = 5f;
                    blow.SetAttacker(s1);
                    p.Damage(blow);
                    yield return W(0.4f);
                    // Health must end more than 1 above life0 and SpellGems.Returned must have
                    // grown. The check covers both the heal from the block and the Barbed Mantle
                    // return.
                    Ac(p.GetHealth() > life0 + 1 && SpellGems.Returned > ret0,
                        $"block -> Eir's Touch {life0:0} -> {p.GetHealth():0}, Barbed Mantle returned {SpellGems.Returned - ret0} blow(s) (greydwarf {e0:0} -> {s1.GetHealth():0})");
                    // God mode comes back only inside this branch. If s1 failed to spawn, it was
                    // never turned off.
                    p.SetGodMode(true);
                }
                GbKill(s1);
                s1 = GbFoe(p, 3f, 0f);
                yield return W(0.5f);

                // kill triggers
                if (s1 != null)
                {
                    GemPlayer.TestSet(GbBoard((w.Id, "activate-kill-burning"), (h.Id, "effect-death-fire")));
                    var e0 = s1.GetHealth();
                    p.AddEitr(9999);
                    var runs = SpellGems.Runs;
                    // LastDealt is cleared so a non-null value afterwards can only come from this
                    // kill.
                    GemHits.LastDealt = null;
                    // The trigger node's MetaEnergy is set to its Full value before the kill, so
                    // the result does not depend on energy left over from earlier scenes.
                    MetaEnergy.Set(GemPlayer.Scheme.Nodes[w.Id], MetaEnergy.Full(GemPlayer.Scheme.Nodes[w.Id]));
                    // The kill is reported half a metre in front of s1's position, so the living
                    // greydwarf stands beside the death point.
                    GemRuntime.Killed(s1.transform.position + fwd * 0.5f, 400f, true, 0f, false, true);
                    yield return W(ArenaBumpsMax);
                    Ac(SpellGems.LastRun == "effect-death-fire" && SpellGems.Runs > runs && (s1.GetHealth() < e0 || GemHits.LastDealt != null),
                        $"kill a burning enemy -> Flame of the Fallen ran ({SpellGems.LastRun}, {SpellGems.Runs - runs}): greydwarf beside it {e0:0} -> {s1.GetHealth():0}");
                }

                GbKill(s1);
                yield return ToArena(p);

                // Rune Veil reserves a quarter of the eitr maximum
                GemPlayer.TestSet(GbBoard());
                Rows(new Mod(Stat.MaxEitrFlat, 120f, false));
                yield return W(0.5f);
                var maxEitr = p.GetMaxEitr();
                p.AddEitr(9999f);
                var veil = GbBoard((w.Id, "rune-aura"));
                // A gem only reserves once its cell id is in On; without this line the veil would
                // sit on the board switched off.
                veil.On.Add(w.Id);
                GemPlayer.TestSet(veil);
                yield return W(1.6f);
                var left = p.GetMaxEitr();
                var reserved = GemPlayer.Scheme.Reserved;
                Ac(reserved > 0f && Mathf.Abs(maxEitr - left - reserved) < 0.6f && GemAuras.HeldCount > 0,
                    $"Rune Veil: reserve {reserved:0.#}, max eitr {maxEitr:0.#} -> {left:0.#}, rows held {GemAuras.HeldCount}, max rune shield {EnergyShield.Max:0.#}");
                // Eitr was filled to the old maximum before the veil went on, so this check shows
                // the surplus above the new maximum is cut off.
                Ac(p.GetEitr() <= left + 0.01f, $"Rune Veil: current eitr above the new maximum is trimmed: {p.GetEitr():0.#} of {left:0.#}");
                p.AddEitr(9999f);
                Ac(p.GetEitr() <= left + 0.01f && Mathf.Abs(p.GetEitrPercentage() - 1f) < 0.01f,
                    $"Rune Veil: refilling stops at the reduced maximum: {p.GetEitr():0.#} of {left:0.#}, bar {p.GetEitrPercentage():0.##}");
                var bar = HudBars.ReservedPart;
                Ac(bar != null && bar.gameObject.activeInHierarchy && bar.rect.width > 1f,
                    "Rune Veil: the eitr bar shows the reserved part: " + (bar != null ? bar.rect.width.ToString("0") + " px" : AgNone));
                Ac(Mathf.Abs(reserved - maxEitr * 0.25f) < 0.6f, $"Rune Veil reserves 25% of the full maximum: {reserved:0.#} of {maxEitr:0.#}");
                // Two auras are switched on together and should reserve the whole maximum within
                // 1, leaving under 1 eitr, with neither node Suspended.
                var pair = GbBoard((w.Id, "endurance-aura"), (h.Id, "aura-curses"));
                pair.On.Add(w.Id);
                pair.On.Add(h.Id);
                GemPlayer.TestSet(pair);
                yield return W(1.6f);
                Ac(Mathf.Abs(GemPlayer.Scheme.Reserved - maxEitr) < 1f && p.GetMaxEitr() < 1f
                   && GemPlayer.Scheme.Nodes[w.Id].State != NodeState.Suspended && GemPlayer.Scheme.Nodes[h.Id].State != NodeState.Suspended,
                    $"two 50% auras fit and leave zero: reserved {GemPlayer.Scheme.Reserved:0.#} of {maxEitr:0.#}, left {p.GetMaxEitr():0.#}");
                GemPlayer.TestSet(veil);
                yield return W(0.8f);

                // damage over time from an aura and from a retort
                var tests = new[]
                {
                    ("poison-aura", HitData.HitType.Poisoned, false),
                    ("effect-retort", HitData.HitType.Burning, true),
                };
                // Each tuple holds a gem id, the expected periodic hit type, and whether
                // FireTaken(60) must be fed every quarter second to provoke a retort.
                for (var t0 = 0; t0 < tests.Length; t0++)
                {
                    var (id, type, direct) = tests[t0];
                    var mob = Mob(p, "Greydwarf", GroundAt(p.transform.position + p.transform.forward * 2.5f));
                    if (mob != null)
                    {
                        // 5000 health lets the greydwarf outlast the 3 s window, and its MonsterAI
                        // is disabled when present.
                        mob.SetMaxHealth(5000f);
                        mob.SetHealth(5000f);
                        var ai = mob.GetComponent<MonsterAI>();
                        if (ai != null) ai.enabled = false;
                    }

                    var dot = GbBoard((w.Id, id));
                    dot.On.Add(w.Id);
                    GemPlayer.TestSet(dot);
                    yield return W(ArenaFlat);

                    // LastPeriodic is cleared so the value read afterwards comes from this gem. It
                    // must have the expected type and must not count as a direct hit under
                    // HitKinds.IsDirect.
                    GemHits.LastPeriodic = null;
                    var health0 = mob != null ? mob.GetHealth() : 0f;
                    for (var time = 0f; time < 3f; time += 0.25f) // 3 s in quarter-second steps
                    {
                        if (direct) GemAuras.FireTaken(60f);
                        yield return W(0.25f);
                    }

                    var last = GemHits.LastPeriodic;
                    Ac(mob != null && last != null && last.m_hitType == type && !HitKinds.IsDirect(last) && mob.GetHealth() < health0,
                        $"{id} pays damage over time: type {last?.m_hitType}, direct hit {last != null && HitKinds.IsDirect(last)}, health {health0:0} -> {(mob != null ? mob.GetHealth() : 0f):0}");
                    GbKill(mob);
                }

                GemPlayer.TestSet(veil);
                yield return W(0.6f);

                // nothing to pay with - the gem stays parked
                Rows(new Mod(Stat.MaxEitrFlat, -1000f, false));
                yield return W(0.5f);
                GemPlayer.Invalidate();
                p.GetMaxEitr();
                // The aura must be Suspended while State.At(w.Id) still returns the gem, so a lack
                // of eitr parks the gem without removing it.
                Ac(GemPlayer.Scheme.Nodes[w.Id].State == NodeState.Suspended && GemPlayer.State.At(w.Id) != null,
                    $"no eitr: the aura waits ({GemPlayer.Scheme.Nodes[w.Id].State}), the gem stays");
                GemPlayer.TestSet(BoardState.Fresh());
                Rows();
                yield return W(ArenaBumpsMax);

                // over capacity: the gem is refused
                var cap0 = GemPlayer.Capacity();
                // The capacity row is sized as 1.5 minus cap0, so if it adds to cap0 the capacity
                // lands at 1.5. For example, cap0 10 gives a row of -8.5.
                Rows(new Mod(Stat.CapacityFlat, 1.5f - cap0, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } });
                yield return W(0.4f);
                GemPlayer.Invalidate();
                var mace = Give(p, GemCatalog.Find("storm-proc").PrefabId);
                // Insert's result must be non-null on refusal. "no item" stands in when Give
                // fails, so the check then fails on ContainsItem instead.
                var putRef = mace != null ? GemPlayer.Insert(mace, w.Id) : "no item";
                Ac(putRef != null && p.GetInventory().ContainsItem(mace) && GemPlayer.State.At(w.Id) == null,
                    $"over capacity: insert refused ({putRef}), the gem stays in the bag (capacity {GemPlayer.Capacity():0.#} of {cap0:0.#})");

                // a sigil in a sword; old sigils migrate into the gem queue
                Rows();
                var item = Give(p, "SwordIron");
                if (item != null)
                {
                    // Sockets and sigils are written straight into the sword's customData, then
                    // ItemAffixes.Invalidate forces the affixes to be rebuilt.
                    item.m_customData["pt.sockets"] = "r";
                    item.m_customData["pt.sigils"] = "PT_SigilFirstStorm";
                    ItemAffixes.Invalidate(item);
                    var bring = item.GetDamage();
                    var got = ItemAffixes.LocalGains(item, ref bring);
                    // Slot 5 of LocalGains is compared as the lightning gain and must be 20% of
                    // slash plus blunt plus pierce, within 0.01. For example, 40 physical should
                    // give 8.
                    var gotL = got?[5] ?? 0;
                    var base0 = bring.m_slash + bring.m_blunt + bring.m_pierce;
                    Ac(gotL > 0 && Mathf.Abs(gotL / Mathf.Max(0.01f, base0) - 0.2f) < 0.01f,
                        $"Sigil of the First Storm in a sword: +{gotL:0.#} lightning from {base0:0.#} physical (20%)");
                    Ac(!BossSigils.LinesOf("PT_SigilFirstStorm").Any(l => l.Proc != null)
                       && BossSigils.Lines.All(l => l.Allocate == null),
                        "sigils: no proc, no Allocates in any row");
                }

                // The migrated flag and the queue are removed first so migration starts from
                // nothing.
                p.m_customData.Remove("pt.sigil.migrated");
                p.m_customData.Remove("pt.gb.queue");
                Give(p, "PT_SigilFirstStorm");
                var first = SigilMigration.Run(p);
                var queued = GemPlayer.Queued(p);
                p.m_customData.Remove("pt.sigil.migrated");
                // The flag is removed again before the second pass, so a result of 0 with an
                // unchanged queue shows the pass finds nothing more to pay even without the flag.
                var second = SigilMigration.Run(p);
                var still = GemPlayer.Queued(p);
                Ac(first >= 2 && queued >= 6 && second == 0 && still == queued,
                    $"migration: {first} sigils paid ({queued} items queued), a second pass paid {second} ({still} queued)");
                // The queue written by the migration test is removed so the test items do not stay
                // queued on the player.
                p.m_customData.Remove("pt.gb.queue");

                // the gem panel
                yield return GemUiStep(p, w, h, s2);
            }
            finally
            {
                // The finally runs when the block finishes or a step throws, so forced procs are
                // never left on.
                GemRuntime.ForceProc = false;
                // The player's saved board is parsed back from raw; a null raw gives a fresh
                // board.
                GemPlayer.TestSet(raw != null ? BoardState.Parse(raw) : BoardState.Fresh());
            }

            // The player and the rows are reset after the finally, so the summary runs on a clean
            // player.
            SelfTest.Clear(p);
            SelfTest.Rows();
            // The summary prints OK when acBad is zero, otherwise the failure count, followed by
            // whatever ErrStop reports.
            SelfTest.Line("  gems: " + (SelfTest.acBad != 0 ? SelfTest.acBad + " FAIL(s)" : "OK") + "; errors: " + SelfTest.ErrStop());
        }
    }
}
