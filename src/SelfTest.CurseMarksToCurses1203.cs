/*
 * Two coroutine steps of the in-game self-test check curses on live greydwarfs in the arena and on
 * the player. Each step calls ErrStart, zeroes acBad, records every check through Ac or AcRatio,
 * and ends by writing one summary line with the fail count and what ErrStop returns. The first
 * step waits fixed times while curse marks and aura signs appear and vanish. It saves the board
 * and the rune-aura hidden flag first and restores them in a finally block. The second step curses
 * one greydwarf, leaves a twin at the mirrored spot uncursed, treats both alike and compares the
 * results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Gems;
using Random = System.Random;

namespace PassiveTree;

public static partial class SelfTest
{
    // -----------------------------------------------------------------------------------------
    // Curses: the marks over the cursed and the player, the aura signs, and the effects of
    // Broken Seals, Bared Soul, Rotten Blood, Broken Will, Bared Steel, Norns' Fetters,
    // Trembling Bones and Shattered Mail, each measured against an uncursed twin.
    // -----------------------------------------------------------------------------------------

    private static IEnumerator CurseMarksStep(Player p)
    {
        ErrStart();
        acBad = 0;
        // THE SIGNS: every gem's own curse mark over one greydwarf; a second candidate's mark
        // of a repeated family shares one sign; a replaced mark takes the stale ones with it.
        SelfTest.Clear(p);
        yield return SelfTest.ToArena(p);
        Character _cursedgb = GbFoe(p, 4f, 0f);
        // The player's ID is the curse candidate. The ID one above it stands for a second
        // candidate, so one greydwarf can carry curses from two sources.
        long _curseCandidateId = p.GetPlayerID();
        // These saved values are restored in the finally block whether the checks pass, fail or
        // stop early.
        string _curseTrueBoard = GemPlayer.Raw;
        bool _curseRuneSignHidden = GemLooks.IsHidden("rune-aura");
        try
        {
            if (_cursedgb == null) { SelfTest.Ac(false, "no target for curse marks"); SelfTest.Line("  cursemarks: " + SelfTest.acBad + " FAIL(s); errors: " + SelfTest.ErrStop()); yield break; }
            // Only gems with a MarkEffect draw a mark, so their count is the number of marks the
            // check after the wait must find.
            string[] _gemCurses = GemCatalog.All.Where(g => g.MarkEffect != null).Select(g => g.Key).ToArray();
            foreach (string _k in _gemCurses)
                PassiveTree.Gems.Curses.TestStore(_cursedgb, _curseCandidateId, _k, 0.15f, SelfTest.GbClear);
            // The second candidate's curse-elements adds no mark of its own, so the count still
            // equals the number of gem curses.
            PassiveTree.Gems.Curses.TestStore(_cursedgb, _curseCandidateId + 1L, "curse-elements", 0.12f, SelfTest.GbClear);
            yield return SelfTest.W(0.8f);
            SelfTest.Ac(CurseMarkCount(_cursedgb) == _gemCurses.Length,
                "all gem curse sprites visible; repeated family shares one mark");
            _cursedgb.m_nview.GetZDO().Set("pt.curse", "");
            // This curse has a 1.5 s life. It is checked once 0.6 s later and again after another
            // 1.6 s, 2.2 s in all. By then it has run out, and no one has written to the ZDO in
            // between.
            PassiveTree.Gems.Curses.TestStore(_cursedgb, _curseCandidateId, "curse-time", 0.2f, 1.5f);
            yield return SelfTest.W(0.6f);
            SelfTest.Ac(CurseMarkCount(_cursedgb) == 1, "replacement removes stale marks");
            yield return SelfTest.W(1.6f);
            SelfTest.Ac(CurseMarkCount(_cursedgb) == 0, "expired mark disappears without a ZDO write");

            // A curse taken by the player. Its mark is looked for at 0.8 s and must be gone 2.2 s
            // later, 3 s in all.
            RarityMods3.ForPacks.TakeGaze("thunder", 2f, 0.15f);
            yield return SelfTest.W(0.8f);
            SelfTest.Ac(CurseMarkCount(p) == 1, "Hexeye curse shown over the player");
            yield return SelfTest.W(2.2f);
            SelfTest.Ac(CurseMarkCount(p) == 0, "expired enemy curse disappears");

            // THE AURA SIGNS: Circle of Gifts stays dormant without its support; every sign
            // draws both ground layers; hiding one gem's sign leaves its neighbour.
            SelfTest.Rows(new Mod(Stat.CapacityFlat, 100f) { Form = Form.Flat,
                Overs = new[] { Subject.SkillBoard } }, new Mod(Stat.MaxEitrFlat, 3000f));
            // The hidden flag is cleared first so that the rune-aura sign can be drawn. The saved
            // value comes back in the finally block.
            GemLooks.SetHidden("rune-aura", false);
            SelfTest.ShowAuras(new[] { "activate-aura" }, p);
            yield return SelfTest.W(1.4f);
            // With activate-aura shown on its own, no sign object by that name may exist.
            SelfTest.Ac(GameObject.Find("PT_AuraSign_activate-aura") == null,
                "unsupported Circle of Gifts stays dormant");
            foreach (string _s in new[] { "rune-aura", "renewal-aura", "endurance-aura",
                "activate-aura", "aura-murder" })
            {
                // activate-aura is shown with "wide" beside it, so it has its support and can draw
                // a sign.
                SelfTest.ShowAuras(_s == "activate-aura" ? new[] { _s, "wide" } : new[] { _s }, p);
                yield return SelfTest.W(1.4f);
                GameObject _sign = GameObject.Find("PT_AuraSign_" + _s);
                // Exactly two MeshRenderers must sit under the sign: one for each ground layer.
                SelfTest.Ac(_sign != null && _sign.GetComponentsInChildren<MeshRenderer>().Length == 2,
                    _s + " draws both ground layers");
            }
            SelfTest.ShowAuras(new[] { "rune-aura", "renewal-aura" }, p);
            yield return SelfTest.W(SelfTest.ArenaFlat);

            // Only rune-aura is hidden. The check then needs its sign gone while renewal-aura's
            // stays.
            GemLooks.SetHidden("rune-aura", true);
            yield return SelfTest.W(1.1f);
            SelfTest.Ac(GameObject.Find("PT_AuraSign_rune-aura") == null &&
                        GameObject.Find("PT_AuraSign_renewal-aura") != null,
                "hiding one gem preserves the neighbouring sign");
        }
        finally
        {
            GemLooks.SetHidden("rune-aura", _curseRuneSignHidden);
            // If no board was saved, a fresh one takes its place. Invalidate and SchemeChanged
            // then make the restored board take effect.
            GemPlayer.TestSet(_curseTrueBoard != null ? BoardState.Parse(_curseTrueBoard) : BoardState.Fresh());
            GemPlayer.Invalidate();
            GemAuras.SchemeChanged();
            if (_cursedgb != null) SelfTest.GbKill(_cursedgb);
            // Rows() is called with no arguments here, after the Rows call made earlier in this
            // step.
            SelfTest.Rows();
        }
        SelfTest.Line("  cursemarks: " + SelfTest.acBad + " FAIL(s); errors: " + SelfTest.ErrStop());
    }

    private static IEnumerator Curses1203Step(Player p)
    {
        ErrStart(); acBad = 0;
        yield return SelfTest.ToArena(p);
        SelfTest.Clear(p);
        SelfTest.Rows(new Mod(Stat.CritNoBonus, 1f));
        yield return SelfTest.W(ArenaBumpsMax);
        // The player's facing is flattened onto the ground and normalised. It then serves as the
        // direction of every hit in this step.
        Vector3 _fwd = ((Component)p).transform.forward; _fwd.y = 0f; _fwd.Normalize();
        long _cid = p.GetPlayerID();
        // Both greydwarfs stand 4 units ahead, 1.5 to either side. _a is the one cursed; _t stays
        // uncursed as the twin.
        Character _a = GbFoe(p, 4f, -1.5f), _t = GbFoe(p, 4f, 1.5f);
        yield return SelfTest.W(0.6f);
        // An early exit still writes the summary line, so the step always reports.
        if (_a == null || _t == null) { Ac(false, "no greydwarfs"); GbKill(_a, _t); Rows(); Line("  curses1203: " + acBad + " FAIL(s); errors: " + SelfTest.ErrStop()); yield break; }

        // Each curse stores its own value on the cursed greydwarf only.
        PassiveTree.Gems.Curses.TestStore(_a, _cid, "curse-elements", -0.3f, 60f);
        // All three resistance curses go on _a only. The first check confirms the twin reads 0.
        PassiveTree.Gems.Curses.TestStore(_a, _cid, "curse-spirit", -0.3f, 60f);
        PassiveTree.Gems.Curses.TestStore(_a, _cid, "curse-poison", -0.3f, 60f);
        yield return SelfTest.W(ArenaBumpsMax);

        // CURSE OF THE BROKEN SEALS: lightning on a plain, a resistant and an immune target.
        SelfTest.Ac(Mathf.Abs(PassiveTree.Gems.Curses.Of(_a, "curse-elements") + ArenaBumpsMax) < 0.01f
                 && PassiveTree.Gems.Curses.Of(_t, "curse-elements") == 0f,
            $"Broken Seals stored: {PassiveTree.Gems.Curses.Of(_a, "curse-elements"):0.##} " +
            $"on the cursed, {PassiveTree.Gems.Curses.Of(_t, "curse-elements"):0.##} on the twin");
        float _la_ = 0f; float _lb_ = 0f;

        // HitBoth delivers the same damage and modifier to both greydwarfs. Its callback hands
        // back what each took, cursed first, into _la_ and _lb_.
        yield return HitBoth(p, _fwd, _a, _t, new HitData.DamageTypes { m_lightning = 100f },
            HitData.DamageModifier.Normal, (u, v) => { _la_ = u; _lb_ = v; }, 0.4f);
        AcRatio("Broken Seals, plain target, lightning", _la_, _lb_, 1.3f, 0.06f);
        yield return HitBoth(p, _fwd, _a, _t, new HitData.DamageTypes { m_lightning = 100f },
            HitData.DamageModifier.Resistant, (u, v) => { _la_ = u; _lb_ = v; }, 0.4f);
        // 1.6 matches 30 points taken off a 50% resistance. From 100 lightning the twin takes 50
        // and the cursed takes 80, and 80 / 50 = 1.6.
        AcRatio("Broken Seals, resistant target (50%), lightning", _la_, _lb_, 1.6f, 0.08f);
        yield return HitBoth(p, _fwd, _a, _t, new HitData.DamageTypes { m_lightning = 100f },
            HitData.DamageModifier.Immune, (u, v) => { _la_ = u; _lb_ = v; }, 0.4f);
        // Against an immune target both must take under 0.5, so the curse must not break immunity.
        SelfTest.Ac(_la_ < 0.5f && _lb_ < 0.5f, $"Broken Seals, immune target: cursed took {_la_:0.#}, twin {_lb_:0.#} (immunity stays)");

        // CURSE OF THE BARED SOUL: spirit on a weak and a resistant target.
        yield return HitBoth(p, _fwd, _a, _t, new HitData.DamageTypes { m_spirit = 100f },
            HitData.DamageModifier.Weak, (u, v) => { _la_ = u; _lb_ = v; }, 0.4f);
        AcRatio("Bared Soul, weak target (-50%), spirit", _la_, _lb_, ArenaFlat, 0.06f);
        yield return HitBoth(p, _fwd, _a, _t, new HitData.DamageTypes { m_spirit = 100f },
            HitData.DamageModifier.Resistant, (u, v) => { _la_ = u; _lb_ = v; }, 0.4f);
        AcRatio("Bared Soul, resistant target (50%), spirit", _la_, _lb_, 1.6f, 0.08f);
        // Rotten Blood: 60 poison on a resistant target, measured over its ticks.
        yield return HitBoth(p, _fwd, _a, _t, new HitData.DamageTypes { m_poison = 60f },
            HitData.DamageModifier.Resistant, (u, v) => { _la_ = u; _lb_ = v; }, 14f);
        // The 14 s wait lets the poison ticks land. The wider tolerance of 0.2 allows for tick
        // timing.
        AcRatio("Rotten Blood, resistant target (50%), poison over its ticks", _la_, _lb_, 1.6f, 0.2f);

        // BROKEN WILL: the cursed one's spirit blow against a third greydwarf, over the twin's.
        Character _cgb = GbFoe(p, 7f, 0f);
        yield return SelfTest.W(0.6f);
        if (_cgb != null)
        {
            // curse-enfeeble is added to _a, so the blow it deals is weakened rather than the
            // damage it takes.
            PassiveTree.Gems.Curses.TestStore(_a, _cid, "curse-enfeeble", ArenaBumpsMax, 60f);
            yield return W(ArenaBumpsMax);
            float[] _blows = new float[2]; int _bi = 0;
            foreach (Character _attacker in new[] { _a, _t })
            {
                HitData _hit = new HitData
                {
                    m_point = _cgb.GetCenterPoint(),
                    m_dir = _fwd,
                    m_damage = new HitData.DamageTypes { m_spirit = 100f }
                };
                _hit.SetAttacker(_attacker);
                _cgb.Damage(_hit);
                // The spirit value is read back from the HitData after Damage, so it holds
                // whatever Damage left on the hit, not the 100 put in.
                _blows[_bi++] = _hit.m_damage.m_spirit;
                yield return W(ArenaBumpsMax);
            }
            // The cursed attacker's blow is expected at 0.7 of the twin's against the same third
            // greydwarf.
            AcRatio("Broken Will: the cursed one's blow over the twin's", _blows[0], _blows[1], 0.7f, LumClipMax);
        }
        else { Ac(false, "no third greydwarf for Broken Will"); }

        // BARED STEEL: a quarter of the armour off against a blunt hit.
        PassiveTree.Gems.Curses.TestStore(_a, _cid, "curse-armour", 0.25f, 60f);
        yield return W(ArenaBumpsMax);
        float _armour = _a.GetBodyArmor();
        yield return HitBoth(p, _fwd, _a, _t, new HitData.DamageTypes { m_blunt = 40f },
            HitData.DamageModifier.Normal, (u, v) => { _la_ = u; _lb_ = v; }, 0.4f);
        // The curse only changes damage when the target has armour. With none, both must take the
        // same within 1.
        if (_armour > 0f)
            Ac(_la_ > _lb_ + 0.05f,
                $"Bared Steel: armour {_armour:0.#} (a quarter of it off: {_armour * 0.25f:0.##}), blunt 40 - cursed took {_la_:0.##}, twin {_lb_:0.##}");
        else
            Ac(Mathf.Abs(_la_ - _lb_) < 1f,
                $"Bared Steel: the greydwarf has no armour ({_armour:0.#}) - the same damage, {_la_:0.#} and {_lb_:0.#}");

        // NORNS' FETTERS: movement and animation slowed to 0.8.
        PassiveTree.Gems.Curses.TestStore(_a, _cid, "curse-time", 0.2f, 60f);
        yield return W(0.8f);
        float _speedA = 1f;
        float _speedT = 1f;
        // Both speeds start at 1 and go through the same status-effect speed mods. The cursed
        // result must be 0.8 times the twin's.
        _a.GetSEMan().ApplyStatusEffectSpeedMods(ref _speedA, Vector3.zero);
        _t.GetSEMan().ApplyStatusEffectSpeedMods(ref _speedT, Vector3.zero);
        // The Animator is read from a private field through Traverse. A null result fails the
        // check.
        Animator _anim = Traverse.Create(_a.m_zanim).Field("m_animator").GetValue<Animator>();
        Ac(Mathf.Abs(_speedA - 0.8f * _speedT) < LumClipMax && _anim != null && Mathf.Abs(_anim.speed - 0.8f) < LumClipMax,
            $"Norns' Fetters: speed {_speedA:0.##} vs twin {_speedT:0.##}, animation {(_anim != null ? _anim.speed : -1f):0.##} (want 0.8)");

        // TREMBLING BONES: stagger build-up on each victim's own stat.
        PassiveTree.Gems.Curses.TestStore(_a, _cid, "curse-stagger", ArenaBumpsMax, 60f);
        yield return W(ArenaBumpsMax);
        MethodInfo _addStagger = AccessTools.Method(typeof(Character), "AddStaggerDamage");
        FieldInfo _staggerField = AccessTools.Field(typeof(Character), "m_staggerDamage");
        float[] _br = new float[2]; int _bri = 0;
        foreach (Character _v in new[] { _a, _t })
        {
            // Stagger is zeroed on each victim before the call, so earlier hits in this step
            // cannot skew the build-up.
            _staggerField.SetValue(_v, 0f);
            // AddStaggerDamage is invoked through reflection with 5 stagger, the hit direction and
            // null as its third argument.
            _addStagger.Invoke(_v, new object[] { 5.0f, _fwd, null });
            _br[_bri++] = (float)_staggerField.GetValue(_v);
        }
        AcRatio("Trembling Bones: stagger build-up", _br[0], _br[1], 1.3f, 0.03f);

        // SHATTERED MAIL: break taken.
        PassiveTree.Gems.Curses.TestStore(_a, _cid, "curse-break", ArenaBumpsMax, 60f);
        yield return W(ArenaBumpsMax);
        // The cursed one must show 1.3 within 0.01, and the twin exactly 1.
        SelfTest.Ac(Mathf.Abs(PassiveTree.Gems.Curses.BreakTaken(_a) - 1.3f)
                 < 0.01f && PassiveTree.Gems.Curses.BreakTaken(_t) == 1f,
            $"Shattered Mail: break taken x{PassiveTree.Gems.Curses.BreakTaken(_a):0.##}, twin x{PassiveTree.Gems.Curses.BreakTaken(_t):0.##}");
        // Unlike the first step, there is no finally block here. The three greydwarfs are removed
        // and Rows() is called here, or on the early exit when a greydwarf fails to spawn.
        GbKill(_a, _t, _cgb); Rows();

        Line("  curses1203: " + acBad + " FAIL(s); errors: " + SelfTest.ErrStop());
    }

}
