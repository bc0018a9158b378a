/*
 * Two coroutine steps of the partial SelfTest class. The first compares the linear and indexed
 * recipe lookups across every item and through a live recipe toggle, then decodes each embedded
 * .pcm resource by hand and checks that it matches Pcm.Samples, then polls the warm-up state. Each
 * check goes through Expect with a shared bad counter, and the step ends with a summary line. The
 * second finds an unblocked lane near waveFrom, spawns one crescent per element, then all seven at
 * day and night, and snaps each. It changes the camera distance and the environment debug time
 * along the way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator Warmup1203Step(Player p)
        {
            // ErrStart is paired with ErrStop at the end of this step, and ErrStop's result is
            // printed on the last line.
            ErrStart();
            int bad = 0;
            // Every crafted item still resolves to its recipe under the indexed table.
            ObjectDB db = ObjectDB.instance;
            int items = 0, differ = 0, withRecipe = 0;
            foreach (GameObject obj in db.m_items)
            {
                if (obj == null) continue;
                items++;
                Recipe lin = ItemAscension.RecipeOfLinear(obj.name);
                Recipe idx = ItemAscension.RecipeOfIndexed(obj.name);
                if (lin != idx)
                {
                    differ++;
                    // Every mismatch is counted, but only the first five are printed, which keeps
                    // the log short when the index is badly out of step.
                    if (differ <= 5) Line("    differs: " + obj.name + " linear=" + (lin!=null?lin.name:"-") + " indexed=" + (idx!=null?idx.name:"-"));
                }
                if (idx != null) withRecipe++;
            }
            // withRecipe>0 stops an index that resolves nothing from passing just because both
            // paths return null everywhere.
            Expect(differ==0 && withRecipe>0, "recipe index = linear scan for " + items + " items (" + withRecipe + " with a recipe)", ref bad);
            // Disable a recipe and check both paths follow it.
            Recipe live = db.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && x.m_enabled && ItemAscension.RecipeOfLinear(x.m_item.gameObject.name)==x);
            if (live != null)
            {
                string nm = live.m_item.gameObject.name;
                live.m_enabled = false;
                // Both lookups are compared while the recipe is disabled. The flag is restored
                // before the second check, which then expects the index to return the same live
                // recipe again.
                bool followed = ItemAscension.RecipeOfLinear(nm)==ItemAscension.RecipeOfIndexed(nm);
                live.m_enabled = true;
                Expect(followed && ItemAscension.RecipeOfIndexed(nm)==live, "disabled recipe: index follows m_enabled live (" + nm + ")", ref bad);
            }
            // PCM decode parity against a plain reference decode of every .pcm resource.
            int pcms = 0, pcmBad = 0;
            foreach (string pcmAsset in typeof(Pcm).Assembly.GetManifestResourceNames()
                                     .Where(x => x.EndsWith(".pcm")))
            {
                foreach (float pcmGain in new float[] { 1f, 1.5f })
                {
                    float[] quietPcm;
                    using (Stream raw = typeof(Pcm).Assembly.GetManifestResourceStream(pcmAsset))
                    using (BinaryReader read = new BinaryReader(raw))
                    {
                        // Two bytes make one 16-bit sample, so a 10-byte resource gives 5 samples
                        // and an odd trailing byte is dropped. The checked cast throws rather than
                        // wrapping on an oversized stream.
                        quietPcm = new float[checked((int)raw.Length)/2];
                        for (int s = 0; s < quietPcm.Length; s++)
                        {
                            float v = read.ReadInt16()/32768f;
                            // At gain 1 the value is kept unclamped. At gain 1.5 a sample of 0.8
                            // becomes 1.2 and is clamped to 1.
                            quietPcm[s] = pcmGain==1f ? v : Mathf.Clamp(v*pcmGain, -1, 1);
                        }
                    }
                    float[] fastPcm;
                    using (Stream raw = typeof(Pcm).Assembly.GetManifestResourceStream(pcmAsset)) fastPcm = Pcm.Samples(raw, pcmGain);
                    // SequenceEqual uses exact float equality, so the fast path must reproduce the
                    // reference bit for bit.
                    if (quietPcm.Length!=fastPcm.Length || !quietPcm.SequenceEqual(fastPcm))
                    {
                        pcmBad++;
                        Line("    pcm differs: " + pcmAsset + " x" + pcmGain);
                    }
                }
                pcms++;
            }
            Expect(pcms>0 && pcmBad==0, "pcm decode identical for " + pcms + " sounds", ref bad);
            // Poll the warm-up queue rather than trusting a sleep.
            float tw = 0f;
            // Time is counted in 0.5 increments, so this allows at most 60 polls, about 30
            // seconds, before judging.
            while (tw < 30f && !JitWarmup.Done) { yield return W(.5f); tw += .5f; }
            // This needs more than 100 queued methods as well as Done, so an empty queue that
            // finishes at once still fails.
            Expect(JitWarmup.Queued>100 && JitWarmup.Done, "JIT warm-up queued " + JitWarmup.Queued + " methods, done=" + JitWarmup.Done, ref bad);
            bool assets = Lines.Material!=null && InfusionLook.Glow()!=null;
            Expect(assets, "asset warm-up (" + AssetWarmup.Count + " steps): line and glow materials ready", ref bad);
            Line("  warmup1203: " + (bad==0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// One crescent per damage type, shot in the world and snapped, so each element's look
        /// can be checked by eye.
        /// </summary>
        static IEnumerator WaveElements(Player p, EnvMan em, float half)
        {
            GameCamera cam = GameCamera.instance;
            // This distance is restored once both sweeps have finished.
            float savedDist = cam != null ? cam.m_distance : 0f;
            if (em != null) { em.m_debugTimeOfDay = true; em.m_debugTime = 0.5f; }
            Vector3 lane=Vector3.Cross(Vector3.up,waveDir).normalized;
            Vector3 dropFwd=-waveDir, dropLane=lane, dropFrom=waveFrom;
            bool clear=false;
            foreach (Vector3 fwdC in new Vector3[] { -waveDir, waveDir })
            {
                foreach (Vector3 laneC in new Vector3[] { lane, -lane })
                {
                    // Each candidate starts 3 units out along the side vector, 1 unit behind along
                    // the shot direction, and 1.1 above the ground. The sphere cast of radius 0.6
                    // looks 13 units ahead for solids. The first clear pairing wins, trying
                    // -waveDir before waveDir.
                    Vector3 fromC = waveFrom+laneC*3f-fwdC*1f; fromC.y=CreatureGround(fromC)+1.1f;
                    if (!Physics.SphereCast(fromC, 0.6f, fwdC, out _, 13f, BladeWaves.Solids, QueryTriggerInteraction.Ignore))
                    { dropFwd=fwdC; dropLane=laneC; dropFrom=fromC; clear=true; break; }
                }
                if (clear) break;
            }
            // If no pairing is clear, the defaults stay: -waveDir, lane, and the unlifted
            // waveFrom.
            Line("  element sweep lane: " + (dropFwd==waveDir ? "along" : "away from") + " the enemies' line, clear " + clear);
            // The view is skewed sideways by ArenaBumpsMax along the chosen lane.
            Vector3 look = (dropFwd+dropLane*ArenaBumpsMax).normalized;
            if (cam != null) cam.m_distance = 4f;
            Face(p, look);
            yield return W(0.8f);
            string[] BladeNames = new string[]
            {
                "physical", "fire", "frost", "lightning", "poison", "spirit", "blood"
            };
            // The index is cast straight to BladeWaves.Look, so BladeNames must follow the enum's
            // order for each snapshot to carry the right element's name.
            for (int e = 0; e < BladeNames.Length; e = checked(e+1))
            {
                Face(p, look);
                yield return null;
                BladeWaveLook probe = BladeWaveLook.Spawn(
                    dropFrom, dropFwd, 0f, (BladeWaves.Look)e, half, 0.6f, 20f, GbClear);
                yield return W(0.1f);
                for (int i = 0; i < 6; i++)
                {
                    Snap("wave-el-" + BladeNames[e] + "-" + i);
                    yield return W(0.1f);
                }
                Ac(probe!=null, "element sweep: the " + BladeNames[e] + " crescent flew");
                yield return W(0.8f);
                probe = null;
            }
            if (cam != null) cam.m_distance = 8f;
            bool[] AtNight = new bool[] { false, true };
            for (int pass = 0; pass < AtNight.Length; pass = checked(pass+1))
            {
                bool atNight = AtNight[pass];
                // Day passes use debug time 0.5 and night passes use 0.
                if (em != null) em.m_debugTime = atNight ? 0f : 0.5f;
                Face(p, look);
                yield return W(1f);
                Face(p, look);
                yield return null;
                // The offset (n-3)*2.2 centres the seven crescents on the lane. n=0 sits at -6.6,
                // n=3 at 0, and n=6 at +6.6, all 2 units forward.
                for (int n = 0; n < BladeNames.Length; n = checked(n + 1)) BladeWaveLook.Spawn(dropFrom + dropLane*(float)(n-3)*2.2f + dropFwd*2, dropFwd, 0f, (BladeWaves.Look)n, half, 0.6f, 20f, GbClear);
                yield return W(0.25f);
                Snap(atNight ? "wave-el-all-night-0" : "wave-el-all-day-0");
                yield return W(0.12f);
                Snap(atNight ? "wave-el-all-night-1" : "wave-el-all-day-1");
                yield return W(0.8f);
            }
            if (cam != null) cam.m_distance = savedDist;
            WaveStand(p);
            yield return W(ArenaBumpsMax);
        }
    }
}
