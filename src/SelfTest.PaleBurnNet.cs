/*
 * Runs a two-client network check that spirit-damage ignites on an enemy owned by the other client
 * burn correctly and give kill credit to the local player, A. A waits for client B to answer,
 * moves next to it if needed, and applies a test build. Then, in two rounds, A asks B to spawn a
 * foe, ignites it with spirit hits, and kills it either through the ignite's tick or through one
 * huge strike. B's text replies to the commands are parsed for key=value counters. These are
 * compared with A's own counters, which are captured just before each kill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // A pale burn on an enemy that client B owns: spirit damage from A ignites it, and A must get the kill credit
        // whether the ignite's tick or a strike finishes it.
        static IEnumerator PaleBurnNetStep(Player p)
        {
            ErrStart();
            // acBad counts the failed Ac checks for the summary at the end. hmNetPeer is zeroed so
            // the wait below needs a fresh answer from B.
            acBad = 0;
            HmNetRegister();
            hmNetPeer = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            try
            {
                string sB = "";
                // Reads the number after "key=" in B's last reply and returns -1 when the key is
                // absent. The leading group stops "booms" from matching inside a longer key. For
                // example, "packets=2 burning=1" gives Value("burning") = 1.
                float Value(string key)
                {
                    var found = Regex.Match(sB, @"(?:^|[\s;,])" + Regex.Escape(key) + @"=(-?[0-9.]+)");
                    return found.Success ? float.Parse(found.Groups[1].Value, CultureInfo.InvariantCulture) : -1f;
                }

                // Polls every half second for up to 180 s until a peer is known and was heard from
                // in the last 5 s.
                for (float waited = 0f; waited < 180f && (hmNetPeer == 0 || Time.time - hmNetHeard > 5f); waited += .5f)
                    yield return W(.5f);

                Ac(hmNetPeer != 0, string.Format("client B answers: {0} player {1} at {2:0}", hmNetName, hmNetPid, hmNetAt));
                if (hmNetPeer == 0) yield break;
                // When A is more than 6 m from B's reported position, A teleports 3 m beside it. A
                // then waits until the local player has finished teleporting and has a network
                // object. p is re-read from Player.m_localPlayer so later steps use the current
                // local player.
                if (Vector3.Distance(p.transform.position, hmNetAt) > 6f)
                {
                    p.TeleportTo(hmNetAt + Vector3.right * 3f + Vector3.up * 0.5f, Quaternion.identity, true);
                    yield return Until(() =>
                    {
                        var pl = Player.m_localPlayer;
                        return pl != null && !pl.IsTeleporting()
                            && pl.m_nview != null && pl.m_nview.m_zdo != null;
                    }, 30f);
                    yield return W(2f);
                    p = Player.m_localPlayer;
                }

                var mods = new List<Mod>();
                mods.Add(new Mod(Stat.AilmentBuildPct, 3f, false) { Form = Form.Flat, Overs = new[] { Subject.Burning } });
                mods.Add(new Mod(Stat.KillExplosionChance, 1f, false) { Overs = new[] { Subject.VsBurning } });
                mods.Add(new Mod(Stat.KillExplosionShare, 0.05f, false) { Overs = new[] { Subject.VsBurning } });
                mods.Add(new Mod(Stat.OnslaughtChance, 1f, false));
                mods.AddRange(ClassTrees.Of("asc-soulkeeper").Local("own10").Node.Mods);
                Rows(mods.ToArray());
                yield return W(2f);

                // The build must convert all of the ignite to spirit. sB is cleared so later Value
                // calls can't read this step's reply.
                Ac(DamagingAilments.IgniteSpiritShare(p) >= 0.999f,
                    string.Format("A: ignite conversion to spirit {0:P0}", DamagingAilments.IgniteSpiritShare(p)));
                sB = "";

                // Two rounds with the same checks, first the tick kill and then the strike kill.
                foreach (bool byTick in new[] { true, false })
                {
                    string ctx = byTick ? "kill by the ignite's tick" : "kill by a strike";
                    Vector3 dir = p.transform.forward;
                    dir.y = 0f;
                    // The facing is flattened onto the ground. If it is nearly vertical, world
                    // forward is used, so the spawn point is always 3 m ahead at A's height.
                    dir = dir.sqrMagnitude < 0.01f ? Vector3.forward : dir.normalized;
                    Vector3 at = p.transform.position + dir * 3f;
                    yield return HmNetCmd(string.Format(CultureInfo.InvariantCulture, "burnfoe {0} {1} {2}", at.x, at.y, at.z),
                        r => sB = r, 30f);

                    // B's reply must hold "uid=<user> <id>", and the user part may be negative.
                    // For example, "uid=-12 345" becomes ZDOID(-12, 345).
                    var match = Regex.Match(sB, "uid=([0-9-]+) ([0-9]+)");
                    if (!match.Success)
                    {
                        Ac(false, ctx + ": B spawned no foe (" + sB + ")");
                        continue;
                    }
                    string uid = match.Groups[1].Value + " " + match.Groups[2].Value;
                    yield return W(1.5f);

                    var id = new ZDOID(long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                        uint.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
                    var go = ZNetScene.instance.FindInstance(id);
                    Character foe = go != null ? go.GetComponent<Character>() : null;
                    // The foe must exist on A and be owned by B, because the test is about an
                    // enemy that B owns.
                    Ac(foe != null && !foe.m_nview.IsOwner(),
                        string.Format("{0}: the greydwarf is B's ({1}), A owns it {2}", ctx, sB, foe != null && foe.m_nview.IsOwner()));
                    if (foe == null) continue;

                    // Up to eight 40-spirit hits, half a second apart, stop once B reports at
                    // least one packet.
                    for (int hit = 0; hit < 8; hit++)
                    {
                        var h = new HitData { m_point = foe.GetCenterPoint(), m_dir = dir, m_hitType = HitData.HitType.PlayerHit };
                        h.m_damage.m_spirit = 40f;
                        h.SetAttacker(p);
                        foe.Damage(h);
                        yield return W(.5f);
                        yield return HmNetCmd("burnstate " + uid, r => sB = r, 15f);
                        if (Value("packets") > 0f) break;
                    }
                    yield return W(1.5f);
                    yield return HmNetCmd("burnstate " + uid, r => sB = r, 15f);

                    bool seenBurning = DamageNet.Has(foe, SEMan.s_statusEffectBurning);
                    Ac(Value("packets") > 0f && Value("burning") == 1f && Value("spirit") > 0f && Value("fire") == 0f && seenBurning,
                        string.Format("{0}: B burns it as spirit ({1}); A sees it burning {2}", ctx, sB, seenBurning));

                    // Baselines are taken right before the kill. Onslaught is pushed into the past
                    // and the last credit is cleared, so the checks after the kill show that this
                    // kill set them.
                    float booms0 = Value("booms");
                    int kills0 = GemRuntime.BurningKills;
                    int news0 = KillNews.HeardCount;
                    Effects.OnslaughtUntil = -100f;
                    XpSources.LastCredited = ZDOID.None;

                    if (byTick)
                    {
                        yield return HmNetCmd("burnlow " + uid, r => sB = r, 15f);
                        // foe != null guards against the object being destroyed while the loop
                        // polls for up to 3 s.
                        for (float t = 0f; t < 3f && foe != null && !foe.IsDead(); t += .25f)
                            yield return W(.25f);
                    }
                    else
                    {
                        var h = new HitData
                        {
                            m_point = foe.GetCenterPoint(),
                            m_dir = dir,
                            m_hitType = HitData.HitType.PlayerHit,
                            m_skill = Skills.SkillType.Swords
                        };
                        // The 50000 blunt damage kills in one blow, so the strike, not the burn,
                        // finishes the foe.
                        h.m_damage.m_blunt = 50000f;
                        h.SetAttacker(p);
                        foe.Damage(h);
                    }
                    yield return W(1.5f);
                    yield return HmNetCmd("burnstate " + uid, r => sB = r, 15f);

                    // Each round must add exactly one burning kill on A, one kill explosion and
                    // one kill note.
                    int credited = GemRuntime.BurningKills - kills0;
                    int expected = 1;
                    Ac(Value("alive") == 0f && Value("booms") - booms0 == 1f,
                        string.Format("{0}: dead at B, B's kill explosions +{1} (expected 1; {2})", ctx, Value("booms") - booms0, sB));
                    Ac(credited == expected,
                        string.Format("{0}: A's board «killed a burning enemy» {1} (expected {2})", ctx, credited, expected));
                    Ac(XpSources.LastCredited == id && XpSources.LastCreditedOwnBlow && Effects.Onslaught,
                        string.Format("{0}: A credited with the kill {1} (own {2}), tree on kill row (Onslaught) {3}", ctx,
                            XpSources.LastCredited == id, XpSources.LastCreditedOwnBlow, Effects.Onslaught));
                    Ac(KillNews.HeardCount - news0 == 1,
                        string.Format("{0}: kill notes heard at A {1} (expected one), corpse gone before the note {2}", ctx,
                            KillNews.HeardCount - news0, KillNews.Gone));
                }
            }
            finally
            {
                // The finally block removes the build and resets A even when the round ends early.
                // That includes the yield break when no peer answered.
                Rows(Array.Empty<Mod>());
                Clear(p);
            }

            // B is told to finish only if it ever answered.
            if (hmNetPeer != 0)
                yield return HmNetCmd("done", _ => { }, 10f);
            Line("  netpaleburn: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
