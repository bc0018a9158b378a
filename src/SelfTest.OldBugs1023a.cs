/*
 * Runs in-game checks, as one coroutine, that a shield bash or thrown shield deals the parry-gated
 * fire bonus only after a real parry; that a ram with inverted, boosted knockback pulls a fuling
 * in without passing the player; that a tagged portal and gate pair with each other while an
 * untagged gate stays unpaired; and that a socketed world jewel draws rift links only among
 * visible portals. The sections run in order and share the player, the direction ram and the made
 * list. Each check reports through the local Quo, which counts failures in bad. Harmony probes
 * installed for the shield section feed the shared shFire, which is reset to -1 before each
 * measured action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator Bugs1023a(Player p)
    {
        // Paired with ErrStop at the end, whose result is printed as the error line.
        ErrStart();
        int bad = 0;
        // Collects the portals and gates spawned below so the sweep near the end can destroy them.
        var made = new List<GameObject>();

        // RcOpen returns the direction ram, used throughout as the forward axis for placing
        // creatures and portals and for measuring signed distances along it.
        Vector3 ram = RcOpen(p, 16f);
        Clear(p);
        RcRelease();
        Rows();
        yield return RcWait(0.5f);
        var sh = GiveRaw(p, "ShieldBronzeBuckler");
        var sword = GiveRaw(p, "SwordIron");
        yield return Wield(p, sword);
        yield return Wield(p, sh);

        // The bonus under test: GainAsExtra 0.27, gated on the next hit after a parry, over Blunt
        // and Fire, so extra fire damage should appear only once that gate is met.
        Mod lum = new(Stat.GainAsExtra, 0.27f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.NextHitAfterParry) },
            Overs = new[] { Subject.Blunt, Subject.Fire } };
        // Both patches below are removed in the finally block, which runs when the coroutine ends
        // or is disposed.
        var patch = new Harmony("pov.selftest.bugs1023a");
        patch.Patch(AccessTools.Method(typeof(Character), "Damage"),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(ShieldsFireProbe)));
        patch.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
            postfix: new HarmonyMethod(typeof(SelfTest), nameof(ShieldsLaunchProbe)));

        // Spawned 1.4 units along ram, facing back at the player, so bashes and the throw can
        // reach it.
        var gd = RcSpawn("Greydwarf", p.transform.position + ram * 1.4f, -ram);
        try
        {
            if (gd == null)
            {
                Quo(false, "t1553 no Greydwarf");
            }
            else
            {
                // AI off and 50000 health keep the target still and alive through every bash.
                var gai = gd.GetComponent<MonsterAI>();
                if (gai != null) gai.enabled = false;
                gd.SetMaxHealth(50000);
                gd.SetHealth(50000);
                // Each case adds other parry-related mods next to lum, so the check covers parries
                // that also set off these effects.
                var cases = new (string, Mod[])[]
                {
                    ("plain parry", new Mod[0]),
                    ("parry with shield reflect", new[] { new Mod(Stat.ReflectPct, 0.5f) }),
                    ("parry with stun burst and thorns", new[] { new Mod(Stat.ParryStunArea, 1), new Mod(Stat.ParryThorns, 1) }),
                    ("parry with Ready Answer (charged next attack)", new[] { new Mod[] { new(Stat.ChargeNextAttack, 1) { Gates = new[] { Gate.On(Trigger.Parry) } } }[0] }),
                };
                for (int ci = 0; ci < cases.Length; ci++)
                {
                    var (name, mods) = cases[ci];
                    // MasteryBlock2 and lum are present in every case; only the extra mods change.
                    var m = new List<Mod> { new(Stat.MasteryBlock2, 1) };
                    m.Add(lum);
                    m.AddRange(mods);
                    Rows(m.ToArray());
                    yield return RcWait(0.4f);
                    shFire = -1f;
                    yield return Bash();
                    // The bash before any parry gives the baseline, which should carry no fire.
                    float bare = shFire;
                    yield return Parry(name);
                    shFire = -1f;
                    yield return Bash();
                    // A baseline of -1 means the probe never fired, which fails just like fire
                    // without a parry; only a baseline from 0 to 0.01 followed by fire above 0
                    // passes.
                    Quo(bare >= 0f && bare <= 0.01f && shFire > 0f, $"t1553 shield bash, {name}: fire without a parry {bare:0.#}, after a real parry {shFire:0.#} (expected 0, > 0)");
                }
                // shield throw after a real parry
                Rows(new Mod(Stat.ShieldThrow, 1), lum);
                yield return RcWait(0.5f);
                yield return ReadyShield();
                // The sword is taken off before the parry and again after it, so the throw starts
                // with the shield alone, whatever Parry left equipped.
                if (sword != null && p.IsItemEquiped(sword)) p.UnequipItem(sword, false);
                yield return RcWait(0.4f);
                yield return Parry("throw");
                if (sword != null && p.IsItemEquiped(sword)) p.UnequipItem(sword, false);
                // Turns the player toward the target's center, flattened to the ground plane.
                RcLook(p, RcFlat(gd.GetCenterPoint() - p.transform.position));
                yield return null;
                shFire = -1f;
                ((Character)p).AddStamina(999f);
                bool started = ((Character)p).StartAttack(null, false);
                // Polls every 0.05 s for at most 2 s, about 40 steps, stopping as soon as the
                // probe records fire.
                for (float t = 0f; t < 2f && shFire < 0f; t += 0.05f) yield return RcWait(0.05f);
                Quo(started && shFire > 0f, $"t1553 thrown shield after a real parry: started {started}, fire {shFire:0.#} (expected > 0)");
                yield return RcWait(2.5f);
            }
        }
        finally
        {
            patch.UnpatchSelf();
            // The spawn is destroyed even if the section above stopped early.
            if (gd != null) ZNetScene.instance.Destroy(gd.gameObject);
        }

        Clear(p);
        RcRelease();
        Rows();
        yield return RcWait(0.4f);
        var hero = GiveRaw(p, "ShieldBronzeBuckler");
        yield return Wield(p, hero);
        // Reverse knockback plus a 9 increase on knockback, the +900% named in the report, should
        // turn the ram's push into a pull.
        Rows(new Mod(Stat.KnockbackInvert, 1), new Mod(Stat.KnockbackPct, 9) { Form = Form.Inc });
        yield return RcWait(0.4f);
        // Two starting distances along ram, 2.5 and 5, are each tested with a fresh fuling.
        foreach (float down in new float[] { 2.5f, 5f })
        {
            var fuling = RcSpawn("Goblin", p.transform.position + ram * down, -ram);
            if (fuling == null) { Quo(false, "t1528 no fuling"); continue; }
            var fai = fuling.GetComponent<MonsterAI>();
            if (fai != null) fai.enabled = false;
            yield return RcWait(0.8f);
            // Re-placed after the 0.8 s settle so the measured start is the intended distance and
            // facing.
            RcPut(fuling, p.transform.position + ram * down);
            fuling.transform.rotation = Quaternion.LookRotation(-ram);
            yield return RcWait(0.2f);
            fuling.SetMaxHealth(100000);
            fuling.SetHealth(100000);
            Vector3 at = p.transform.position;
            // Signed distance of the fuling from the player along ram; later samples use the same
            // start point at.
            float near0 = Vector3.Dot(fuling.transform.position - at, ram);
            // Builds the ram hit without applying it; LastPull names the pull path taken, shown in
            // the report.
            var hit = ShieldOps.TestRamBlow(p, fuling, out _);
            string via = MovementOps.LastPull;
            if (hit == null)
            {
                Quo(false, "t1528 no ram hit");
                ZNetScene.instance.Destroy(fuling.gameObject);
                continue;
            }
            // Cosine between the hit direction and -ram: 1 means straight toward the player.
            float fromDir = Vector3.Dot(hit.m_dir, -ram);
            fuling.Damage(hit);
            float nearLeast = near0;
            float film = 0f;
            // Samples for 2 s at 0.05 s steps, keeping the closest approach seen.
            while (film < 2f)
            {
                yield return RcWait(0.05f);
                nearLeast = Mathf.Min(nearLeast, Vector3.Dot(fuling.transform.position - at, ram));
                film += 0.05f;
            }
            float nearHit = Vector3.Dot(fuling.transform.position - at, ram);
            float contact = ((Character)p).GetRadius() + fuling.GetRadius();
            // Passes only if the hit points toward the player, the fuling never comes more than
            // 0.6 m inside contact distance, and it ends at least 0.3 m nearer. With radii summing
            // to 1.0 and a 2.5 m start, nearest must stay above 0.4 and the rest below 2.2.
            Quo(fromDir > LumShare && nearLeast > contact - 0.6f && nearHit < near0 - 0.3f,
                $"t1528 ram with Reverse Impulse and +900% knockback, fuling at {near0:0.0} m: pulled toward the player {fromDir > LumShare} ({via}); nearest {nearLeast:0.00} m, rests at {nearHit:0.00} m, contact distance {contact:0.00} m (expected pulled in, never past the player)");
            ZNetScene.instance.Destroy(fuling.gameObject);
            yield return RcWait(0.3f);
        }
        Rows();

        // named gates and linked portals
        var zns = ZNetScene.instance;
        var portal = zns.GetPrefab("portal_wood");
        var gate = zns.GetPrefab("PT_GoldlightGate");
        if (portal == null || gate == null)
        {
            Quo(false, $"t1564 prefabs: portal_wood {portal != null}, gate {gate != null}");
        }
        else
        {
            // Horizontal vector perpendicular to ram, for side offsets.
            var side = Vector3.Cross(Vector3.up, ram);
            // A portal and a gate stand 8 units ahead on opposite sides; a second gate and portal
            // stand 14 ahead, the portal 6 to the side.
            var a = UnityEngine.Object.Instantiate(portal, p.transform.position + ram * 8f + side * 4f, Quaternion.LookRotation(-ram));
            made.Add(a);
            var b = UnityEngine.Object.Instantiate(gate, p.transform.position + ram * 8f - side * 4f, Quaternion.LookRotation(-ram));
            made.Add(b);
            var c = UnityEngine.Object.Instantiate(gate, p.transform.position + ram * 14f, Quaternion.LookRotation(-ram));
            made.Add(c);
            var d = UnityEngine.Object.Instantiate(portal, p.transform.position + ram * 14f + side * 6f, Quaternion.LookRotation(-ram));
            made.Add(d);
            yield return RcWait(1f);
            var za = a.GetComponent<ZNetView>().GetZDO();
            var zb = b.GetComponent<ZNetView>().GetZDO();
            var zc = c.GetComponent<ZNetView>().GetZDO();
            var zd = d.GetComponent<ZNetView>().GetZDO();
            // A random suffix keeps this name from matching any tag already in the world.
            string pname = "pov-t1564-" + UnityEngine.Random.Range(1000, 9999);
            za.Set(ZDOVars.s_tag, pname);
            zb.Set(ZDOVars.s_tag, pname);
            // The far gate and portal both get empty tags, so pairing them by empty name would
            // show up as a connection on zc.
            zc.Set(ZDOVars.s_tag, "");
            zd.Set(ZDOVars.s_tag, "");
            // Rebuilds portal connections from the tags just set.
            Game.instance.ConnectPortals();
            yield return RcWait(0.5f);
            var ga = za.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            var gb = zb.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            var gc = zc.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            var tw = b.GetComponent<TeleportWorld>();
            // Requires the link both ways, plus the gate's TeleportWorld finding its target and
            // GoldlightGate reporting the gate as paired.
            Quo(ga == zb.m_uid && gb == za.m_uid && tw != null && tw.TargetFound() && GoldlightGate.Paired(zb),
                $"t1564 gate and portal named «{pname}»: portal -> gate {ga == zb.m_uid}, gate -> portal {gb == za.m_uid}, gate target found {tw?.TargetFound()}, paired {GoldlightGate.Paired(zb)} (expected all True)");
            Quo(gc.IsNone(), $"t1564 an unnamed gate stays out of the name pairing: connection {(gc.IsNone() ? AgNone : gc.ToString())} (expected none)");
            // Clears the test name so the portal does not stay linked by it.
            za.Set(ZDOVars.s_tag, "");
        }

        // the Eyes of different worlds show the rifts that can be seen
        var progress = Progress.Current;
        // Rift targets are read before the jewel is socketed.
        var targets = Rifts.Targets();
        var eye = Give(p, "PT_Jewel_EyeBetweenWorlds");
        if (eye == null)
        {
            Quo(false, "t1538 no Eye item");
        }
        else
        {
            // The Eye is made Unique before rolling, and the world-kind affix's Ref becomes the
            // rift this jewel should reveal.
            Rarity.Set(eye, ItemRarity.Unique);
            LootAffixes.EnsureRolled(eye);
            var picked = LootAffixes.Of(eye).FirstOrDefault(r => r.Atlas == Jewels.KindWorld);
            string target = picked?.Ref;
            // Lowest-Id node with a socket accepting world jewels, so the choice is the same on
            // every run.
            var row = Tree.Nodes.Values.Where(n => n.Jewel != null && n.Jewel.Item1.Item3.Any(a => a.Type == Jewels.KindWorld)).OrderBy(n => n.Id).FirstOrDefault();
            if (row == null || target == null)
            {
                Quo(false, "t1538 no socket or no rift row");
            }
            else
            {
                // Remembers whether the node was already allocated, so cleanup only removes an
                // allocation this test added.
                bool wasAlloc = progress.Allocated.Contains(row.Id);
                progress.Allocated.Add(row.Id);
                var gem = Jewels.Gem.Of(eye);
                // The item leaves the inventory before Jewels.Place puts the gem in the socket.
                p.GetInventory().RemoveItem(eye);
                Jewels.Place(p, row.Id, gem);
                JewelReveal.AfterSocketChange();
                yield return RcWait(0.5f);
                {
                    Node chosen = null;
                    // First node named as the rift; if none, the link count stays -1 and the check
                    // fails.
                    foreach (var n in Tree.Nodes.Values) if (n.Name == Rifts.RiftName) { chosen = n; break; }
                    TreeWindow.Ensure();
                    if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
                    yield return RcWait(1.5f);
                    int all = Tree.Portals.Count(r => TreeWindow.Instance.TargetVisibleForTest(r));
                    int links = chosen == null ? -1 : TreeWindow.Instance.BeamLinesForTest(chosen.Id);
                    var others = targets.Where(x => x != target).ToList();
                    // Links must number one fewer than visible portals, such as 3 links for 4
                    // shown, and every rift other than the target must be hidden.
                    Quo(chosen != null && links == all - 1 && others.All(x => !TreeWindow.Instance.TargetVisibleForTest(x)),
                        $"t1538 hover over the Eye's rift: rune links drawn {links}, portals shown {all}, all portals {Tree.Portals.Count}, other rifts hidden {others.All(x => !TreeWindow.Instance.TargetVisibleForTest(x))} (expected links = shown - 1)");
                    TreeWindow.Instance.ShowAt(chosen == null ? row.Pos : chosen.Pos, 0.35f);
                    yield return RcWait(0.3f);
                    // Called again just before the screenshot; its count is not used.
                    TreeWindow.Instance.BeamLinesForTest(chosen?.Id);
                    yield return Shot("bugs1023a-eye-links");
                }
                // Cleanup reverses the setup: window closed, jewel removed, reveal refreshed, the
                // allocation undone only if added, then progress updated.
                TreeWindow.Instance.Toggle();
                Jewels.TakeOut(p, row.Id);
                JewelReveal.AfterSocketChange();
                if (!wasAlloc) progress.Allocated.Remove(row.Id);
                progress.AfterChange();
            }
        }

        // Ownership is claimed before each destroy; objects already gone or without a valid view
        // are skipped.
        foreach (var g in made) if (g != null) { var v = g.GetComponent<ZNetView>(); if (v != null && v.IsValid()) { v.ClaimOwnership(); ZNetScene.instance.Destroy(g); } }

        Clear(p);
        Rows();
        // Reports OK only when no check failed.
        Line("  bugs1023a: " + (bad != 0 ? bad + " problem(s)" : "OK"));
        Line("  errors: " + ErrStop());

        // Each failed check adds one to bad and is marked on its line.
        void Quo(bool ok, string what) => bad += Ok(ok, what);
    }
}
