using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // C1027 probes Character.Damage with a prefix that runs after every other prefix.
        private static Harmony C1027Probe(string id)
        {
            var h = new Harmony(id);
            h.Patch(AccessTools.Method(typeof(Character), "Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1027Damage)) { priority = Priority.Last });
            return h;
        }

        private static IEnumerator C1027Sledge(Player p)
        {
            Clear(p);
            var noCrit = new Mod(Stat.CritNoBonus, 1, false);
            var sledge = GiveRaw(p, "SledgeIron");
            if (sledge == null)
            {
                C1027(false, "no SledgeIron");
                yield break;
            }
            yield return Wield(p, sledge, 4f);
            Character target = C1027Dummy(p, 2);
            try
            {
                // Rows are applied only inside try, after wielding, so the finally block always
                // clears them.
                Rows(noCrit);
                yield return W(0.3f);
                Attack a = sledge.m_shared.m_attack;
                C1027(Slams.IsSlam(a),
                    $"sledge primary is a slam: {a?.m_attackType} {a?.m_attackAnimation}");
                var folded = new HitData.DamageTypes { m_blunt = 20, m_slash = 10, m_fire = 8 };
                Slams.Fold(ref folded, null);
                // The fold moves half of the slash into blunt and leaves the rest alone, so 20 +
                // 10 × 0.5 gives blunt 25, slash 0, and fire stays at 8.
                C1027(Mathf.Abs(folded.m_blunt - 25) < 0.01f && folded.m_slash == 0 && Mathf.Abs(folded.m_fire - 8) < 0.01f,
                    $"the same fold on any slam: blunt 20 + slash 10 + fire 8 -> blunt {folded.m_blunt:0.##}, " +
                    $"slash {folded.m_slash:0.##}, fire {folded.m_fire:0.##} (expected 25 / 0 / 8)");
                var sledgeDamage = sledge.m_shared.m_damages;
                var sledgeHit = C1027Build(p, sledge, target, true, sledgeDamage);
                C1027(sledgeHit.m_damage.m_blunt > 0 && sledgeHit.m_damage.m_slash == 0 && sledgeHit.m_damage.m_pierce == 0,
                    $"sledge slam hit keeps its blunt: blunt {sledgeHit.m_damage.m_blunt:0.##} from native " +
                    $"{sledgeDamage.m_blunt:0.##}");
                if (target != null)
                {
                    Face(p, target);
                    float hp = target.GetHealth();
                    // The extra stamina stops the live swing from being refused for lack of
                    // stamina.
                    p.AddStamina(999);
                    bool started = p.StartAttack(null, false);
                    // This gives the swing time to land before health is compared.
                    yield return W(3);
                    C1027(started && target.GetHealth() < hp,
                        $"live sledge slam: started {started}, HP {hp:0}->{target.GetHealth():0}");
                }
            }
            finally
            {
                // This cleanup runs when the iterator finishes or is disposed, so the dummy never
                // outlives the test.
                if (target != null)
                    ZNetScene.instance.Destroy(target.gameObject);
                Clear(p);
                Rows();
            }
        }

        // C1027 effect cooldown reaches the two periodic sources in one source-level family: Barbed
        // Carapace's weapon-contact telemetry and Bomb Drop's next-drop timer.
        private static IEnumerator C1027Cooldown(Player p)
        {
            Clear(p);
            Rows();
            yield return W(0.3f);
            float none = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -0.45f, false));
            yield return W(0.3f);
            float short45 = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -0.9f, false));
            yield return W(0.3f);
            float floored = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -0.45f, false), new Mod(Stat.CooldownRecoveryPct, 0.5f, false));
            yield return W(0.3f);
            float summed = Cooldowns.Of(1f, Subject.PassiveEffect);
            C1027(Mathf.Abs(none - 1f) < 0.001f,
                $"no rows: 1 s stays {none:0.###} s");
            // A cooldown reduction acts as added recovery rather than a cut in time, so -45% gives
            // 1 / 1.45 ≈ 0.690 s and not 0.55 s.
            C1027(Mathf.Abs(short45 - 1f / 1.45f) < 0.01f,
                $"-45% skill cooldown = +45% recovery: 1 s -> {short45:0.###} s (expected {1f / 1.45f:0.###})");
            // Under the same rule -90% gives 1 / 1.9 ≈ 0.526 s, where a plain cut would give 0.1
            // s.
            C1027(Mathf.Abs(floored - 1f / 1.9f) < 0.01f,
                $"-90% skill cooldown never nears zero: {floored:0.###} s (expected {1f / 1.9f:0.###})");
            // Cooldown reduction and recovery add into one divisor, so 1 + 0.45 + 0.5 = 1.95 and 1
            // s becomes ≈ 0.513 s.
            C1027(Mathf.Abs(summed - 1f / 1.95f) < 0.01f,
                $"-45% skill cooldown and +50% recovery sum: {summed:0.###} s (expected {1f / 1.95f:0.###})");
            // The rows set before the last wait are still in force here, which is why the expected
            // divisor is 1.95, floored at 0.2 s.
            float bomb = BombDrop.Interval(Progress.Current.Stats);
            C1027(Mathf.Abs(bomb - Mathf.Max(0.2f, BombDrop.BaseInterval / 1.95f)) < 0.01f,
                $"bomb drop interval reads it once: {bomb:0.###} s of base {BombDrop.BaseInterval:0.##}");

            // Barbed Carapace bounds weapon contacts by the interval. Measure the same greydwarf sweep
            // at normal recovery and at -45% skill cooldown.
            Vector3 fwd = p.transform.forward;
            // Index 0 holds normal recovery and index 1 holds -45% skill cooldown.
            int[] counts = new int[2];
            float[] intervals = new float[2];
            for (int k = 0; k < 2; k++)
            {
                var rows = new List<Mod>
                {
                    new Mod(Stat.ThornsContact, 1, false),
                    new Mod(Stat.Thorns, 5, false) { Form = Form.Flat }
                };
                if (k == 1) rows.Add(new Mod(Stat.CooldownPct, -0.45f, false));
                Rows(rows.ToArray());
                yield return W(0.4f);
                Character t = RcSpawn("Greydwarf", p.transform.position + fwd * 0.9f, -fwd);
                if (t == null) { C1027(false, "no greydwarf"); yield break; }
                // The large health pool keeps the greydwarf alive through every thorns tick of the
                // sweep.
                t.SetMaxHealth(100000);
                t.SetHealth(100000);
                Calm(new List<Character> { t });
                yield return W(0.3f);
                // This places the greydwarf just past touching distance, at the two radii plus
                // 0.1, so it stays in contact.
                RcPut(t, p.transform.position + fwd * (p.GetRadius() + t.GetRadius() + 0.1f));
                int ticks0 = ContactThorns.Ticks;
                // This is 45 steps of 0.1 s, which is the 4.5 s window used in the bound below.
                for (float s = 0f; s < 4.5f; s += 0.1f)
                {
                    // The creature is re-placed every 0.1 s so that pushback cannot break contact
                    // during the sweep.
                    RcPut(t, p.transform.position + fwd * (p.GetRadius() + t.GetRadius() + 0.1f));
                    yield return W(0.1f);
                }
                counts[k] = ContactThorns.Ticks - ticks0;
                intervals[k] = ContactThorns.LastInterval;
                ZNetScene.instance.Destroy(t.gameObject);
                yield return W(ArenaFlat);
            }
            float barbed = Tunables.Of("thorns.contact-interval");
            C1027(Mathf.Abs(intervals[0] - barbed) < 0.01f
                && Mathf.Abs(intervals[1] - barbed / 1.45f) < 0.01f,
                $"Barbed Carapace gating interval: {intervals[0]:0.###} s without, {intervals[1]:0.###} s " +
                $"with -45% skill cooldown (expected {barbed:0.##} / {barbed / 1.45f:0.###})");
            // With interval I, a 4.5 s sweep allows at most ceil(4.5 / I) + 1 ticks; the +1 leaves
            // room for a tick at each end of the window.
            C1027(counts[0] > 0 && counts[1] > counts[0]
                && counts[0] <= Mathf.CeilToInt(4.5f / barbed) + 1
                && counts[1] <= Mathf.CeilToInt(4.5f / (barbed / 1.45f)) + 1,
                $"Barbed Carapace contact thorns in 4.5 s: {counts[0]} without, {counts[1]} with -45% " +
                $"(bounded by the interval: at most {Mathf.CeilToInt(4.5f / barbed) + 1} / {Mathf.CeilToInt(4.5f / (barbed / 1.45f)) + 1})");
            Rows();
        }

        // C1027 minion damage reaches a planted root: its hit carries the staff's power, and +100%
        // minion damage doubles it.
        private static IEnumerator C1027Root(Player p)
        {
            Clear(p);
            Rows();
            yield return W(0.3f);
            Vector3 fwd = p.transform.forward;
            Character root = RcSpawn("staff_greenroots_tentaroot", p.transform.position + fwd * 3f, -fwd);
            Character target = RcSpawn("Greydwarf", p.transform.position + fwd * 5f, fwd);
            if (root == null || target == null)
            {
                C1027(false, "root or target not spawned");
                // Whichever of the two did spawn is destroyed before leaving, so a half spawn
                // leaves nothing behind.
                if (root != null) ZNetScene.instance.Destroy(root.gameObject);
                if (target != null) ZNetScene.instance.Destroy(target.gameObject);
                yield break;
            }
            target.SetMaxHealth(100000);
            target.SetHealth(100000);
            Calm(new List<Character> { target });
            // Stamp the root the way a planting does, timed from now.
            if (root.gameObject.GetComponent<MinionLife>() == null) root.gameObject.AddComponent<MinionLife>();
            var rz = root.m_nview.GetZDO();
            // The birth time is stored as ZNet time ticks, so the life of 120 counts from the
            // current network time.
            rz.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            rz.Set("pt_minion_life", 120f);
            rz.Set("pt_minion_q", (int)MinionLife.Q.Starter);
            rz.Set("pt_minion_keeper", p.GetPlayerID());
            rz.Set("pt_tamer", p.GetPlayerID());

            var probe = new Harmony("pov.selftest.c1027root");
            probe.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1027Rpc)) { priority = Priority.Last });
            var got = new float[2];
            try
            {
                // The wait lets the ZDO values stamped above take effect before the minion checks.
                yield return W(0.5f);
                C1027(CreatureTags.Minion(root) && MinionLife.IsActive(root),
                    $"the root is a minion {CreatureTags.Minion(root)} and an active thrall {MinionLife.IsActive(root)} " +
                    $"({CreatureTags.Say(root)})");
                for (int k = 0; k < 2; k++)
                {
                    Rows(k == 0 ? Array.Empty<Mod>() : new[] { new Mod(Stat.MinionDamagePct, 1, false) });
                    yield return W(0.4f);
                    c1027Target = target;
                    c1027Seen.Clear();
                    // The marker differs on each pass and is never 0. It rides in m_backstabBonus
                    // and is reset to 0 in the finally block.
                    c1027Marker = 1.2345f + k;
                    var hit = new HitData { m_backstabBonus = c1027Marker, m_point = target.GetCenterPoint(), m_dir = fwd, m_hitType = HitData.HitType.EnemyHit };
                    hit.m_damage.m_blunt = 100;
                    hit.SetAttacker(root);
                    target.Damage(hit);
                    yield return W(0.3f);
                    float sum = 0f;
                    // Every hit the probe saw during this pass is summed, so damage that arrives
                    // in more than one call is still counted.
                    foreach (var d in c1027Seen) sum += d.GetTotalDamage();
                    got[k] = sum;
                }
            }
            finally
            {
                // Unpatching in finally means the probe is removed even when the coroutine stops
                // early or is disposed.
                probe.UnpatchSelf();
                c1027Target = null;
                c1027Marker = 0f;
                Rows();
            }
            float factor = EnemyDifficulty.DamageFactor(root);
            // The expected hit is 100 × factor within 2%; for example a factor of 1.5 must give
            // 150 ± 3.
            C1027(got[0] > 0 && Mathf.Abs(got[0] - 100f * factor) <= 100f * factor * 0.02f,
                $"root hit carries its staff's power: {100f:0} -> {got[0]:0.##} (difficulty factor {factor:0.###})");
            // Doubling is checked as a ratio of the two passes within 0.1, so the difficulty
            // factor cancels out.
            C1027(got[0] > 0 && Mathf.Abs(got[1] / got[0] - 2f) < 0.1f,
                $"+100% minion damage doubles the root's hit: {got[0]:0.##} -> {got[1]:0.##}");
            ZNetScene.instance.Destroy(root.gameObject);
            ZNetScene.instance.Destroy(target.gameObject);
            // These two run only after this test's root and target have been destroyed.
            yield return C1027Wild(p);
            yield return C1027Rot(p);
        }

        // A Rotstaff root: its hit is its damage (34 by default) times its staff's biome and power,
        // +100% minion damage doubles the hit, and its tooltip carries the same damage x power.
        private static IEnumerator C1027Rot(Player p)
        {
            Clear(p);
            Rows();
            yield return W(0.3f);
            Vector3 fwd = p.transform.forward;
            Character root = RcSpawn("PT_RootRot_0", p.transform.position + fwd * 3f, -fwd);
            Character target = RcSpawn("Greydwarf", p.transform.position + fwd * 5f, fwd);
            if (root == null || target == null)
            {
                C1027(false, "Rotstaff root or target not spawned");
                if (root != null) ZNetScene.instance.Destroy(root.gameObject);
                if (target != null) ZNetScene.instance.Destroy(target.gameObject);
                yield break;
            }
            target.SetMaxHealth(3000);
            target.SetHealth(3000);
            Calm(new List<Character> { target });
            C1027NoAi(root);   // its strikes went out on the test's whim, not the clock's
            root.m_nview.GetZDO().Set("pt_tamer", p.GetPlayerID());

            var sown = StarterStaves.SownOf(root);
            var probe = new Harmony("pov.selftest.c1027rot");
            probe.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1027Rpc)) { priority = Priority.Last });
            var got = new float[2];
            try
            {
                yield return W(0.5f);
                C1027(sown != null && CreatureTags.Minion(root),
                    $"PT_RootRot_0 is a sown root ({sown?.Staff}, stage {sown?.Stage}) and a minion {CreatureTags.Minion(root)}");
                for (int k = 0; k < 2; k++)
                {
                    Rows(k == 0 ? Array.Empty<Mod>() : new[] { new Mod(Stat.MinionDamagePct, 1, false) });
                    yield return W(0.4f);
                    c1027Target = target;
                    c1027Seen.Clear();
                    c1027Marker = 5.4321f + k;
                    var hit = new HitData { m_backstabBonus = c1027Marker, m_point = target.GetCenterPoint(), m_dir = fwd, m_hitType = HitData.HitType.EnemyHit };
                    // The check expects the landed damage to be the root's own damage times its
                    // factor, so this blunt 1 must not show up in the result.
                    hit.m_damage.m_blunt = 1;
                    hit.SetAttacker(root);
                    target.Damage(hit);
                    yield return W(0.3f);
                    float sum = 0f;
                    foreach (var d in c1027Seen) sum += d.GetTotalDamage();
                    got[k] = sum;
                }
            }
            finally
            {
                probe.UnpatchSelf();
                c1027Target = null;
                c1027Marker = 0f;
                Rows();
            }

            // If the root is not sown, this falls back to 34 and the Troll stage, and the sown
            // check above has already failed.
            float baseDamage = sown != null ? sown.Damage : 34f;
            float factor = EnemyDifficulty.DamageFactor(root);
            float power = EnemyDifficulty.MinionStageFactor(sown != null ? (EnemyDifficulty.Stage)sown.Stage : EnemyDifficulty.Stage.Troll)
                * Tunables.Of("summon.power-damage.PT_StaffRot");
            // The root's difficulty factor must match its stage factor times the staff's power
            // tunable within 1%.
            C1027(Mathf.Abs(factor - power) <= power * 0.01f,
                $"root DamageFactor {factor:0.###} = its staff's biome x power {power:0.###}");
            C1027(got[0] > 0 && Mathf.Abs(got[0] - baseDamage * factor) <= baseDamage * factor * 0.02f,
                $"root hit = {baseDamage:0} x {factor:0.###}: {got[0]:0.##}");
            C1027(got[0] > 0 && Mathf.Abs(got[1] / got[0] - 2f) < 0.1f,
                $"+100% minion damage doubles the root's hit: {got[0]:0.##} -> {got[1]:0.##}");
            ZNetScene.instance.Destroy(root.gameObject);
            ZNetScene.instance.Destroy(target.gameObject);

            var rot = GiveRaw(p, "PT_StaffRot");
            var sheet = rot != null ? StarterStaves.SownSheet(rot, Progress.Current.Stats) : null;
            // The tooltip value may be rounded, so it gets 0.05 absolute slack on top of 1%.
            C1027(sheet != null && Mathf.Abs(sheet.Damage - baseDamage * power) <= 0.05f + baseDamage * power * 0.01f,
                $"Rotstaff tooltip root damage {sheet?.Damage.ToString("0.##") ?? "none"} = {baseDamage:0} x {power:0.###}");
            Clear(p);
        }

        private static void C1027BleedReset(Player p)
        {
            Combat.CloseWound(p);
            var gauge = AccessTools.Field(typeof(BlightBlood), "gauge");
            // The gauge field is private static and is looked up by name; if it is absent, this
            // step does nothing.
            gauge?.SetValue(null, 0f);
            BlightBlood.Extra = 0f;
        }
        private static HitData C1027BlightHit(Character from, Player p)
        {
            var hit = new HitData
            {
                m_point = p.GetCenterPoint(), m_dir = Vector3.forward,
                m_hitType = HitData.HitType.EnemyHit, m_dodgeable = true, m_blockable = false
            };
            hit.m_damage.m_poison = 1000f;
            hit.SetAttacker(from);
            return hit;
        }
        private static string C1027Carried(Player p)
        {
            var sem = p.GetSEMan();
            var names = new List<string>();
            if (sem.HaveStatusEffect(SEMan.s_statusEffectBurning)) names.Add("burning");
            if (sem.HaveStatusEffect(SEMan.s_statusEffectPoison)) names.Add("poison");
            if (sem.HaveStatusEffect(SEMan.s_statusEffectWet)) names.Add("wet");
            if (Combat.Bleeding(p)) names.Add("bleeding");
            return string.Join(",", names);
        }
        private static void C1027Clean(Player p)
        {
            var sem = p.GetSEMan();
            // Each listed status is removed before the bleed state is reset.
            foreach (int s in c1027Statuses) sem.RemoveStatusEffect(s, true);
            C1027BleedReset(p);
            // Stagger damage built up by an earlier hit is cleared so the next hit starts from
            // zero.
            p.m_staggerDamage = 0;
        }

        // A hit that lands AND carries a proc that can be dodged, blocked, healed or never fire.
        private static HitData C1027Loaded(Character from, Player p)
        {
            var hit = new HitData
            {
                m_point = p.GetCenterPoint(), m_dir = Vector3.forward, m_hitType = HitData.HitType.EnemyHit,
                m_dodgeable = true, m_blockable = true, m_pushForce = 60,
                m_staggerMultiplier = 1, m_statusEffectHash = SEMan.s_statusEffectWet
            };
            hit.m_damage.m_fire = 4;      // a burn proc
            hit.m_damage.m_poison = 1000; // a poison proc
            hit.m_damage.m_blunt = 6;     // a stagger proc
            hit.SetAttacker(from);
            return hit;
        }
        private static void C1027NoAi(Character c)
        {
            foreach (var ai in c.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
        }
        private static bool C1027Wall(HitData hit)
        {
            // This is true when no mark is set or the hit does not carry the current mark. Only a
            // hit with the active nonzero mark gives false.
            return hit == null || c1027WallMark == 0f ||
                !Mathf.Approximately(hit.m_backstabBonus, c1027WallMark);
        }
        private static HitData C1027Plain(Player p, Character from, float slash, float mark = 0f)
        {
            var hit = new HitData
            {
                m_point = p.GetCenterPoint(), m_dir = p.transform.forward, m_hitType = HitData.HitType.EnemyHit,
                m_dodgeable = true, m_blockable = true
            };
            // Never 0: 0 means no wall mark.
            hit.m_backstabBonus = mark == 0f ? 1f : mark;
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(from);
            return hit;
        }
        private static IEnumerator Combat1029Step(Player p)
        {
            ErrStart();
            // The failure count is reset before the steps so the summary counts only this run.
            c1029Bad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            yield return Safe("t1932 thrown Butcher Knife keeps tamed-only", C1029Throw(p));
            yield return Safe("t1973 life leech from physical attack damage", C1029Leech(p));
            yield return Safe("t1977 shared armour break only builds up", C1029Share(p));
            yield return Safe("t1944 crossbow damage and bolt share", C1029Crossbow(p));
            Clear(p);
            Rows();
            Line("  combat1029: " + (c1029Bad == 0 ? "OK" : c1029Bad + " problem(s)") +
                "; errors: " + ErrStop());
        }

        private static void C1029(bool ok, string text)
        {
            if (!ok) c1029Bad++;
            Line("  " + (ok ? "OK   " : "FAIL ") + text);
        }
        private static Character C1029Dummy(Player p, float ahead)
        {
            Vector3 f = p.transform.forward;
            Character c = RcSpawn("Greydwarf", p.transform.position + f * ahead, -f);
            if (c != null)
            {
                c.SetMaxHealth(3000);
                c.SetHealth(3000);
                Calm(new List<Character> { c });
            }
            return c;
        }
        // A flint spear's projectile, thrown by the player with the given slash and chop.
        private static Projectile C1029Shot(Player p, ItemDrop.ItemData item, Vector3 at,
            float slash, float chop)
        {
            // This borrows the flint spear's secondary-attack projectile and returns null when
            // ObjectDB or the prefab is missing.
            Attack a = ObjectDB.instance?.GetItemPrefab("SpearFlint")?.GetComponent<ItemDrop>()
                ?.m_itemData.m_shared.m_secondaryAttack;
            if (a?.m_attackProjectile == null) return null;
            Projectile proj = UnityEngine.Object.Instantiate(a.m_attackProjectile, at,
                Quaternion.LookRotation(p.transform.forward)).GetComponent<Projectile>();
            var hd = new HitData { m_skill = item.m_shared.m_skillType, m_skillRaiseAmount = 1 };
            hd.m_damage.m_slash = slash;
            hd.m_damage.m_chop = chop;
            // Pickaxe damage copies chop, and tool tier 10 keeps tier limits from blocking chop or
            // pickaxe damage.
            hd.m_damage.m_pickaxe = chop;
            hd.m_toolTier = 10;
            hd.SetAttacker(p);
            proj.Setup(p, Vector3.zero, 0f, hd, item, null);
            // No item is left behind where the projectile lands.
            proj.m_spawnItem = null;
            proj.m_respawnItemOnHit = false;
            return proj;
        }

        // Counts the hits and damage that one creature receives, matched by reference.
        private static void C1029VictimProbe(Character __instance, HitData hit)
        {
            // Matching is by reference. A null instance or null hit counts nothing.
            if (__instance != null && __instance == c1029Victim && hit != null)
            {
                c1029VictimHits++;
                c1029VictimDamage += hit.GetTotalDamage();
            }
        }

        // Sums the damage that one game object receives.
        private static void C1029ThingProbe(Component __instance, HitData hit)
        {
            // Only the one game object stored in c1029Thing is counted.
            if (hit != null && __instance != null && __instance.gameObject == c1029Thing)
                c1029ThingDamage += hit.GetTotalDamage();
        }
    }
}
