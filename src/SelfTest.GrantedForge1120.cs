/*
 * Runs a coroutine that checks three granted gems and a minion support gem end to end, then puts
 * the player back as they were. It first saves and changes shared state: it opens two subclass
 * gates, hides the active subclass and saves the raw board string. Then it installs a fresh board
 * with every cell unlocked. Each stage moves gems between their home cells and board cells, waits
 * for the runtime to react, and records a check with Ac, which counts failures in acBad. The
 * finally block restores the board, gates and subclass whether the body finishes, throws or is
 * stopped early.
 */
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>The Living Weapon capstone (owner 24.11) on the grant engine: Living Steel the minion chip (owner 24.5),
        /// Call of the Anvil the hotbar key as release, Ballista on the Head, Sturdy Shell beside any of them.</summary>
        static System.Collections.IEnumerator GrantedForge1120Step(Player p)
        {
            // ErrStart pairs with ErrStop in the summary line at the end, and acBad is zeroed, so
            // the verdict counts only this step's failures.
            ErrStart();
            acBad = 0;
            GemPlayer.CombatLockOff = true;
            // Rows() with no argument removes the granted rows, so the step starts with no gifts
            // on the board or at home.
            Clear(p);
            Rows();
            // God mode keeps the player alive while living weapons and bolts fly in the arena.
            p.SetGodMode(true);
            yield return ToArena(p);

            // open both gates for the test, remember how they were
            string forgeGate = Subclasses.GateOf(Subclasses.Find("asc-forge-master"));
            // The prior gate states are kept so the finally block can restore them exactly,
            // including a gate that was already open.
            bool forgeWas = Link.Allowed(forgeGate);
            Link.Allow(forgeGate, true);
            string ballistaGate = Subclasses.GateOf(Subclasses.Find("asc-ballista-master"));
            bool ballistaWas = Link.Allowed(ballistaGate);
            Link.Allow(ballistaGate, true);
            // The active subclass is taken off so its stats don't skew the durability and damage
            // readings; RecomputeStats applies the removal, and the finally block puts the value
            // back.
            string activeSub = p.m_customData.TryGetValue("pt.sub.active", out var sub) ? sub : null;
            if (activeSub != null)
            {
                p.m_customData.Remove("pt.sub.active");
                Progress.Current?.RecomputeStats();
            }
            // The board's raw form is read before TestSet replaces it; the finally block parses it
            // back, or installs a fresh board when it was null.
            string raw = GemPlayer.Raw;
            var inv = p.GetInventory();
            // The width is used only to put the sword at column width - 4 of the top row.
            int width = inv.GetWidth();

            // These lookups can return null; the first catalogue checks test steel, call and ride
            // for null before reading their fields, while shellDef is used directly.
            var steel = GemCatalog.Find("granted-living-steel");
            var call = GemCatalog.Find("granted-call-of-the-anvil");
            var ride = GemCatalog.Find("granted-ballista-on-the-head");
            var shellDef = GemCatalog.Find("minion-life");

            try
            {
                // setup: a fresh board with every cell open
                var s = BoardState.Fresh();
                // Unlocking every cell lets the later moves to c00, c14, c08, c03 and the inserts
                // at c01 and c02 succeed without unlock rules interfering.
                foreach (var c in GemBoard.Cells) s.Unlocked.Add(c.Id);
                // Each direct TestSet is followed by Invalidate and SchemeChanged, here and in the
                // finally block, so the board and runtime pick up the new state.
                GemPlayer.TestSet(s);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                // Living-weapon and head-ballista state left from earlier steps is cleared so slot
                // 0 and the snapshot start empty.
                ForgeHost.ResetForTests();
                SiegeHead.Reset();
                yield return W(ArenaBumpsMax);

                // the catalogue: the three gifts (minion chip for Living Steel and the call so Sturdy Shell takes
                // either; the call is a spell on the weapon's own hotbar key and takes no attack technique, owner 24.11)
                Ac(steel != null && steel.Role == Role.Gift && steel.GrantedBy == Stat.ForgeHost
                        && steel.Hidden && steel.Rankless == ((steel.Tags & Tag.Damage) == 0) && steel.Replaces == ActionSlot.None
                        && steel.Chips.Contains(Subject.Minion) && (steel.Tags & Tag.Minion) != 0,
                    "the catalogue: Living Steel is a granted gift of ForgeHost (minion chip, Minion tag), hidden from cutting");
                // Rankless must equal "has no Damage tag"; the message also reports the call's
                // base eitr cost.
                Ac(call != null && call.IsSpell && call.OnButton && call.GrantedBy == Stat.ForgeRally
                        && call.Replaces == ActionSlot.HotbarKey && call.Chips.Contains(Subject.Minion)
                        && call.Rankless == ((call.Tags & Tag.Damage) == 0),
                    $"the catalogue: Call of the Anvil is a granted spell of ForgeRally on the weapon's hotbar key (owner 24.11), eitr {SpellGems.BaseCost(call, null):0.#}");
                Ac(ride != null && ride.Role == Role.Gift && ride.GrantedBy == Stat.RidesOnHead
                        && ride.Chips.Contains(Subject.Ballista) && (ride.Tags & Tag.Minion) != 0,
                    "the catalogue: Ballista on the Head is a granted gift of RidesOnHead (ballista chip)");
                Ac(new[] { steel, call, ride }.All(d => d.Role == Role.Gift),
                    "the three stand with the granted gems, apart from the cut ones");
                // The call is checked against three attack techniques; any clash would mean it
                // competes for an attack button.
                Ac(!GemGrants.Clash(call, GemCatalog.Find("tech-ground-strike")) && !GemGrants.Clash(call, GemCatalog.Find("tech-cyclone"))
                        && !GemGrants.Clash(call, GemCatalog.Find("granted-leap-slam")),
                    "the hotbar key is no attack button: Call of the Anvil clashes with no attack technique");
                Ac(GemBoard.Supports(shellDef, steel) && GemBoard.Supports(shellDef, call) && GemBoard.Supports(shellDef, ride),
                    "Sturdy Shell (a minion support) takes all three");
                var shellDesc = GemCatalog.Describe(steel, 1);
                // The description must have every placeholder substituted and show a percentage;
                // Min caps the echoed text at 140 characters and handles shorter text without
                // throwing.
                Ac(!shellDesc.Contains("{forge.") && shellDesc.Contains("%"),
                    $"the gift's text carries its knobs as numbers: {shellDesc.Substring(0, Mathf.Min(140, shellDesc.Length))}");
                Ac(!SkillButtons.Bindable(call), "Call of the Anvil stays on its living weapons' own key: no skill button takes it");

                // Three grant stats plus 1000 flat maximum eitr; the eitr lets the call be paid
                // for during the triggered run. The ballista grant's Overs is set to Ballista.
                var grants = new[] { new Mod(Stat.ForgeHost), new Mod(Stat.ForgeRally), new Mod(Stat.RidesOnHead) { Overs = new[] { Subject.Ballista } },
                    new Mod(Stat.MaxEitrFlat, 1000) };
                // Giving the rows is what places the three gifts in their home cells, which the
                // next check reads.
                Rows(grants);
                yield return W(0.5f);

                // at home: the gifts sit where they belong, nothing works, the head stays unworn
                string homeS = GemBoard.HomeOf(steel), homeC = GemBoard.HomeOf(call), homeB = GemBoard.HomeOf(ride);
                Ac(GemPlayer.State.At(homeS)?.Def == steel && GemPlayer.State.At(homeC)?.Def == call
                        && GemPlayer.State.At(homeB)?.Def == ride,
                    $"the rows taken: the three gems at home (synced {GemGrants.Synced})");
                // At home the ballista limit must not be 1; after the head gem is placed on the
                // board the limit must be exactly 1.
                Ac(!GemGrants.Working(Stat.ForgeHost) && !GemGrants.Working(Stat.ForgeRally) && !Ballista.OnHead(LocalPlayer())
                        && Ballista.Limit(LocalPlayer()) != 1,
                    $"at home nothing works: steel {GemGrants.Working(Stat.ForgeHost)}, anvil {GemGrants.Working(Stat.ForgeRally)}, head {Ballista.OnHead(LocalPlayer())}, ballista limit {Ballista.Limit(LocalPlayer())}");
                // Food effects are recomputed first, then eitr is topped up by 9999.
                Effects.RecomputeFood(p);
                ((Character)p).AddEitr(9999f);

                // The sword is added at a fixed slot; the "pt.unid" entry is removed from its
                // custom data right after.
                var sword = inv.AddItem("SwordIron", 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), new Vector2i(width - 4, 0), false, false, true);
                if (sword != null) sword.m_customData.Remove("pt.unid");
                // The 2.5 second wait gives ForgeHost time to raise a weapon if it wrongly would,
                // so the zero count means something.
                yield return W(2.5f);

                // a sword in the slot at home: the gift off, nothing lives
                Ac(sword != null && ForgeHost.AliveCount == 0 && ForgeHost.Slots[0].Now == ForgeHost.State.Empty,
                    $"a sword in the slot, the gift at home: no living weapon ({ForgeHost.AliveCount}, {ForgeHost.Slots[0].Now})");

                // Living Steel on the board ring 1
                string moved = GemPlayer.Move(homeS, "c00");
                yield return W(ArenaBumpsMax);
                yield return WaitAlive(1, 6f);
                Ac(moved == null && GemGrants.Working(Stat.ForgeHost) && ForgeHost.AliveCount == 1,
                    $"Living Steel on the board: {moved ?? "ok"}, working {GemGrants.Working(Stat.ForgeHost)}, alive {ForgeHost.AliveCount} ({ForgeHost.LastWhy})");
                // The blade is read once and reused for the damage readings until the move to ring
                // 2 reads it again.
                var blade = ForgeHost.Slots[0].Blade;
                yield return W(ArenaFlat);

                // the support beside it: the shell on the gift, the living weapon sees its minion life and damage
                float dur0 = sword.GetMaxDurability(), inc0 = DurabilityAffixes.Increased(sword), d0 = blade != null ? CreatureBonuses.DamageIncrease(blade) : 0;
                // Both support values are read at rank 1, the rank the inserted shell is checked
                // against.
                float shellLife = GemCatalog.Value(shellDef, "life", 1), shellLess = GemCatalog.Value(shellDef, "less", 1);
                var matter0 = MatterOf(null);
                moved = GemPlayer.Insert(matter0, "c01");
                yield return W(1.5f);
                float dur1 = sword.GetMaxDurability(), inc1 = DurabilityAffixes.Increased(sword), d1 = blade != null ? CreatureBonuses.DamageIncrease(blade) : 0;
                // -1 marks a missing c00 node, so the supports == 1 check fails instead of
                // throwing.
                int supports = GemPlayer.Scheme.Nodes.TryGetValue("c00", out var cs) ? cs.Supports.Count : -1;
                Ac(moved == null && supports == 1, $"Sturdy Shell beside Living Steel: {moved ?? "ok"}, supports on it {supports}");
                // The added durability increase must match the support's life value within
                // LumClipMax. For example, a life of 30 with inc0 0 needs inc1 near 30. The
                // maximum must also rise past dur0 times ArenaFlat.
                Ac(Mathf.Abs((inc1 - inc0) - shellLife) < LumClipMax && dur1 > dur0 * ArenaFlat,
                    $"the support's minion life reaches the living weapon: durability increase {inc0:0.##} -> {inc1:0.##} (+{shellLife:0.##}), maximum {dur0:0} -> {dur1:0}");
                // Increases compose multiplicatively. With d0 = 0.2 and less = 0.25, the target is
                // (1 + d1) / 1.2 = 0.75, so d1 ≈ -0.1, within 0.03 of the ratio.
                Ac(blade != null && Mathf.Abs((1f + d1) / (1f + d0) - (1f - shellLess)) < 0.03f,
                    $"the support's less damage reaches its blows: minion damage increase {d0:0.##} -> {d1:0.##} (x{(1 + d1) / Mathf.Max(0.01f, 1 + d0):0.##}, want x{1 - shellLess:0.##})");
                moved = GemPlayer.Remove("c01");
                yield return W(ArenaFlat);

                // the support off: the shell back in the bag, the statistics of a shellless matter
                matter0 = MatterOf(matter0);
                Ac(moved == null && Mathf.Abs(sword.GetMaxDurability() - dur0) < 1f && inv.GetAllItems().Contains(matter0),
                    $"the support off: maximum back to {sword.GetMaxDurability():0} (was {dur0:0}), the shell in the bag");

                // the weapon key at home goes the hand's way: equipping the sword takes it into the hand at once,
                // with no strike and one recall
                int rally0 = ForgeHost.RallyStrikes, recall0 = ForgeHost.Recalls;
                p.EquipItem(sword, true);
                yield return W(0.4f);
                // With the call at home, equipping goes straight to the hand: no flight is left in
                // slot 0 and Recalls rises by one.
                Ac(p.IsItemEquiped(sword) && ForgeHost.Slots[0].Back == null && ForgeHost.RallyStrikes == rally0
                        && ForgeHost.Recalls == recall0 + 1,
                    $"the technique at home: the hotbar key takes the sword into the hand at once (equipped {p.IsItemEquiped(sword)}, flight {ForgeHost.Slots[0].Back != null}, strikes +{ForgeHost.RallyStrikes - rally0})");
                p.UnequipItem(sword, true);
                yield return WaitAlive(1, 8f);

                // to ring 2: the anvil apart from Living Steel
                moved = GemPlayer.Move("c00", "c14");
                yield return W(ArenaBumpsMax);
                yield return WaitAlive(1, 6f);
                moved = GemPlayer.Move(homeC, "c08");
                yield return W(ArenaBumpsMax);
                Ac(moved == null && GemGrants.Working(Stat.ForgeRally) && ForgeHost.AliveCount == 1,
                    $"Call of the Anvil on the board (ring 2, away from Living Steel): {moved ?? "ok"}, working {GemGrants.Working(Stat.ForgeRally)}");
                blade = ForgeHost.Slots[0].Blade;
                yield return W(ArenaFlat);
                float d2 = blade != null ? CreatureBonuses.DamageIncrease(blade) : 0;
                moved = GemPlayer.Insert(matter0, "c01");
                yield return W(1.5f);
                float d3 = blade != null ? CreatureBonuses.DamageIncrease(blade) : 0;
                bool onCall = GemPlayer.Scheme.Nodes.TryGetValue("c08", out var ca) && ca.Supports.Count == 1;
                bool offGift = GemPlayer.Scheme.Nodes.TryGetValue("c14", out var cn) && cn.Supports.Count == 0;
                Ac(moved == null && onCall && offGift, $"Sturdy Shell beside Call of the Anvil only: {moved ?? "ok"}, on the technique {onCall}, on the gift {offGift}");
                // Same multiplicative check as on ring 1, now against the readings d2 and d3 taken
                // after the move.
                Ac(blade != null && Mathf.Abs((1f + d3) / (1f + d2) - (1f - shellLess)) < 0.03f,
                    $"the support beside the technique changes the strike's damage: minion damage increase {d2:0.##} -> {d3:0.##} (want x{1 - shellLess:0.##})");

                // the key on the board goes the other way: the sword flies back striking
                p.EquipItem(sword, true);
                Ac(ForgeHost.Slots[0].Back is { Strikes: true } && !p.IsItemEquiped(sword),
                    $"the key on the board: the sword flies back striking (flight {ForgeHost.Slots[0].Back != null}, strikes {ForgeHost.Slots[0].Back?.Strikes})");
                // Polls in 0.1 second steps for up to about 4 seconds until the flight ends, then
                // allows half a second for the equip to land.
                for (float tt = 0; tt < 4f && ForgeHost.Slots[0].Back != null; tt += 0.1f) yield return W(0.1f);
                yield return W(0.5f);
                Ac(p.IsItemEquiped(sword) && !ForgeHost.Slots[0].Alive,
                    $"the sword arrived in the hand (equipped {p.IsItemEquiped(sword)}), its living copy gone {!ForgeHost.Slots[0].Alive}");
                p.UnequipItem(sword, true);
                yield return WaitAlive(1, 8f);

                // a Hit at the node runs the call as a trigger; refresh the cooldown first (owner 24.20)
                ForgeHost.RallyReadyForTests();
                var at = GemPlayer.Scheme.Nodes.TryGetValue("c08", out var ra) ? ra : null;
                // A made-up Hit event at the player's position with the current weapon, run
                // through the c08 node as a trigger would be.
                var ev = new GemEvent { Kind = TriggerEvent.Hit, Pos = p.transform.position, Weapon = p.GetCurrentWeapon() };
                bool can = at != null && SpellGems.CanRun(at, ev, p);
                int recallTook = ForgeHost.RallyTriggered;
                // Run is only called when CanRun allows it, so a refused trigger shows as can
                // false in the message, not as an exception.
                if (can) SpellGems.Run(at, ev, p, true);
                var call1 = ForgeHost.Slots[0].Back;
                // A triggered call must count once in RallyTriggered and make a striking flight
                // with Equip false, unlike the equip-driven recall.
                Ac(can && ForgeHost.RallyTriggered == recallTook + 1 && call1 != null && call1.Strikes && !call1.Equip,
                    $"triggered: the living weapon flies back striking, not into the hand (can {can}, flight {call1 != null}, strikes {call1?.Strikes}, equip {call1?.Equip})");
                for (float tt = 0; tt < 4f && ForgeHost.Slots[0].Back != null; tt += 0.1f) yield return W(0.1f);
                yield return W(ArenaBumpsMax);
                Ac(!p.IsItemEquiped(sword), $"after the triggered call the sword is not in the hand (equipped {p.IsItemEquiped(sword)})");
                // The shell is taken back and fetched again, and the sword is removed, before the
                // ballista stage reuses the shell at c02.
                GemPlayer.Remove("c01");
                matter0 = MatterOf(matter0);
                p.UnequipItem(sword, true);
                inv.RemoveItem(sword);
                yield return W(ArenaBumpsMax);

                // Ballista on the Head: a crossbow and bolts in the bag
                var xbow = inv.AddItem("CrossbowArbalest", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), new Vector2i(0, 0), false, false, true);
                if (xbow != null) xbow.m_customData.Remove("pt.unid");
                // The bolts are equipped as ammunition next to the crossbow in the bag.
                var round = inv.AddItem("BoltIron", 50, 1, 0, 0L, "", false, false);
                if (round != null) p.EquipItem(round, true);
                SiegeHead.Reset();
                yield return W(0.6f);

                // The player's ZDO string is read as the head-crossbow marker: empty while nothing
                // is worn, the crossbow's prefab name once it is mounted.
                var znv = p.m_nview.GetZDO();
                // At home CantPlace must be null, meaning the ground allows a ballista; on the
                // board it must give a reason, since the head takes the only ballista.
                Ac(Ballista.On && !Ballista.OnHead(LocalPlayer()) && SiegeHead.Snapshot == null && znv.GetString("pt_hb_xb", "") == ""
                        && Ballista.CantPlace(p) == null,
                    $"the gift at home: no head (snapshot {SiegeHead.Snapshot != null}, crossbow on the head «{znv.GetString("pt_hb_xb", "")}»), the ground allows a ballista ({Ballista.CantPlace(p) ?? "ok"})");
                moved = GemPlayer.Move(homeB, "c03");
                yield return W(0.8f);
                Ac(moved == null && Ballista.OnHead(LocalPlayer()) && Ballista.Limit(LocalPlayer()) == 1 && Ballista.CantPlace(p) != null && SiegeHead.Snapshot != null
                        && znv.GetString("pt_hb_xb", "") == "CrossbowArbalest",
                    $"on the board: {moved ?? "ok"}, head {Ballista.OnHead(LocalPlayer())}, limit {Ballista.Limit(LocalPlayer())}, ground «{Ballista.CantPlace(p) ?? "allowed"}», crossbow on the head «{znv.GetString("pt_hb_xb", "")}»");
                // The same entry of the snapshot's factor array is read before and after the
                // support, falling back to 0 with no snapshot.
                float dmg0 = SiegeHead.Snapshot != null ? SiegeHead.Snapshot.Factor[8] : 0;
                moved = GemPlayer.Insert(matter0, "c02");
                yield return W(3.6f);
                float dmg1 = SiegeHead.Snapshot != null ? SiegeHead.Snapshot.Factor[8] : 0;
                // dmg0 > 0 keeps the ratio meaningful; the message's Max(0.001) keeps the printed
                // ratio finite even when the check fails.
                Ac(moved == null && dmg0 > 0 && Mathf.Abs(dmg1 / dmg0 - (1f - shellLess)) < 0.03f,
                    $"Sturdy Shell beside the head: damage factor {dmg0:0.###} -> {dmg1:0.###} (x{dmg1 / Mathf.Max(0.001f, dmg0):0.##}, want x{1 - shellLess:0.##})");
                // The support comes off c02 before the head gem leaves c03; Remove on c03 is
                // expected to send the gem home and take the head off.
                GemPlayer.Remove("c02");
                yield return W(0.2f);
                moved = GemPlayer.Remove("c03");
                yield return W(0.6f);
                Ac(moved == null && GemPlayer.State.At(homeB)?.Def == ride && !Ballista.OnHead(LocalPlayer()) && znv.GetString("pt_hb_xb", "") == "",
                    "off the board: home again (" + (moved ?? "ok") + "), the head gone «" + znv.GetString("pt_hb_xb", "") + "»");

                // the rows off: the gifts leave the board and home
                Rows();
                yield return W(0.6f);
                Ac(GemPlayer.State.Cells.Values.All(iv => iv.Def.Role != Role.Gift) && !GemGrants.Working(Stat.ForgeHost)
                    && !GemGrants.Working(Stat.ForgeRally) && !Ballista.OnHead(LocalPlayer()),
                    "the rows lost: the three gems are gone from the board and from home");
                // Giving the rows again must put all three gems back at home.
                Rows(grants);
                yield return W(0.5f);
                Ac(GemPlayer.State.At(homeS)?.Def == steel && GemPlayer.State.At(homeC)?.Def == call
                        && GemPlayer.State.At(homeB)?.Def == ride,
                    "the rows back: the three gems at home again");
                // Deploy returns null on success and must place Living Steel in some cell other
                // than its home.
                string dep = GemGrants.Deploy(steel);
                Ac(dep == null && GemGrants.Working(Stat.ForgeHost) && GemPlayer.State.Cells.Any(kv => kv.Value.Def == steel && kv.Key != GemBoard.HomeOf(steel)),
                    "Deploy: Living Steel onto the first free cell (" + (dep ?? "ok") + ")");
            }
            finally
            {
                // Cleanup drops the grants first, then resets both runtimes, so nothing granted
                // survives the board restore below.
                Rows();
                ForgeHost.ResetForTests();
                SiegeHead.Reset();
                ForgeMaster.ForgetOwned();
                if (raw != null) GemPlayer.TestSet(BoardState.Parse(raw));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                // Gates are put back to the values read at the start, so a gate that was already
                // open stays open.
                Link.Allow(forgeGate, forgeWas);
                Link.Allow(ballistaGate, ballistaWas);
                if (activeSub != null)
                {
                    p.m_customData["pt.sub.active"] = activeSub;
                    Progress.Current?.RecomputeStats();
                }
            }

            // Clear and Rows() run again after the restore; the summary prints OK or the failure
            // count, plus the errors gathered since ErrStart.
            Clear(p);
            Rows();
            Line("  granted-forge1120: " + (acBad == 0 ? "OK" : $"{acBad} FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
