/*
 * Runs a staged in-game self test as a hand-written enumerator. Each MoveNext call runs one step,
 * stores the next step number in vmz and the value to hand out as Current in vna, and returns true
 * until the last step returns false. The steps run in order: soaking a training dummy in the open
 * and under a roof, a roof over the player, movement-gated cost reductions measured while
 * Character.GetVelocity carries a Harmony postfix, the flight of a fireball prefab, and a healing
 * aura on the gem board. Helper methods end each polling loop and either repeat a state or open
 * the next group. Fields such as vno, vnf and vnm hold different values in different groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class bjq : IEnumerator<object>, IDisposable, IEnumerator
    {
        bool IEnumerator.MoveNext()
        {
            // Each case first sets vmz to -1, so a step that throws leaves a state the default
            // branch ends. Every case then sets the next state before returning.
            switch (vmz)
            {
                default:
                    return false;
                case 0:
                    vmz = -1;
                    // Later steps reach the player only through vnb.p.
                    vnb.p = p;
                    ErrStart();
                    // Resets the failure count that the summary in state 19 reports.
                    fxBad = 0;
                    Clear(vnb.p);
                    Rows(Array.Empty<Mod>());
                    vnb.p.SetGodMode(true);
                    // Whatever ToArena returns is handed out as Current before state 1 runs.
                    vna = ToArena(vnb.p);
                    vmz = 1;
                    return true;
                case 1:
                    vmz = -1;
                    NoMobs(vnb.p.transform.position);
                    vna = W(0.3f);
                    vmz = 2;
                    return true;
                case 2:
                    vmz = -1;
                    Dummy.Clear();
                    Line("  " + Dummy.Spawn("piece_TrainingDummy"));
                    vna = W(0.6f);
                    vmz = 3;
                    return true;
                case 3:
                    vmz = -1;
                    // If the spawn failed, one failure is recorded and control jumps straight to
                    // the cost checks, skipping every dummy and roof check.
                    vnd = Character.GetAllCharacters().FirstOrDefault(c => Dummy.Is(c));
                    if (vnd == null)
                    {
                        FixCheck(false, "t2253 a training dummy stands in front");
                        return StartCostChecks();
                    }
                    vne = vnd.GetSEMan();
                    // This result is only logged. The dummy's own body may count as cover in the
                    // game's test, so the pass condition uses AirRain.Reaches instead.
                    Cover.GetCoverForPoint(vnd.GetCenterPoint(), out _, out bool dummyUnderRoof, 0.5f);
                    Line(string.Format("  t2253 the game's roof test on the dummy under the open sky: under a roof = {0} (its own body on the piece layer)", dummyUnderRoof));
                    FixCheck(AirRain.Reaches(vnb.p.GetCenterPoint(), vnd), "t2253 the rain reaches the dummy in the open (its own body is no roof)");
                    // Removing Wet here means the coming soak has to apply it again for the poll
                    // to see it.
                    vne.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    vna = W(0.2f);
                    vmz = 4;
                    return true;
                case 4:
                    vmz = -1;
                    Vector3 offset = vnd.transform.position - vnb.p.transform.position;
                    Vector2 flatOffset = new Vector2(offset.x, offset.z);
                    Line(string.Format("  t2253 the dummy {0} m away, {1} m higher, owned here {2}", Fx2(flatOffset.magnitude), Fx2(offset.y), vnd.m_nview.IsOwner()));
                    // vnf keeps the number of creatures reached by this soak, logged once polling
                    // ends. vng and vno start the poll fresh.
                    vnf = C12Soak(vnb.p);
                    vng = false;
                    vno = 0f;
                    return WaitDummyWet();
                case 5:
                    vmz = -1;
                    // Each poll adds 0.1 to vno, so WaitDummyWet stops polling after 15 rounds.
                    vno += 0.1f;
                    return WaitDummyWet();
                case 6:
                    vmz = -1;
                    // Cover is sampled 0.4 m above the dummy's center, below the roof placed 2.2 m
                    // above that center.
                    Cover.GetCoverForPoint(vnd.GetCenterPoint() + Vector3.up * 0.4f, out _, out vni, 0.5f);
                    vnj = AirRain.Reaches(vnb.p.GetCenterPoint(), vnd);
                    // vnj tests rain arriving from the player's side. vnk tests rain from 5 m
                    // straight above, which the roof should block.
                    vnk = AirRain.Reaches(vnd.GetCenterPoint() + Vector3.up * 5f, vnd);
                    vne.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    vna = W(0.2f);
                    vmz = 7;
                    return true;
                case 7:
                    vmz = -1;
                    // The count is discarded, so vnf still holds the first soak's count.
                    C12Soak(vnb.p);
                    vnl = false;
                    vno = 0f;
                    return WaitRoofWet();
                case 8:
                    vmz = -1;
                    vno += 0.1f;
                    return WaitRoofWet();
                case 9:
                    vmz = -1;
                    Cover.GetCoverForPoint(vnb.p.GetCenterPoint(), out _, out vnn, 0.5f);
                    vnb.p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    vna = W(0.1f);
                    vmz = 10;
                    return true;
                case 10:
                    vmz = -1;
                    // Wet is read right after the self-soak, with no polling.
                    StormLord.SoakSelf(vnb.p);
                    bool riderWet = vnb.p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
                    // The non-short-circuit & evaluates every operand. vnm is null when the roof
                    // over the player could not be placed.
                    FixCheck(vnm != null & vnn & riderWet, string.Format("t2247 the Storm Lord's rider under a roof (game: under a roof {0}) is wet by his own cloud: {1}", vnn, riderWet));
                    vnb.p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    // Drops the player's roof and clears the dummy-group references before the
                    // cost group starts.
                    C12Drop(vnm);
                    vne = null;
                    vnh = null;
                    vnm = null;
                    return StartCostChecks();
                case 11:
                    vmz = -1;
                    // Runs with no rows set, giving the bare flight, bow draw and evasion values
                    // that the state 14 log prints in that order.
                    vnc.bare = fpl(ref vnb, ref vnc);
                    // Three rows gated on movement add 5 + 5 + 12.5 = 22.5% reduced cost, so each
                    // measured cost should be 1 − 0.225 = 0.775 of bare.
                    Rows(new Mod[]
                    {
                        new Mod(Stat.CostPct, -0.05f, false) { Gates = new Gate[] { vnp } },
                        new Mod(Stat.CostPct, -0.05f, false) { Gates = new Gate[] { vnp } },
                        new Mod(Stat.CostPct, -0.125f, false) { Gates = new Gate[] { vnp } }
                    });
                    vna = W(0.6f);
                    vmz = 12;
                    return true;
                case 12:
                    vmz = -1;
                    vnr = fpl(ref vnb, ref vnc);
                    // 70% + 50% = 120% reduction. The gated row still counts because movement is
                    // still faked, and the result should stop at the 85% ceiling, a multiplier of
                    // 0.15.
                    Rows(new Mod[]
                    {
                        new Mod(Stat.CostPct, -0.7f, false) { Form = Form.Inc },
                        new Mod(Stat.CostPct, -0.5f, false) { Form = Form.Inc, Gates = new Gate[] { vnp } }
                    });
                    vna = W(0.6f);
                    vmz = 13;
                    return true;
                case 13:
                    vmz = -1;
                    vns = fpl(ref vnb, ref vnc);
                    // Movement faking is switched off and the postfix removed before the fireball
                    // and aura groups run. UnpatchSelf only removes patches made under this
                    // Harmony id.
                    fxMoving = false;
                    vnq.UnpatchSelf();
                    Rows(Array.Empty<Mod>());
                    vna = W(0.3f);
                    vmz = 14;
                    return true;
                case 14:
                    vmz = -1;
                    Line("  t2250 bare: flight " + Fx2(vnc.bare[0]) + "/s (base " + Fx2(vno) + "), bow draw " + Fx2(vnc.bare[1]) + "/s, evasion " + Fx2(vnc.bare[2]));
                    // All three costs must land within 0.01 of 0.775.
                    FixCheck(Mathf.Abs(fpm(vnr, 0, ref vnc) - 0.775f) < 0.01f && Mathf.Abs(fpm(vnr, 1, ref vnc) - 0.775f) < 0.01f && Mathf.Abs(fpm(vnr, 2, ref vnc) - 0.775f) < 0.01f,
                        "t2250 22.5% reduced cost while moving counts once: flight x" + Fx2(fpm(vnr, 0, ref vnc)) + ", bow draw x" + Fx2(fpm(vnr, 1, ref vnc)) + ", evasion x" + Fx2(fpm(vnr, 2, ref vnc)) + " (expected 0.775 each; the draw took it twice, x0.6)");
                    // vns[0] > 0 also requires the capped flight cost to stay positive.
                    FixCheck(Mathf.Abs(fpm(vns, 0, ref vnc) - 0.15f) < 0.01f && Mathf.Abs(fpm(vns, 1, ref vnc) - 0.15f) < 0.01f && Mathf.Abs(fpm(vns, 2, ref vnc) - 0.15f) < 0.01f && vns[0] > 0f,
                        "t2250 120% of reductions stop at the 85% ceiling: flight x" + Fx2(fpm(vns, 0, ref vnc)) + " (" + Fx2(vns[0]) + "/s), bow draw x" + Fx2(fpm(vns, 1, ref vnc)) + ", evasion x" + Fx2(fpm(vns, 2, ref vnc)) + " (expected 0.15 each; flight went negative and refilled stamina, the draw x0.02)");
                    // The bow is removed only if the inventory still holds it.
                    if (vnc.bow != null && vnb.p.GetInventory().ContainsItem(vnc.bow))
                    {
                        vnb.p.GetInventory().RemoveItem(vnc.bow);
                    }
                    vnc = default(agr);
                    vnq = null;
                    vnr = null;
                    vns = null;
                    // With no ZNetScene the prefab is null, the gravity check fails, and the aura
                    // checks start.
                    GameObject fireballPrefab = ZNetScene.instance?.GetPrefab("PT_SkeletonForm_Fireball");
                    Projectile fireball = fireballPrefab != null ? fireballPrefab.GetComponent<Projectile>() : null;
                    FixCheck(fireball != null && fireball.m_gravity == 0f, "t2258 the mage's fireball does not fall: gravity " + (fireball != null ? Fx2(fireball.m_gravity) : "-") + " (was 4)");
                    if (fireballPrefab == null)
                    {
                        return StartAuraChecks();
                    }
                    // Aims forward and 1.6 units up before normalizing, about 58° above
                    // horizontal, from a point 1.5 m ahead and 2.5 m up.
                    vnt = (vnb.p.transform.forward + Vector3.up * 1.6f).normalized;
                    vnu = vnb.p.transform.position + vnb.p.transform.forward * 1.5f + Vector3.up * 2.5f;
                    vnm = UnityEngine.Object.Instantiate(fireballPrefab, vnu, Quaternion.LookRotation(vnt));
                    Projectile launched = vnm.GetComponent<Projectile>();
                    // vno becomes the launch time, vnv the seconds flown and vnw the last seen
                    // position, which starts at the spawn point.
                    vno = Time.time;
                    vnv = 0f;
                    vnw = vnu;
                    // Launch speed is 12 m/s along vnt.
                    launched.Setup(vnb.p, vnt * 12f, 0f, new HitData(), null, null);
                    vnx = 0f;
                    return FollowFireball();
                case 15:
                    vmz = -1;
                    // vnx sums frame times, so following stops after 0.6 s of frames.
                    vnx += Time.deltaTime;
                    return FollowFireball();
                case 16:
                    {
                        vmz = -1;
                        Gems.GemPlayer.TestSet(Gems.BoardState.Fresh());
                        Gems.GemPlayer.Invalidate();
                        Gems.GemAuras.SchemeChanged();
                        float maxHealth = vnb.p.GetMaxHealth();
                        // Health is dropped to 40% with a fresh board and no aura, so the next 6 s
                        // give a baseline of natural healing.
                        vnb.p.SetHealth(maxHealth * 0.4f);
                        vnv = vnb.p.GetHealth();
                        vna = W(6f);
                        vmz = 17;
                        return true;
                    }
                case 17:
                    vmz = -1;
                    // vno now holds the baseline health gain and vnx the flat regeneration without
                    // the aura.
                    vno = vnb.p.GetHealth() - vnv;
                    vnx = Progress.Current.Stats.Get(Stat.HealthRegenFlat);
                    Gems.GemPlayer.TestSet(AfBoard(new string[] { "renewal-aura" }));
                    Gems.GemPlayer.Invalidate();
                    // The return value is discarded.
                    vnb.p.GetMaxEitr();
                    Gems.GemAuras.SchemeChanged();
                    vnb.p.AddEitr(9999f);
                    vna = W(1.5f);
                    vmz = 18;
                    return true;
                case 18:
                    {
                        vmz = -1;
                        vnz = AfNode("renewal-aura");
                        // voa is the expected heal per second. It stays 0 when the node is
                        // missing, and that fails both later checks.
                        voa = vnz != null ? vnz.Def.P("regen") * Gems.GemAuras.Strength(vnz) : 0f;
                        // The 0.1 s floor keeps the divisions by vob in state 19 bounded.
                        vob = Mathf.Max(0.1f, Tunables.Of("gem.board.aura-pulse"));
                        float maxHealth = vnb.p.GetMaxHealth();
                        vnb.p.SetHealth(maxHealth * 0.4f);
                        voc = vnb.p.GetHealth();
                        vod = Time.time;
                        // vnf now snapshots the aura heal counter. LastBearerHeal is zeroed so the
                        // value read in state 19 comes from this window.
                        vnf = Gems.GemAuras.AuraHeals;
                        Gems.GemAuras.LastBearerHeal = 0f;
                        vna = W(6f);
                        vmz = 19;
                        return true;
                    }
                case 19:
                    {
                        vmz = -1;
                        float healthGain = vnb.p.GetHealth() - voc;
                        float elapsed = Time.time - vod;
                        int heals = Gems.GemAuras.AuraHeals - vnf;
                        float flatRegen = Progress.Current.Stats.Get(Stat.HealthRegenFlat);
                        Line(string.Format("  t2263 Warm Hearth works {0}: {1} heals in {2} s (pulse {3} s), the last on the bearer {4}; without the aura +{5} in 6 s",
                            vnz != null, heals, Fx2(elapsed), Fx2(vob), Fx2(Gems.GemAuras.LastBearerHeal), Fx2(vno)));
                        // Example: with voa 2/s, vob 1 s and 6 s elapsed, at least 5 heals are
                        // needed and the last must be within 0.01 of 2.
                        FixCheck(vnz != null && voa > 0f && heals >= Mathf.FloorToInt(elapsed / vob) - 1 && Mathf.Abs(Gems.GemAuras.LastBearerHeal - voa * vob) < 0.01f,
                            string.Format("t2263 the bearer is healed every pulse: {0} heals of {1} (expected about {2} of {3} = {4}/s x {5} s)",
                                heals, Fx2(Gems.GemAuras.LastBearerHeal), Mathf.FloorToInt(elapsed / vob), Fx2(voa * vob), Fx2(voa), Fx2(vob)));
                        float expectedGain = voa * elapsed;
                        float extraGain = healthGain - vno;
                        // Example: voa 2/s over 6 s expects 12 extra. The gain over baseline must
                        // lie between 8.4 and 15.6 + 2 = 17.6, and flat regeneration must not
                        // change.
                        FixCheck(Mathf.Abs(flatRegen - vnx) < 0.001f && extraGain >= expectedGain * 0.7f && extraGain <= expectedGain * 1.3f + voa * vob,
                            "t2263 no double count: flat regeneration " + Fx2(flatRegen) + " with the aura, " + Fx2(vnx) + " without (expected equal: the aura adds no row), health +" + Fx2(extraGain) + " over the baseline in " + Fx2(elapsed) + " s (expected about " + Fx2(expectedGain) + ")");
                        // Restores the board saved in vny, or a fresh one if none was saved, then
                        // clears the rows and refills health.
                        Gems.GemPlayer.TestSet(vny != null ? Gems.BoardState.Parse(vny) : Gems.BoardState.Fresh());
                        Gems.GemPlayer.Invalidate();
                        Gems.GemAuras.SchemeChanged();
                        Rows(Array.Empty<Mod>());
                        vnb.p.SetHealth(vnb.p.GetMaxHealth());
                        vny = null;
                        vnz = null;
                        // The failure count decides between OK and the number of failures. ErrStop
                        // ends the error capture started in state 0.
                        Line("  combat1112: " + (fxBad == 0 ? "OK" : fxBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
                        return false;
                    }
            }
        }

        /// <summary>Waits up to 1.5 s for the dummy in the open to get wet, then checks it and puts a roof over it.</summary>
        private bool WaitDummyWet()
        {
            // After 1.5 s of counted polls, the check runs even if the dummy is still dry and
            // records a failure.
            if (vno < 1.5f)
            {
                vng = DamageNet.Has(vnd, SEMan.s_statusEffectWet);
                if (!vng)
                {
                    // This poll hands out W(0.1f) and returns to state 5, which adds 0.1 to vno.
                    vna = W(0.1f);
                    vmz = 5;
                    return true;
                }
            }
            string plate = Dummy.States(vnd);
            Line(string.Format("  t2253 the soak reached {0} creature(s)", vnf));
            // Passing also needs the dummy's plate text to be non-empty.
            FixCheck(vng && plate.Length > 0, string.Format("t2253 a cloud's soak wets the training dummy: wet {0}, its plate reads «{1}»", vng, plate));
            // vnh is null if the roof could not be placed, and that fails both roof checks.
            vnh = C12Piece("wood_roof", vnd.GetCenterPoint() + Vector3.up * 2.2f);
            vna = W(0.3f);
            vmz = 6;
            return true;
        }

        /// <summary>Waits up to 1.5 s for the roofed dummy to get wet, then checks it and puts a roof over the player.</summary>
        private bool WaitRoofWet()
        {
            if (vno < 1.5f)
            {
                vnl = DamageNet.Has(vnd, SEMan.s_statusEffectWet);
                if (!vnl)
                {
                    vna = W(0.1f);
                    vmz = 8;
                    return true;
                }
            }
            // All four parts must hold: a roof exists, the game reports cover, rain from the side
            // reaches the dummy, and the dummy got wet.
            FixCheck(vnh != null & vni & vnj & vnl, string.Format("t2247 a roof over the target (game: under a roof {0}): the rain beside it reaches it {1}, soaks it {2}", vni, vnj, vnl));
            FixCheck(vnh != null && !vnk, string.Format("t2247 a floor between the rain and the target keeps it off: reaches {0} (expected False)", vnk));
            C12Drop(vnh);
            // The roof goes 2.6 m above the player's feet for the self-soak check in state 10.
            vnm = C12Piece("wood_roof", vnb.p.transform.position + Vector3.up * 2.6f);
            vna = W(0.3f);
            vmz = 9;
            return true;
        }

        /// <summary>Clears the dummy and prepares the movement cost checks with a patched velocity.</summary>
        private bool StartCostChecks()
        {
            Dummy.Clear();
            vnd = null;
            // vnp is the single gate shared by every movement-gated row in states 11 and 12.
            vnp = new Gate(Condition.Moving, 0f);
            vnq = new Harmony("pov.selftest.combat1112");
            // fxMoving is set before patching and cleared in state 13 just before unpatching.
            fxMoving = true;
            try
            {
                // A failed patch is only logged. The measurements still run, and the gated rows
                // may then not apply, so the cost checks fail.
                vnq.Patch(AccessTools.Method(typeof(Character), "GetVelocity"), postfix: new HarmonyMethod(typeof(SelfTest), "FxVelocity"));
            }
            catch (Exception ex)
            {
                Line("  ! velocity patch: " + ex.Message);
            }
            vnc.bow = GiveRaw(vnb.p, "Bow");
            // vno holds the base levitation stamina, at least 0.1, and is printed as the flight
            // base in state 14.
            vno = Mathf.Max(0.1f, Plugin.LevitateStamina.Value);
            Rows(Array.Empty<Mod>());
            vna = W(0.6f);
            vmz = 11;
            return true;
        }

        /// <summary>Follows the fireball for 0.6 s, then checks how far it left its aimed line.</summary>
        private bool FollowFireball()
        {
            // Unity's overloaded null test makes a destroyed projectile end the following. Setting
            // vna to null hands out null as Current between samples.
            if (vnx < 0.6f && vnm != null)
            {
                vnw = vnm.transform.position;
                vnv = Time.time - vno;
                vna = null;
                vmz = 15;
                return true;
            }
            Vector3 travel = vnw - vnu;
            // Splits the travel into its part along the aim and its distance from the aimed line.
            float along = Vector3.Dot(travel, vnt);
            float offLine = (travel - vnt * along).magnitude;
            // 2t² is ½·4·t², the drop a gravity of 4 gives in t seconds. At t = 0.6 that is 0.72
            // m, so offLine must stay under 0.18 m plus LumClipMax. The fireball must also have
            // been seen for at least 0.2 s.
            float oldFall = 2f * vnv * vnv;
            FixCheck(vnv >= 0.2f && offLine < 0.25f * oldFall + LumClipMax,
                "t2258 a fireball flies where it was aimed: after " + Fx2(vnv) + " s off the line " + Fx2(offLine) + " m (with the old fall it would be " + Fx2(oldFall) + " m)");
            C12Drop(vnm);
            vnm = null;
            return StartAuraChecks();
        }

        /// <summary>Keeps the current board and gives the player room for the aura checks.</summary>
        private bool StartAuraChecks()
        {
            // The raw board is kept so state 19 can restore it.
            vny = Gems.GemPlayer.Raw;
            vnb.p.ClearFood();
            // These rows stay in place until state 19 clears them.
            Rows(new Mod[]
            {
                new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.SkillBoard } },
                new Mod(Stat.MaxEitrFlat, 3000f, false),
                new Mod(Stat.MaxHealthFlat, 3000f, false)
            });
            vna = W(0.5f);
            vmz = 16;
            return true;
        }

        object IEnumerator<object>.Current
        {
            get
            {
                return vna;
            }
        }

        void IEnumerator.Reset()
        {
            // Resetting is not supported. A new instance is needed for each run.
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            get
            {
                return vna;
            }
        }
    }

    private sealed partial class bjs : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Holds the state number passed to the constructor. Dispose sets it to -2.
        /// </summary>
        private int vov;
        private object vow;
        public Player p;
        private agt vox;
        private agu voy;
        private Vector3 voz;
        private float vpa;
        private Mod vpb;
        private (string, bool, bool)[] vpc;
        private int vpd;
        private string vpe;
        private bool vpf;
        private bool vpg;
        private ItemDrop.ItemData vph;
        private bool vpi;
        private bool vpj;
        private ItemDrop.ItemData vpk;
        private string vpl;
        private Vector3 vpm;
        private Character vpn;
        private Character vpo;
        private List<Character> vpp;

        public bjs(int state)
        {
            vov = state;
        }

        /// <summary>
        /// Drops the references to items, characters, lists and strings, and sets the state to -2,
        /// outside the numbered states.
        /// </summary>
        void IDisposable.Dispose()
        {
            vox = null;
            voy = null;
            vpb = default(Mod);
            vpc = null;
            vpe = null;
            vph = null;
            vpk = null;
            vpl = null;
            vpn = null;
            vpo = null;
            vpp = null;
            vov = -2;
        }
    }
}
