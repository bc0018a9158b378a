/*
 * In-game self-test coroutines for azurite veins and gem auras. Each test brackets its run with
 * ErrStart and ErrStop, resets the player and the passive rows, stages its own objects, counts
 * failed checks and ends with one summary line. The azurite test logs each failure through a local
 * counter. The two aura tests share the static acBad counter through Ac, and they save the time of
 * day, the HUD hidden flag and the gem board state, then restore them in a finally block.
 */
using System;
using System.Collections;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator AzuriteTest(Player p)
        {
            // Errors gathered from here until ErrStop are appended to the summary at the end.
            ErrStart();
            var bad = 0;
            // A failed check only increments bad and logs a warning, so every later check still
            // runs.
            void Ok(bool cond, string what)
            {
                if (!cond) { ++bad; Logger.LogWarning("[selftest] azurite: " + what); }
            }

            Clear(p);
            Rows();
            p.SetGodMode(true);
            // The direction is taken once, so every vein spawns 3 units ahead of wherever the
            // player stands at each call.
            Vector3 fwd = Fw(p);

            MineRock5 spawned = null;
            // An iterator cannot return a value, so Spawn writes the new vein into the captured
            // spawned variable, and each caller copies it right after the yield return.
            IEnumerator Spawn(int kind)
            {
                NoMobs(p.transform.position);
                spawned = AzuriteState.Spawn(p.transform.position + fwd * 3f, kind);
                yield break;
            }
            IEnumerator Strike(MineRock5 vein, string tool)
            {
                yield return Swing(p, tool);
            }

            // Kind 2 is the divine vein, and a bronze chisel must lower its health.
            yield return Spawn(2);
            var divine = spawned;
            if (divine == null) { Ok(false, "no divine vein spawned"); }
            else
            {
                float before = Hp(divine);
                yield return Strike(divine, "PT_MagicChisel");
                float after = Hp(divine);
                Ok(after < before,
                    $"bronze chisel on a divine vein: health {before:0} -> {after:0} (expected it to dig)");
                ZNetScene.instance.Destroy(divine.gameObject);
            }

            yield return Spawn(1);
            var corrupted = spawned;
            if (corrupted == null) { Ok(false, "no corrupted vein spawned"); }
            else
            {
                float a = Hp(corrupted);
                yield return Strike(corrupted, "PT_MagicChisel");
                float b = Hp(corrupted);
                yield return Strike(corrupted, "PT_IronChisel");
                float c = Hp(corrupted);
                // Both strikes hit the same vein, with a, b and c read in sequence. The check
                // passes only if the bronze chisel left health exactly unchanged and the iron
                // chisel then lowered it.
                Ok(b == a && c < b,
                    $"corrupted vein: bronze {a:0} -> {b:0}, iron -> {c:0} (expected bronze nothing, iron digs)");
                // Each vein is destroyed after its checks, so the next spawn at the same spot
                // starts alone.
                ZNetScene.instance.Destroy(corrupted.gameObject);
            }

            float meadows = AzuriteState.BaseStrikeChance(Heightmap.Biome.Meadows);
            float blackForest = AzuriteState.BaseStrikeChance(Heightmap.Biome.BlackForest);
            float swamp = AzuriteState.BaseStrikeChance(Heightmap.Biome.Swamp);
            float mountain = AzuriteState.BaseStrikeChance(Heightmap.Biome.Mountain);
            float plains = AzuriteState.BaseStrikeChance(Heightmap.Biome.Plains);
            float mistlands = AzuriteState.BaseStrikeChance(Heightmap.Biome.Mistlands);
            // Expected table, with Plains as the reference: if Plains is 0.02, then Swamp and
            // Mountain must be 0.01, Mistlands 0.02, and Meadows and Black Forest exactly 0.
            // Approximately absorbs float rounding from the halving.
            Ok(meadows == 0f
               && blackForest == 0f
               && Mathf.Approximately(swamp, plains * 0.5f)
               && Mathf.Approximately(mountain, plains * 0.5f)
               && plains > 0f
               && Mathf.Approximately(mistlands, plains),
                $"strike chance by biome: Meadows {meadows:0.###}, Black Forest {blackForest:0.###}, Swamp {swamp:0.###}, Mountain {mountain:0.###}, Plains {plains:0.###}, Mistlands {mistlands:0.###} (expected 0, 0, half, half, default, default)");
            // The second argument must be added straight on top of the local chance. For example,
            // 0.01 becomes 0.06. The biome is printed to help read a failure.
            float here = AzuriteState.StrikeChanceAt(p.transform.position, 0f);
            float shifted = AzuriteState.StrikeChanceAt(p.transform.position, 0.05f);
            Ok(Mathf.Approximately(shifted - here, 0.05f),
                $"taken chance adds on top: here {here:0.###} -> {shifted:0.###} with +5% (biome {WorldGenerator.instance?.GetBiome(p.transform.position)})");

            // DivineChance is set to 1 for Azurite, and there is a short wait before spawning.
            // Then one bronze strike on a plain vein (kind 0) must turn it into kind 2.
            Rows(Mod.Over_(Stat.DivineChance, 1f, Subject.Azurite));
            yield return W(0.3f);
            yield return Spawn(0);
            var plain = spawned;
            if (plain == null) { Ok(false, "no plain vein spawned"); }
            else
            {
                yield return Strike(plain, "PT_MagicChisel");
                int became = AzuriteState.KindOf(plain.gameObject);
                Ok(became == 2, "Divine Touch at 100% with a bronze chisel: the vein is now " + (became == 2 ? "divine" : became == 1 ? "corrupted" : "plain") + " (expected divine)");
                ZNetScene.instance.Destroy(plain.gameObject);
            }

            Rows();
            Clear(p);
            Line($"  azurite1481: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        static IEnumerator AuraBearer(Player p)
        {
            ErrStart();
            // acBad is static and shared with AuraFxAct, so it is zeroed at the start of each
            // test.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            NoMobs(p.transform.position);
            yield return W(0.3f);
            yield return NpcCleanSpot(p, "aurabearer", SweepRadius, 9f, 16f);
            NoMobs(p.transform.position);

            var env = EnvMan.instance;
            // The current settings are saved before being overridden. The fallbacks are never
            // written back, because restoring also happens only when env is not null.
            var keptTimeOfDay = env != null ? env.m_debugTimeOfDay : false;
            var keptTime = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }

            var hud = Hud.instance;
            var keptHidden = hud != null ? hud.m_userHidden : false;
            if (hud != null) hud.m_userHidden = true;
            RuneReveal.Muted = true;

            // The raw board state is kept for the finally block. It is parsed back there, or
            // replaced with a fresh board when it was null.
            var keptState = GemPlayer.Raw;
            Rows(new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
                new Mod(Stat.MaxEitrFlat, 3000f, false));
            yield return W(0.5f);
            // This check runs before the try block, so a failure is counted but does not skip the
            // aura cases.
            Ac(GemBoard.Supports(GemCatalog.Find("aura-self"), GemCatalog.Find("rune-aura")),
                "Inner Circle supports a buff aura");
            // C# runs the finally block when the cases finish or the iterator is disposed early,
            // so the environment, HUD, rows and board are put back either way.
            try
            {
                yield return AuraBearerOne(p, "rune-aura", new[] { "rune-aura" }, "rune-veil");
                yield return AuraBearerOne(p, "renewal-aura", new[] { "renewal-aura" }, "hearth");
                yield return AuraBearerOne(p, "endurance-aura", new[] { "endurance-aura" }, "steadfast");
                // The cases run one after another. Only this last case passes two gems.
                yield return AuraBearerOne(p, "activate-aura", new[] { "activate-aura", "wide" }, "gifts");
            }
            finally
            {
                AuraCam.Who = null;
                GemPlayer.TestSet(keptState != null ? BoardState.Parse(keptState) : BoardState.Fresh());
                Rows();
                if (env != null)
                {
                    env.m_debugTimeOfDay = keptTimeOfDay;
                    env.m_debugTime = keptTime;
                    env.SetForceEnvironment("");
                }
                if (hud != null) hud.m_userHidden = keptHidden;
                RuneReveal.Muted = false;
            }

            Line($"  aurabearer: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// This test uses the same setup as AuraBearer, and also pulls the camera back to distance
        /// 6. It then runs AuraFxSet twice, first with false and then with true after the time is
        /// moved to LumClipMax.
        /// </summary>
        static IEnumerator AuraFxAct(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            NoMobs(p.transform.position);
            yield return W(0.3f);
            yield return NpcCleanSpot(p, "aurafx", SweepRadius, 9f, 16f);
            NoMobs(p.transform.position);

            var env = EnvMan.instance;
            var keptTimeOfDay = env != null ? env.m_debugTimeOfDay : false;
            var keptTime = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }

            var hud = Hud.instance;
            var keptHidden = hud != null ? hud.m_userHidden : false;
            if (hud != null) hud.m_userHidden = true;
            RuneReveal.Muted = true;
            // The finally block sets this back to a fixed 4, not to the distance seen before the
            // test.
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 6f;

            var keptState = GemPlayer.Raw;
            Rows(new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
                new Mod(Stat.MaxEitrFlat, 3000f, false));
            yield return W(0.5f);
            Ac(AuraLooks.ShadersFine, "aura looks: the shaders in use are supported on this machine");
            try
            {
                yield return AuraFxSet(p, false);
                // The second pass changes the time only when EnvMan exists, then waits 3 seconds
                // before running.
                if (env != null) { env.m_debugTime = LumClipMax; yield return W(3f); }
                yield return AuraFxSet(p, true);
            }
            finally
            {
                AuraCam.Who = null;
                // ForceAir is cleared here regardless of how the passes ended.
                GemAuras.ForceAir         = false;
                GemPlayer.TestSet(keptState != null ? BoardState.Parse(keptState) : BoardState.Fresh());
                Rows();
                if (env != null)
                {
                    env.m_debugTimeOfDay = keptTimeOfDay;
                    env.m_debugTime = keptTime;
                    env.SetForceEnvironment("");
                }
                if (hud != null) hud.m_userHidden = keptHidden;
                RuneReveal.Muted = false;
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
            }

            // The pass or fail count comes from Ac calls made here and inside AuraFxSet.
            Line($"  aurafx: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
