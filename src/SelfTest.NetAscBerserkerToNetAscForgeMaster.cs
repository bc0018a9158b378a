/*
 * Runs two multiplayer self-test coroutines that need a second helper client nearby: each waits
 * for the helper, steps the player onto ground free of other creatures, has the helper spawn a
 * Greyling it owns, applies passive rows, attacks it, and reads the Greyling's health back from
 * its owner through NetQA.Inspect. Each check goes through run.Check or ForgeCheck, which counts
 * failures in run.bad for the closing report. ErrStart opens error capture before anything else
 * and ErrStop closes it on both exit paths. On the full path, rows and test-only state are cleared
 * at the end so the next step starts clean.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest {
    // No living creature but the player within 7 m of the spot.
    private static bool NetGroundClear(Player p, Vector3 at) {
        foreach (Character c in Character.GetAllCharacters()) {
            if (c != null && c != p && !c.IsDead() && !c.IsPlayer() && (c.transform.position - at).sqrMagnitude < 49f) return false;
        }
        return true;
    }

    // The working values of NetAscBerserkerStep.
    private sealed class BerserkerNet {
        public Player p;
        public int bad;
        public Vector3 fwd;
        private float lastSwing = -10f;

        public void Check(bool ok, string what) { if (!ok) bad++; Line("  " + what + (ok ? "" : "  ! FAIL")); }

        public bool GroundClear(Vector3 at) => NetGroundClear(p, at);

        // One swing at the target, turned to it on the ground plane, at most one a second; the
        // attack gets 0.8 s to land.
        public IEnumerator Swing(Character target) {
            if (target == null || target.IsDead()) yield break;
            Vector3 to = target.transform.position - p.transform.position; to.y = 0f;
            if (to.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(to);
            while (Time.time - lastSwing < 1f) yield return null;
            lastSwing = Time.time;
            p.StartAttack(target, false);
            yield return W(0.8f);
        }
    }

    // The working values of NetAscForgeMasterStep.
    private struct ForgeNet { public Player p; public int bad; }
    private static void ForgeCheck(bool ok, string what, ref ForgeNet run) { if (!ok) run.bad++; Line("  " + what + (ok ? "" : "  ! FAIL")); }
    private static bool ForgeGroundClear(Vector3 at, ref ForgeNet run) => NetGroundClear(run.p, at);

    /// <summary>
    /// Berserker step: builds the corrosion break on the other client's Greyling with ordinary
    /// swings, then checks the decisive blow's size, that it lands once at the owner, that the
    /// break is spent afterwards, and that the frenzy aura is published on this player's ZDO.
    /// </summary>
    private static IEnumerator NetAscBerserkerStep(Player p) {
        BerserkerNet run = new BerserkerNet();
        run.p = p;
        ErrStart();
        run.bad = 0;
        Clear(run.p);
        Rows(new Mod[0]);
        Rage.Reset();
        Berserker.Reset();
        // Rage and Berserker are reset before moving so counters such as Breaches start from this
        // step's own baseline.
        yield return ToArena(run.p);

        run.p.SetGodMode(true);
        NetQAResult found = new NetQAResult();
        yield return NetQA.Find(run.p, found, 120f);

        run.Check(found.Answered, "a second client (nethelper) stands next to this one");
        if (!found.Answered) {
            Line("  netasc berserker: " + run.bad.ToString() + " problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }
        // fwd is the direction returned by RcOpen; the clear-ground test, each relocation and the
        // spawn point all hang off it.
        run.fwd = RcOpen(run.p, GbClear);
        ItemDrop.ItemData itemData = GiveRaw(run.p, "AxeBronze");
        yield return Wield(run.p, itemData, 4f);
        yield return W(0.4f);

        NetQAResult spawned = new NetQAResult();
        NetQAResult seen = new NetQAResult();
        // Up to six times, if the spot 1.8 m ahead is not clear, the player jumps 14 m forward,
        // snaps to solid ground height when ZoneSystem reports one, stops, waits a second and aims
        // again. Transform and rigidbody are both set so they agree on the new position.
        for (int tries = 0; tries < 6 && !run.GroundClear(run.p.transform.position + run.fwd * 1.8f); tries++) {
            Vector3 position = run.p.transform.position + run.fwd * 14f;
            float height;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out height, 1000)) {
                position.y = height;
            }
            run.p.transform.position = position;
            run.p.m_body.position = position;
            run.p.m_body.linearVelocity = Vector3.zero;
            yield return W(1f);
            run.fwd = RcOpen(run.p, GbClear);
        }
        Line(string.Format("  ground clear of other creatures: {0}", run.GroundClear(run.p.transform.position + run.fwd * 1.8f)));
        // The spawn point is the same 1.8 m spot that was just tested for other creatures.
        yield return NetQA.Spawn("Greyling", run.p.transform.position + run.fwd * 1.8f, false, 2000f, spawned, 15f, 0f, true, true, true);

        float spawnedAt = Time.time;
        Character target = CharacterOf(spawned.Id);
        // Polls every 0.1 s for up to 6 s until the spawned ZDO has a local Character instance.
        while (target == null && Time.time - spawnedAt < 6f) {
            yield return W(0.1f);
            target = CharacterOf(spawned.Id);
        }
        run.Check(target != null && NetQA.OwnedByOther(spawned.Id), string.Format("target owned by the other client ({0}, helper {1})", NetQA.OwnerOf(spawned.Id), NetQA.Peer));

        if (target != null) {
            // Rage from kills, the four ability stats, and a 2000% increased ailment build on
            // corrosion, so a few swings are enough to reach a full break.
            Rows(new Mod[]
            {
                new Mod(Stat.RageGain, 5f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Kill, 0f, Subject.None) } },
                new Mod(Stat.FirstTaste, 1f, false),
                new Mod(Stat.TearTheIron, 1f, false),
                new Mod(Stat.OpenWound, 1f, false),
                new Mod(Stat.FrenzyUnbound, 1f, false),
                new Mod(Stat.AilmentBuildPct, 2000f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Corrosion } }
            });
            yield return W(ArenaBumpsMax);

            int breaches = Berserker.Breaches;
            int cues = BerserkerFx.Shown;
            yield return NetQA.Inspect(spawned.Id, seen, 5f);

            float startHp = seen.Hp;
            float lastHp = startHp;
            PinSkillRoll();
            int swings = 0;
            int landed = 0;
            float sent = 0f;
            // Swings until the target is Ready for the decisive blow, at most five swings per
            // build-up. After each swing the owner's health is read back; a drop counts the swing
            // as landed, and Berserker.LastSent accumulates the damage this client sent.
            while (swings < 5 && !Berserker.Ready(target)) {
                int breachesBefore = Berserker.Breaches;
                yield return run.Swing(target);
                swings++;
                yield return NetQA.Inspect(spawned.Id, seen, 5f);
                if (seen.Hp < lastHp) {
                    landed++;
                }
                sent += Berserker.LastSent;
                Line(string.Format("  swing {0}: B's health {1:0} -> {2:0}, break here {3:P0}, ready {4}, decisive {5}, distance {6:0.0} m", new object[]
                {
                    swings,
                    lastHp,
                    seen.Hp,
                    Corrosion.On(target),
                    Berserker.Ready(target),
                    Berserker.Breaches - breachesBefore,
                    Vector3.Distance(run.p.transform.position, target.transform.position)
                }));
                lastHp = seen.Hp;
                // If a swing itself fired a decisive blow, the baseline restarts from the current
                // health, so the per-swing average covers only the swings of the latest build-up.
                // Example: a breach on swing 3 sets swings, landed and sent to 0 and startHp to
                // the health just read.
                if (Berserker.Breaches > breachesBefore) {
                    breaches = Berserker.Breaches;
                    startHp = seen.Hp;
                    swings = 0;
                    landed = 0;
                    sent = 0f;
                }
            }
            run.Check(Rage.Current > 0f, string.Format("First Taste: rage {0:0.#} from a hit on B's Greyling", Rage.Current));
            run.Check(landed > 0, string.Format("the breaking swing(s) landed at B: {0}/{1} (B's health {2:0} -> {3:0})", new object[]
            {
                landed,
                swings,
                startHp,
                lastHp
            }));
            // Re-read so the decisive-blow count below covers only the next swing.
            breaches = Berserker.Breaches;
            yield return W(0.5f);

            run.Check(Corrosion.On(target) >= 0.999f && Berserker.Ready(target), string.Format("Tear the Iron: the full break on B's Greyling in this client's view {0:P0}, ready for the decisive blow {1} (expected 100%, True)", Corrosion.On(target), Berserker.Ready(target)));
            yield return NetQA.Inspect(spawned.Id, seen, 5f);

            float beforeHp = seen.Hp;
            yield return run.Swing(target);
            yield return W(0.8f);
            yield return NetQA.Inspect(spawned.Id, seen, 5f);

            float hp = seen.Hp;
            float lastBreachDamage = Berserker.LastBreachDamage;
            float lost = beforeHp - hp;
            // perSwing is the average health lost per breaking swing, and Max(1, swings) avoids
            // dividing by zero. Example: startHp 400, beforeHp 340, 3 swings gives 20 per swing; a
            // decisive loss of 50 gives factor 2.5, inside the accepted range of 1.3 up to 4.
            float perSwing = (startHp - beforeHp) / (float)Mathf.Max(1, swings);
            float factor = (perSwing > 0f) ? (lost / perSwing) : 0f;
            run.Check(Berserker.Breaches - breaches == 1 && beforeHp > 0f && perSwing > 0f && factor >= 1.3f && factor < 4f, string.Format("Into the Open Wound: decisive blows {0}; B's Greyling {1:0} -> {2:0} (lost {3:0} vs {4:0.#} per breaking swing: x{5:0.##}, expected about x{6:0.#}; roll pinned) - applied once at the owner", new object[]
            {
                Berserker.Breaches - breaches,
                beforeHp,
                hp,
                lost,
                perSwing,
                factor,
                Berserker.LastBreachFactor
            }));
            // Compares the share of sent damage that the owner actually lost for breaking swings
            // against the same share for the decisive blow. Example: 25 sent and 20 lost per swing
            // is 0.8; 60 sent and 48 lost on the decisive blow is 0.8, a ratio of 1.0, inside 0.75
            // to 1.33.
            float sentPerSwing = sent / (float)Mathf.Max(1, swings);
            float swingShare = (sentPerSwing > 0f) ? (perSwing / sentPerSwing) : 0f;
            float decisiveShare = (lastBreachDamage > 0f) ? (lost / lastBreachDamage) : 0f;
            run.Check(swingShare > 0f && decisiveShare / swingShare > 0.75f && decisiveShare / swingShare < 1.33f, string.Format("Into the Open Wound at the owner: sent {0:0.#} per breaking swing, B lost {1:0.#} ({2:P0}); decisive sent {3:0.#}, B lost {4:0.#} ({5:P0}) (expected the same share - nothing recomputed or capped at B)", new object[]
            {
                sentPerSwing,
                perSwing,
                swingShare,
                lastBreachDamage,
                lost,
                decisiveShare
            }));
            // After the decisive blow the break must drop below 50% and the target must no longer
            // be Ready.
            float breakLeft = (target != null) ? Corrosion.On(target) : -1f;
            run.Check(breakLeft < 0.5f && !Berserker.Ready(target), string.Format("Into the Open Wound: the break on B's Greyling spent in this client's view {0:P0}, ready {1} (expected low, False)", breakLeft, Berserker.Ready(target)));
            // Filling rage before one more swing is what should trigger the frenzy checked next.
            Rage.Gain(1000f, false);
            yield return run.Swing(target);
            yield return W(0.4f);

            ZDO zdo = (run.p.m_nview != null && run.p.m_nview.IsValid()) ? run.p.m_nview.GetZDO() : null;
            // Frenzy is seen by other clients through bit 2 of the pt_bers_aura integer on this
            // player's ZDO, so both the local flag and that bit are required.
            run.Check(Berserker.Frenzied && zdo != null && (zdo.GetInt("pt_bers_aura".GetStableHashCode(), 0) & 2) != 0, string.Format("Break the Limit: frenzy {0}, aura bit on this player's ZDO for the other clients", Berserker.Frenzied));
            // Passes only if the effect counter rose above the value read before the build-up.
            run.Check(BerserkerFx.Shown > cues, string.Format("cues shown here {0} (routed to everybody by the same call)", BerserkerFx.Shown - cues));
            // Finishes the Greyling with an unblockable, undodgeable blunt hit credited to this
            // player, instead of destroying the object directly.
            if (target != null)
            {
                HitData hitData = new HitData
                {
                    m_point = target.GetCenterPoint(),
                    m_dir = Vector3.down,
                    m_blockable = false,
                    m_dodgeable = false
                };
                hitData.m_damage.m_blunt = 1000000f;
                hitData.SetAttacker(run.p);
                target.Damage(hitData);
            }
        }

        // Unpins the skill roll and resets Rage and Berserker before the report, then clears the
        // player and rows.
        UnpinSkillRoll();
        Rage.Reset();
        Berserker.Reset();
        Line("  netasc berserker: " + ((run.bad == 0) ? "OK" : (run.bad.ToString() + " problem(s)")));
        Line("  errors: " + ErrStop());
        Clear(run.p);
        Rows(new Mod[0]);
    }

    /// <summary>
    /// Forge Master step: the smith's summoned weapons must be owned by this client, hit a Greyling
    /// owned by the other client, take durability damage from it, and leave when the node is
    /// removed.
    /// </summary>
    private static IEnumerator NetAscForgeMasterStep(Player p) {
        // ForgeNet is passed by ref to ForgeCheck and ForgeGroundClear, so failures counted in
        // run.bad carry through to the final report.
        ForgeNet run = default(ForgeNet);
        run.p = p;
        ErrStart();
        run.bad = 0;
        PassiveTree.Gems.GemGrants.RowsAlone = true;
        Clear(run.p);
        Rows(new Mod[0]);
        yield return ToArena(run.p);

        run.p.SetGodMode(true);
        NetQAResult found = new NetQAResult();
        yield return NetQA.Find(run.p, found, 120f);

        ForgeCheck(found.Answered, "forge net: a second client (nethelper) stands next to this one", ref run);
        if (!found.Answered) {
            Line("  netasc forge: " + run.bad.ToString() + " problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }
        // The gate's allowed state is saved here and put back before the final report.
        string gate = Subclasses.GateOf(Subclasses.Find("asc-forge-master"));
        bool wasAllowed = Link.Allowed(gate);
        Link.Allow(gate, true);
        Inventory inventory = run.p.GetInventory();
        int width = inventory.GetWidth();
        (string, int)[] array = new (string, int)[]
        {
            ("SwordIron", 0),
            ("AxeIron", 1)
        };
        // Puts SwordIron and AxeIron into the last four columns of the first row, for example
        // columns 4 and 5 when the inventory is 8 wide, and removes their pt.unid custom data.
        foreach ((string item, int column) in array) {
            ItemDrop.ItemData itemData = inventory.AddItem(item, 1, 2, 0, run.p.GetPlayerID(), run.p.GetPlayerName(), new Vector2i(width - 4 + column, 0), false, false, true);
            if (itemData != null) {
                itemData.m_customData.Remove("pt.unid");
            }
        }
        ItemDrop.ItemData itemData2 = GiveRaw(run.p, "SwordBronze");
        if (itemData2 != null) {
            yield return Wield(run.p, itemData2, 4f);
        }

        // Granting these two stats should raise the weapons; the loop waits up to 6 s, in 0.2 s
        // steps, for two to be alive.
        Rows(new Mod[]
        {
            new Mod(Stat.ForgeHost, 1f, false),
            new Mod(Stat.ForgeOrder, 1f, false)
        });
        for (float waited = 0f; waited < 6f && ForgeHost.AliveCount < 2; waited += 0.2f) {
            yield return W(0.2f);
        }
        ForgeCheck(ForgeHost.AliveCount == 2 && ForgeHost.Slots.Where((ForgeHost.Slot s) => s.Alive).All((ForgeHost.Slot s) => s.Blade.m_nview.IsOwner()), string.Format("forge net: {0} weapons alive, all owned by this client (the smith)", ForgeHost.AliveCount), ref run);

        Vector3 fwd = RcOpen(run.p, 10f);
        // Same relocation as the Berserker step, with a 2.2 m spawn spot, 16 m jumps and a 1.5 s
        // settle.
        for (int tries = 0; tries < 6 && !ForgeGroundClear(run.p.transform.position + fwd * 2.2f, ref run); tries++) {
            Vector3 position = run.p.transform.position + fwd * 16f;
            float num;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out num, 1000)) {
                position.y = num;
            }
            run.p.transform.position = position;
            run.p.m_body.position = position;
            run.p.m_body.linearVelocity = Vector3.zero;
            yield return W(1.5f);
            fwd = RcOpen(run.p, 10f);
        }
        Line(string.Format("  forge net: ground clear of other creatures {0} at {1}", ForgeGroundClear(run.p.transform.position + fwd * 2.2f, ref run), run.p.transform.position.ToString("F0")));

        NetQAResult spawned = new NetQAResult();
        NetQAResult seen = new NetQAResult();
        yield return NetQA.Spawn("Greyling", run.p.transform.position + fwd * 2.2f, false, 4000f, spawned, 15f, 0f, true, true, false);

        // Looked up once right after the spawn, with no polling; a missing instance fails the
        // ownership check and skips the combat checks.
        Character target = (spawned.Id != ZDOID.None) ? ZNetScene.instance.FindInstance(spawned.Id)?.GetComponent<Character>() : null;
        ForgeCheck(target != null && NetQA.OwnedByOther(spawned.Id), string.Format("forge net: Greyling owned by the other client ({0})", NetQA.OwnerOf(spawned.Id)), ref run);
        if (target != null) {
            yield return NetQA.Inspect(spawned.Id, seen, 5f);

            float startHp = seen.Hp;
            int orders = ForgeHost.OrderSet;
            // Up to three manual attacks, stopping as soon as ForgeHost.OrderSet moves past the
            // value snapshotted before them.
            for (int swings = 0; swings < 3 && ForgeHost.OrderSet == orders; swings++) {
                yield return Go(run.p, target, false, 4f, true);
                yield return Done(run.p, 4f);
            }
            Character orderTarget = ForgeHost.OrderTarget;
            ForgeCheck(ForgeHost.OrderSet > orders && orderTarget == target, string.Format("forge net: a manual hit named the other client's Greyling (orders {0}, named {1})", ForgeHost.OrderSet - orders, (orderTarget == null) ? "nothing" : ((orderTarget == target) ? "it" : (orderTarget.m_name + " " + orderTarget.GetZDOID().ToString()))), ref run);
            // Waits up to 6 s for SeriesAllowed to become nonzero, then 3 s more for blows to
            // land, before reading the owner's health.
            for (float waited = 0f; waited < 6f && ForgeHost.SeriesAllowed == 0; waited += 0.2f) {
                yield return W(0.2f);
            }
            yield return W(3f);
            yield return NetQA.Inspect(spawned.Id, seen, 5f);

            ForgeCheck(seen.Hp < startHp && NetQA.OwnedByOther(spawned.Id), string.Format("forge net: the weapons' blows landed at the Greyling's owner {0:0} -> {1:0}", startHp, seen.Hp), ref run);
            ForgeHost.Slot slot = ForgeHost.Slots.FirstOrDefault((ForgeHost.Slot s) => s.Alive);
            if (slot != null) {
                // The helper makes its Greyling hit one living weapon for 40, and this client
                // polls up to 3 s for that weapon's durability to fall by more than 0.01.
                float durability = slot.Item.m_durability;
                NetQA.Hit(spawned.Id, slot.Blade.GetZDOID(), 40f);
                for (float waited = 0f; waited < 3f && slot.Item.m_durability >= durability - 0.01f; waited += 0.1f) {
                    yield return W(0.1f);
                }
                ForgeCheck(slot.Item.m_durability < durability, string.Format("forge net: the other client's Greyling hit the living {0}: durability here {1:0.#} -> {2:0.#}", slot.Item.m_shared.m_name, durability, slot.Item.m_durability), ref run);
            }
            // Only the animate counter, Played[0], decides this check; the order counter,
            // Played[3], is just logged.
            ForgeCheck(ForgeMasterFx.Played[0] > 0, string.Format("forge net: cues sent to every client (animate {0}, order {1})", ForgeMasterFx.Played[0], ForgeMasterFx.Played[3]), ref run);
            HitData hitData = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_dir = Vector3.down,
                m_blockable = false,
                m_dodgeable = false
            };
            hitData.m_damage.m_blunt = 1000000f;
            hitData.SetAttacker(run.p);
            target.Damage(hitData);
        }

        // Removing the rows gives back the node, and after half a second no weapon may remain
        // alive.
        Rows(new Mod[0]);
        yield return W(0.5f);

        ForgeCheck(ForgeHost.AliveCount == 0, "forge net: node given back, the weapons left", ref run);
        // Test state is reset, owned weapons forgotten and the gate restored before the summary
        // line.
        ForgeHost.ResetForTests();
        yield return Done(run.p, 4f);

        Clear(run.p);
        ForgeMaster.ForgetOwned();
        Link.Allow(gate, wasAllowed);
        Line("  netasc forge: " + ((run.bad == 0) ? "OK" : (run.bad.ToString() + " problem(s)")));
        Line("  errors: " + ErrStop());
    }
}
