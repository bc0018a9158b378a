/*
 * Runs two multiplayer self-tests as coroutines, each needing a second client that NetQA.Find
 * locates within 120 s. If no helper answers, the test reports and stops. Otherwise it moves the
 * player onto open ground, has the helper spawn a Greyling so that the other client owns it, and
 * grants ability mods through Rows. It then compares the health the owner reports through
 * NetQA.Inspect with the local damage counters on Berserker, Rage, ForgeHost and the cue counters.
 * Those static counters are read before and after each action and compared as deltas, so each test
 * resets them or takes a baseline first. Failures accumulate in a.bad, and the result prints
 * alongside the text collected between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Berserker abilities on a Greyling owned by a second client (nethelper).
        static IEnumerator NetAscBerserker(Player p)
        {
            // a.bad is the problem count printed at the end, and Check feeds it.
            var a = new BerserkerRun();
            a.p = p;
            // ErrStart is paired with ErrStop, whose text is printed at both exits, the early one
            // included.
            ErrStart();
            a.bad = 0;
            // Starts from a cleared player with no mods and with Rage and Berserker reset, so that
            // Ready, Breaches and Current reflect only this run.
            Clear(a.p);
            Rows(Array.Empty<Mod>());
            Rage.Reset();
            Berserker.Reset();
            yield return ToArena(a.p);
            a.p.SetGodMode(true);
            var helper = new NetQAResult();
            yield return NetQA.Find(a.p, helper, 120f);
            a.Check(helper.Answered, "a second client (nethelper) stands next to this one");
            // Without a helper nothing below can be exercised, so the test reports what it has and
            // stops.
            if (!helper.Answered)
            {
                Line("  netasc berserker: " + a.bad + " problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            a.fwd = RcOpen(a.p, 12f);
            ItemDrop.ItemData axe = GiveRaw(a.p, "AxeBronze");
            yield return Wield(a.p, axe, 4f);
            yield return W(0.4f);
            var spawned = new NetQAResult();
            var seen = new NetQAResult();
            // Makes up to six hops while the spot 1.8 m ahead is not clear. Each hop moves the
            // player 14 m along fwd, drops them onto solid height when ZoneSystem finds it, waits
            // 1 s and takes a new direction. After six tries the loop gives up, and the next line
            // only reports whether the spot is clear.
            for (int tries = 0; tries < 6 && !a.GroundClear(a.p.transform.position + a.fwd * 1.8f); tries++)
            {
                Vector3 to = a.p.transform.position + a.fwd * 14f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(to, out float height, 1000))
                    to.y = height;
                a.p.transform.position = to;
                // Both the transform and the rigidbody are moved and the velocity is zeroed, so
                // physics does not carry the player back or onward.
                a.p.m_body.position = to;
                a.p.m_body.linearVelocity = Vector3.zero;
                yield return W(1f);
                a.fwd = RcOpen(a.p, 12f);
            }
            Line(string.Format("  ground clear of other creatures: {0}", a.GroundClear(a.p.transform.position + a.fwd * 1.8f)));
            // The helper performs the spawn, so the creature's owner is the other client, and
            // spawned.Id receives its ZDOID.
            yield return NetQA.Spawn("Greyling", a.p.transform.position + a.fwd * 1.8f, false, 2000f, spawned, 15f, 0f, true, true, true);
            float since = Time.time;
            Character target = CharacterOf(spawned.Id);
            // The instance can reach this client late, so the lookup is polled every 0.1 s for up
            // to 6 s.
            while (target == null && Time.time - since < 6f)
            {
                yield return W(0.1f);
                target = CharacterOf(spawned.Id);
            }
            a.Check(target != null && NetQA.OwnedByOther(spawned.Id), string.Format("target owned by the other client ({0}, helper {1})", NetQA.OwnerOf(spawned.Id), NetQA.Peer));
            if (target != null)
            {
                // Grants flat rage of 5 on kill, the four ability stats, and a 2000 increase to
                // ailment build over corrosion so that the break can fill within the five-swing
                // cap below.
                Rows(new Mod[]
                {
                    new Mod(Stat.RageGain, 5f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Kill, 0f, Subject.None) } },
                    new Mod(Stat.FirstTaste, 1f, false),
                    new Mod(Stat.TearTheIron, 1f, false),
                    new Mod(Stat.OpenWound, 1f, false),
                    new Mod(Stat.FrenzyUnbound, 1f, false),
                    new Mod(Stat.AilmentBuildPct, 2000f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Corrosion } }
                });
                yield return W(0.3f);
                // These are baselines, because only changes from here on count.
                int breaches = Berserker.Breaches;
                int shown = BerserkerFx.Shown;
                yield return NetQA.Inspect(spawned.Id, seen, 5f);
                float hpStart = seen.Hp;
                float hpLast = hpStart;
                // Pinning the skill roll keeps damage per swing comparable, which lets the
                // decisive blow be measured against the breaking swings. UnpinSkillRoll undoes
                // this at the end.
                PinSkillRoll();
                int swings = 0;
                int landed = 0;
                float sent = 0f;
                // Swings until the target is Ready or five swings are spent. A swing counts as
                // landed only when the owner's reported health drops. If a decisive blow fires
                // inside the loop, the baseline restarts, so perSwing and sent cover only the
                // swings after the latest breach.
                while (swings < 5 && !Berserker.Ready(target))
                {
                    int before = Berserker.Breaches;
                    yield return a.Swing(target);
                    swings++;
                    yield return NetQA.Inspect(spawned.Id, seen, 5f);
                    if (seen.Hp < hpLast)
                        landed++;
                    sent += Berserker.LastSent;
                    Line(string.Format("  swing {0}: B's health {1:0} -> {2:0}, break here {3:P0}, ready {4}, decisive {5}, distance {6:0.0} m",
                        swings, hpLast, seen.Hp, Corrosion.On(target), Berserker.Ready(target), Berserker.Breaches - before,
                        Vector3.Distance(a.p.transform.position, target.transform.position)));
                    hpLast = seen.Hp;
                    if (Berserker.Breaches > before)
                    {
                        breaches = Berserker.Breaches;
                        hpStart = seen.Hp;
                        swings = 0;
                        landed = 0;
                        sent = 0f;
                    }
                }
                a.Check(Rage.Current > 0f, string.Format("First Taste: rage {0:0.#} from a hit on B's Greyling", Rage.Current));
                a.Check(landed > 0, string.Format("the breaking swing(s) landed at B: {0}/{1} (B's health {2:0} -> {3:0})", landed, swings, hpStart, hpLast));
                // Rebases the breach count so that the decisive check below expects exactly one
                // new breach.
                breaches = Berserker.Breaches;
                yield return W(0.5f);
                a.Check(Corrosion.On(target) >= 0.999f && Berserker.Ready(target), string.Format("Tear the Iron: the full break on B's Greyling in this client's view {0:P0}, ready for the decisive blow {1} (expected 100%, True)", Corrosion.On(target), Berserker.Ready(target)));
                yield return NetQA.Inspect(spawned.Id, seen, 5f);
                float hpBroken = seen.Hp;
                yield return a.Swing(target);
                yield return W(0.8f);
                yield return NetQA.Inspect(spawned.Id, seen, 5f);
                float hpAfter = seen.Hp;
                // factor is the decisive loss divided by the average loss per breaking swing, and
                // Mathf.Max(1, swings) guards against zero swings. For example, health 400 to 340
                // over 3 swings gives 20 per swing, and a decisive loss of 50 gives x2.5, which
                // passes the [1.3, 4) window.
                float decisiveSent = Berserker.LastBreachDamage;
                float lost = hpBroken - hpAfter;
                float perSwing = (hpStart - hpBroken) / Mathf.Max(1, swings);
                float factor = perSwing > 0f ? lost / perSwing : 0f;
                a.Check(Berserker.Breaches - breaches == 1 && hpBroken > 0f && perSwing > 0f && factor >= 1.3f && factor < 4f,
                    string.Format("Into the Open Wound: decisive blows {0}; B's Greyling {1:0} -> {2:0} (lost {3:0} vs {4:0.#} per breaking swing: x{5:0.##}, expected about x{6:0.#}; roll pinned) - applied once at the owner",
                        Berserker.Breaches - breaches, hpBroken, hpAfter, lost, perSwing, factor, Berserker.LastBreachFactor));
                // share is the fraction of damage sent that the owner actually lost. For example,
                // 25 sent and 20 lost per swing gives 0.8, and 62.5 sent and 50 lost on the
                // decisive blow gives 0.8 too, for a ratio of 1.0. The check allows a ratio from
                // 0.75 to 1.33.
                float sentPerSwing = sent / Mathf.Max(1, swings);
                float share = sentPerSwing > 0f ? perSwing / sentPerSwing : 0f;
                float decisiveShare = decisiveSent > 0f ? lost / decisiveSent : 0f;
                a.Check(share > 0f && decisiveShare / share > 0.75f && decisiveShare / share < 1.33f,
                    string.Format("Into the Open Wound at the owner: sent {0:0.#} per breaking swing, B lost {1:0.#} ({2:P0}); decisive sent {3:0.#}, B lost {4:0.#} ({5:P0}) (expected the same share - nothing recomputed or capped at B)",
                        sentPerSwing, perSwing, share, decisiveSent, lost, decisiveShare));
                // -1 stands for a missing target.
                float left = target != null ? Corrosion.On(target) : -1f;
                a.Check(left < 0.5f && !Berserker.Ready(target), string.Format("Into the Open Wound: the break on B's Greyling spent in this client's view {0:P0}, ready {1} (expected low, False)", left, Berserker.Ready(target)));
                // Fills rage so that the next swing can start the frenzy.
                Rage.Gain(1000f, false);
                yield return a.Swing(target);
                yield return W(0.4f);
                // zdo stays null when the player has no valid net view, which fails the check.
                // Otherwise bit 2 of the int stored under the hashed key must be set.
                ZDO zdo = a.p.m_nview != null && a.p.m_nview.IsValid() ? a.p.m_nview.GetZDO() : null;
                a.Check(Berserker.Frenzied && zdo != null && (zdo.GetInt("pt_bers_aura".GetStableHashCode(), 0) & 2) != 0,
                    string.Format("Break the Limit: frenzy {0}, aura bit on this player's ZDO for the other clients", Berserker.Frenzied));
                a.Check(BerserkerFx.Shown > shown, string.Format("cues shown here {0} (routed to everybody by the same call)", BerserkerFx.Shown - shown));
                if (target != null)
                {
                    // Finishes the Greyling with an unblockable, undodgeable 1e6 blunt hit
                    // credited to the player.
                    var kill = new HitData { m_point = target.GetCenterPoint(), m_dir = Vector3.down, m_blockable = false, m_dodgeable = false };
                    kill.m_damage.m_blunt = 1e6f;
                    kill.SetAttacker(a.p);
                    target.Damage(kill);
                }
            }
            // Cleanup runs whether or not a target appeared, undoing the pinned roll, the rage and
            // berserker state, and the mods.
            UnpinSkillRoll();
            Rage.Reset();
            Berserker.Reset();
            Line("  netasc berserker: " + (a.bad == 0 ? "OK" : a.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            Clear(a.p);
            Rows(Array.Empty<Mod>());
        }

        // Forge master weapons against a Greyling owned by a second client (nethelper).
        static IEnumerator NetAscForge(Player p)
        {
            // ForgeRun is a value type, so ForgeCheck and ForgeGroundClear take it by ref to keep
            // their changes to a.bad.
            ForgeRun a = default(ForgeRun);
            a.p = p;
            ErrStart();
            a.bad = 0;
            Clear(a.p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(a.p);
            a.p.SetGodMode(true);
            var helper = new NetQAResult();
            yield return NetQA.Find(a.p, helper, 120f);
            ForgeCheck(helper.Answered, "forge net: a second client (nethelper) stands next to this one", ref a);
            if (!helper.Answered)
            {
                Line("  netasc forge: " + a.bad + " problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            string gate = Subclasses.GateOf(Subclasses.Find("asc-forge-master"));
            bool wasAllowed = Link.Allowed(gate);
            Link.Allow(gate, true);
            Inventory inventory = a.p.GetInventory();
            int width = inventory.GetWidth();
            // Places an iron sword and an iron axe in row 0, in columns width-4 and width-3
            // (columns 4 and 5 when the width is 8). When AddItem returns an item, "pt.unid" is
            // removed from its custom data.
            foreach ((string name, int slotIndex) in new[] { ("SwordIron", 0), ("AxeIron", 1) })
            {
                inventory.AddItem(name, 1, 2, 0, a.p.GetPlayerID(), a.p.GetPlayerName(), new Vector2i(width - 4 + slotIndex, 0), false, false, true)?.m_customData.Remove("pt.unid");
            }
            ItemDrop.ItemData sword = GiveRaw(a.p, "SwordBronze");
            if (sword != null)
                yield return Wield(a.p, sword, 4f);
            // Granting ForgeHost and ForgeOrder should raise the weapons, so the test waits up to
            // 6 s in 0.2 s steps for two of them to be alive.
            Rows(new Mod[] { new Mod(Stat.ForgeHost, 1f, false), new Mod(Stat.ForgeOrder, 1f, false) });
            for (float waited = 0f; waited < 6f && ForgeHost.AliveCount < 2; waited += 0.2f)
                yield return W(0.2f);
            // Every living blade must be owned by this client's net view.
            ForgeCheck(ForgeHost.AliveCount == 2 && ForgeHost.Slots.Where(s => s.Alive).All(s => s.Blade.m_nview.IsOwner()),
                string.Format("forge net: {0} weapons alive, all owned by this client (the smith)", ForgeHost.AliveCount), ref a);
            Vector3 fwd = RcOpen(a.p, 10f);
            // Uses the same ground search as the berserker test, but with 16 m hops, a 1.5 s
            // settle and a spawn point 2.2 m ahead.
            for (int tries = 0; tries < 6 && !ForgeGroundClear(a.p.transform.position + fwd * 2.2f, ref a); tries++)
            {
                Vector3 to = a.p.transform.position + fwd * 16f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(to, out float height, 1000))
                    to.y = height;
                a.p.transform.position = to;
                a.p.m_body.position = to;
                a.p.m_body.linearVelocity = Vector3.zero;
                yield return W(1.5f);
                fwd = RcOpen(a.p, 10f);
            }
            Line(string.Format("  forge net: ground clear of other creatures {0} at {1}", ForgeGroundClear(a.p.transform.position + fwd * 2.2f, ref a), a.p.transform.position.ToString("F0")));
            var spawned = new NetQAResult();
            var seen = new NetQAResult();
            yield return NetQA.Spawn("Greyling", a.p.transform.position + fwd * 2.2f, false, 4000f, spawned, 15f, 0f, true, true, false);
            // The lookup is immediate, without polling, and is null when no id came back or the
            // instance is not found locally.
            Character target = spawned.Id != ZDOID.None ? ZNetScene.instance.FindInstance(spawned.Id)?.GetComponent<Character>() : null;
            ForgeCheck(target != null && NetQA.OwnedByOther(spawned.Id), string.Format("forge net: Greyling owned by the other client ({0})", NetQA.OwnerOf(spawned.Id)), ref a);
            if (target != null)
            {
                yield return NetQA.Inspect(spawned.Id, seen, 5f);
                float hpBefore = seen.Hp;
                int orders = ForgeHost.OrderSet;
                // Makes up to three manual attacks, stopping once the OrderSet counter moves.
                for (int tries = 0; tries < 3 && ForgeHost.OrderSet == orders; tries++)
                {
                    yield return Go(a.p, target, false, 4f, true);
                    yield return Done(a.p, 4f);
                }
                Character named = ForgeHost.OrderTarget;
                ForgeCheck(ForgeHost.OrderSet > orders && named == target,
                    string.Format("forge net: a manual hit named the other client's Greyling (orders {0}, named {1})",
                        ForgeHost.OrderSet - orders, named == null ? "nothing" : named == target ? "it" : named.m_name + " " + named.GetZDOID()), ref a);
                // Waits up to 6 s for a series to be allowed, then a further 3 s for the blows to
                // land before reading the owner's health.
                for (float waited = 0f; waited < 6f && ForgeHost.SeriesAllowed == 0; waited += 0.2f)
                    yield return W(0.2f);
                yield return W(3f);
                yield return NetQA.Inspect(spawned.Id, seen, 5f);
                ForgeCheck(seen.Hp < hpBefore && NetQA.OwnedByOther(spawned.Id), string.Format("forge net: the weapons' blows landed at the Greyling's owner {0:0} -> {1:0}", hpBefore, seen.Hp), ref a);
                // Takes the first living slot, has the helper make the Greyling hit that blade,
                // then polls for 3 s until durability falls by more than 0.01.
                ForgeHost.Slot slot = ForgeHost.Slots.FirstOrDefault(s => s.Alive);
                if (slot != null)
                {
                    float durability = slot.Item.m_durability;
                    NetQA.Hit(spawned.Id, slot.Blade.GetZDOID(), SweepRadius);
                    for (float waited = 0f; waited < 3f && slot.Item.m_durability >= durability - 0.01f; waited += 0.1f)
                        yield return W(0.1f);
                    ForgeCheck(slot.Item.m_durability < durability,
                        string.Format("forge net: the other client's Greyling hit the living {0}: durability here {1:0.#} -> {2:0.#}", slot.Item.m_shared.m_name, durability, slot.Item.m_durability), ref a);
                }
                // Played[0] is the animate cue count, and Played[3] is the order count shown in
                // the message.
                ForgeCheck(ForgeMasterFx.Played[0] > 0, string.Format("forge net: cues sent to every client (animate {0}, order {1})", ForgeMasterFx.Played[0], ForgeMasterFx.Played[3]), ref a);
                ZNetScene.instance.Destroy(target.gameObject);
            }
            // With the mods removed, the weapons are expected to be gone within 0.5 s.
            Rows(Array.Empty<Mod>());
            yield return W(0.5f);
            ForgeCheck(ForgeHost.AliveCount == 0, "forge net: node given back, the weapons left", ref a);
            // Resets the host, the player and the owned-weapon record before the gate is restored
            // and the result printed.
            ForgeHost.ResetForTests();
            yield return Done(a.p, 4f);
            Clear(a.p);
            ForgeMaster.ForgetOwned();
            Link.Allow(gate, wasAllowed);
            Line("  netasc forge: " + (a.bad == 0 ? "OK" : a.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
