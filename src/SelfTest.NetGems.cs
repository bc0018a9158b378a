/*
 * Runs a two-client check in which a helper client spawns and owns two greydwarfs while this
 * client curses, hits and auras them, then asks the helper to report health and notes so the
 * effects can be confirmed on the owner's side. The step keeps its state in the shared acBad
 * failure counter and in the gem board, which is swapped through GemPlayer.TestSet and put back in
 * a finally block. NetQA.Find has to succeed before Spawn or Inspect are used, and NetQA.Done ends
 * the session. The file also holds smaller helpers: hit counting on a watched dummy, turning to
 * face a target, freezing creatures, and a background screen recorder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The dummy the bow and multishot checks watch, the damaging hits it took, and whether the recorder runs.
        private static Character bvDummy;
        private static int msHits, bvHits;
        private static bool recOn;
        // The bolts a helper's note reports ("bolts drawn N"); 0 when it names none.
        private static int BoltCount(string note)
        {
            // A null note is matched as empty text, and only the first match counts; for example
            // "… bolts drawn 3 …" gives 3.
            var m = System.Text.RegularExpressions.Regex.Match(note ?? "", @"bolts drawn (\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        /// <summary>
        /// The __instance parameter is named in Harmony's patch-argument style.
        /// </summary>
        private static void MsCount(Character __instance, HitData hit)
        {
            // Unity's bool conversion on __instance also rejects destroyed objects, and hits with
            // zero or negative total damage are not counted.
            if (!__instance || __instance != bvDummy || hit == null || hit.GetTotalDamage() <= 0f) return;
            msHits++;
        }

        // Two real clients: this one (A) and a helper client (B). B spawns the creatures and owns them;
        // A's curses, hits and auras must still land on them.
        private static IEnumerator NetGemsStep(Player p)
        {
            // ErrStart pairs with the ErrStop in the summary line, and acBad is reset so the
            // summary counts only this step's failures.
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            NetQAResult found = new NetQAResult();
            // Waits up to 120 s for the helper; if none answers, the step returns before the try,
            // so there is no board to restore.
            yield return NetQA.Find(p, found, 120f);
            if (!found.Answered)
            {
                Ac(false, "netgems: no helper client");
                yield break;
            }

            // The raw board text is saved here so the finally block can restore it, falling back
            // to a fresh board when it is null.
            string keep = GemPlayer.Raw;
            // In an iterator, this finally runs when the coroutine finishes or its enumerator is
            // disposed.
            try
            {
                Cell first = GbAt(0, 0);
                Cell second = GbAt(1, 0);
                Cell auraCell = GbAt(1, -1);
                Vector3 fwd = p.transform.forward;
                // The first creature appears 3 m ahead of the player and the second 3 m to the
                // right of that spot; apart from position, both spawn calls use the same
                // arguments.
                Vector3 spot = p.transform.position + fwd * 3f;

                NetQAResult a = new NetQAResult();
                yield return NetQA.Spawn("Greydwarf", spot, false, 2000f, a, 15f, 0f, true, true, false);
                NetQAResult b = new NetQAResult();
                yield return NetQA.Spawn("Greydwarf", spot + p.transform.right * 3f, false, 2000f, b, 15f, 0f,
                    true, true, false);
                if (a.Id == ZDOID.None || b.Id == ZDOID.None)
                {
                    Ac(false, "netgems: no creatures from B");
                    yield break;
                }

                // A failed ownership check is recorded but does not stop the step.
                Ac(NetQA.OwnedByOther(a.Id) && NetQA.OwnedByOther(b.Id),
                    string.Format("netgems: both greydwarfs owned by B ({0})", NetQA.OwnerOf(a.Id)));
                Character ga = ZNetScene.instance.FindInstance(a.Id)?.GetComponent<Character>();
                Character gb = ZNetScene.instance.FindInstance(b.Id)?.GetComponent<Character>();

                // Curse the first greydwarf with a light club tap.
                GemRuntime.ForceProc = true;
                GemPlayer.TestSet(GbBoard(new (string, string)[]
                    { (first.Id, "activate-hit"), (second.Id, "curse-elements") }));
                // A 1-point blunt club hit is enough to fire the activate-hit cell without taking
                // much health.
                HitData tap = new HitData
                {
                    m_skill = Skills.SkillType.Clubs,
                    m_point = ga.GetCenterPoint(),
                    m_dir = fwd,
                    m_damage = new HitData.DamageTypes { m_blunt = 1f }
                };
                tap.SetAttacker(p);
                ga.Damage(tap);
                float curse = 0f;
                // Polls every 0.2 s for up to 5 s, which is at most 25 reads, and stops at the
                // first non-zero curse value.
                for (float t = 0f; t < 5f && curse == 0f; t += 0.2f)
                {
                    yield return W(0.2f);
                    curse = Curses.Of(ga, "curse-elements");
                }

                // Passes only if the curse value is negative and exactly one curse on the creature
                // belongs to this player's ID, so a duplicate fails.
                Ac(curse < 0f && Curses.CountBy(ga, p.GetPlayerID()) == 1,
                    string.Format("netgems: A's curse on B's creature, written by B: value {0:0.##}, curses of A there {1}",
                        curse, Curses.CountBy(ga, p.GetPlayerID())));

                // Equal fire hits on both: the cursed one must lose clearly more.
                NetQAResult cursedBefore = new NetQAResult();
                // Health is read from B, the owner, both before and after the hits, so the
                // comparison reflects B's view.
                yield return NetQA.Inspect(a.Id, cursedBefore, 5f);
                NetQAResult plainBefore = new NetQAResult();
                yield return NetQA.Inspect(b.Id, plainBefore, 5f);
                // These stat rows stay in place until the next Rows call; the short wait gives
                // them time to apply.
                Rows(new Mod(Stat.CritNoBonus, 1f, false));
                yield return W(0.3f);
                foreach (Character target in new[] { ga, gb })
                {
                    HitData fire = new HitData
                    {
                        m_point = target.GetCenterPoint(),
                        m_dir = fwd,
                        m_damage = new HitData.DamageTypes { m_fire = 100f }
                    };
                    fire.SetAttacker(p);
                    Combat.Echo.Mark(fire);
                    target.Damage(fire);
                }

                yield return W(ArenaFlat);
                NetQAResult cursedAfter = new NetQAResult();
                yield return NetQA.Inspect(a.Id, cursedAfter, 5f);
                NetQAResult plainAfter = new NetQAResult();
                yield return NetQA.Inspect(b.Id, plainAfter, 5f);
                float cursedLoss = cursedBefore.Hp - cursedAfter.Hp;
                float plainLoss = plainBefore.Hp - plainAfter.Hp;
                // The cursed creature must lose more than 8% extra; with an uncursed loss of 40,
                // the cursed one needs more than 43.2. The Max(0.01) only keeps the printed ratio
                // from dividing by zero.
                Ac(plainLoss > 0f && cursedLoss > plainLoss * 1.08f,
                    string.Format("netgems: fire 100 at B's greydwarfs - cursed lost {0:0.#}, uncursed {1:0.#} (x{2:0.##}) at the owner",
                        cursedLoss, plainLoss, cursedLoss / Mathf.Max(0.01f, plainLoss)));

                // Storm proc and rune aura, read back from B.
                GemPlayer.TestSet(GbBoard(new (string, string)[]
                    { (first.Id, "activate-hit"), (second.Id, "storm-proc") }));
                NetQAResult before = new NetQAResult();
                yield return NetQA.Inspect(a.Id, before, 5f);
                HitData stormTap = new HitData
                {
                    m_skill = Skills.SkillType.Clubs,
                    m_point = ga.GetCenterPoint(),
                    m_dir = fwd,
                    m_damage = new HitData.DamageTypes { m_blunt = 1f }
                };
                stormTap.SetAttacker(p);
                ga.Damage(stormTap);
                Rows(new Mod(Stat.MaxEitrFlat, 120f, false));
                yield return W(0.5f);
                BoardState board = GbBoard(new (string, string)[] { (auraCell.Id, "rune-aura") });
                // Adding the aura cell to On switches it on; with the gem in place but not in On,
                // it stays off.
                board.On.Add(auraCell.Id);
                GemPlayer.TestSet(board);
                // Gives the aura 2.5 s to reach B before B's note is read.
                yield return W(2.5f);
                NetQAResult after = new NetQAResult();
                yield return NetQA.Inspect(a.Id, after, 5f);
                Line("  B before: " + before.Note);
                Line("  B after:  " + after.Note);
                // A held-row count of 1 or 2 passes; any other count fails.
                Ac(after.Note.Contains("aura rows held 1") || after.Note.Contains("aura rows held 2"),
                    "netgems: A's Rune Veil rows held on B");
                // The bolt count must strictly increase, and a note that names no count reads as
                // 0.
                Ac(BoltCount(after.Note) > BoltCount(before.Note),
                    string.Format("netgems: A's bolts drawn on B ({0} -> {1})", BoltCount(before.Note),
                        BoltCount(after.Note)));
            }
            finally
            {
                // These run whether the step passed, failed or threw, so later steps start without
                // forced procs and with the saved board.
                GemRuntime.ForceProc = false;
                GemPlayer.TestSet(keep != null ? BoardState.Parse(keep) : BoardState.Fresh());
                NetQA.Done();
            }

            Rows();
            Clear(p);
            Line("  netgems: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static bool NetworkHost { get { return false; } }

        private static bool NetworkClient { get { return false; } }

        private static void Face(Player p, Character c)
        {
            if (c == null) return;
            Vector3 dir = c.transform.position - p.transform.position;
            dir.y = 0;
            // Below 0.1 m of horizontal distance, the flattened direction is too short for a
            // meaningful LookRotation.
            if (dir.sqrMagnitude < 0.01f) // standing on the target: keep the previous heading
                return;
            p.transform.rotation = Quaternion.LookRotation(dir);
            // The look direction is written both to the field and through SetLookDir.
            p.m_lookDir = dir.normalized;
            p.SetLookDir(dir.normalized);
            Line("  target at " + dir.magnitude.ToString("0.0") + " m");
        }

        // Stop the creatures moving and switch off every AI they carry.
        private static void Calm(List<Character> list)
        {
            foreach (Character c in list)
            {
                if (c == null) continue;
                // Speeds are zeroed first, then CalmAi runs, and then every BaseAI is disabled,
                // including those on inactive children.
                c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
            }

            CalmAi(list);
            foreach (Character c in list)
            {
                if (c == null) continue;
                foreach (BaseAI ai in c.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
            }
        }

        // Background recorder: a scaled-down JPEG of the screen about every 0.12 s, written off the main thread.
        private static IEnumerator Recorder(string dir)
        {
            // recOn is never cleared, so once started, one recorder loops for the rest of the
            // session and later calls return at once.
            if (recOn)
                yield break;
            recOn = true;
            Directory.CreateDirectory(dir);
            WaitForEndOfFrame eof = new WaitForEndOfFrame();
            while (true)
            {
                // Real-time waiting keeps the roughly 0.12 s spacing even when the time scale
                // changes; CaptureScreenshotAsTexture needs the end-of-frame wait that follows.
                yield return new WaitForSecondsRealtime(0.12f);
                yield return eof;
                Texture2D screen = null;
                Texture2D small = null;
                RenderTexture scaled = null;
                try
                {
                    screen = ScreenCapture.CaptureScreenshotAsTexture();
                    int width = 800;
                    // The height keeps the aspect ratio, so 1920×1080 becomes 800×450; the Max(1)
                    // keeps very flat screens at least one pixel tall.
                    int height = Mathf.Max(1, Mathf.RoundToInt(screen.height * 800f / screen.width));
                    scaled = RenderTexture.GetTemporary(width, height, 0);
                    Graphics.Blit(screen, scaled);
                    // The active render texture is swapped so ReadPixels reads the scaled copy,
                    // and it is restored right after so the game's rendering target is unchanged.
                    RenderTexture previous = RenderTexture.active;
                    RenderTexture.active = scaled;
                    small = new Texture2D(width, height, TextureFormat.RGB24, false);
                    small.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                    small.Apply(false);
                    RenderTexture.active = previous;
                    byte[] bytes = ImageConversion.EncodeToJPG(small, 72);
                    // Frames are named by Unix milliseconds, so they sort in capture order.
                    string file = Path.Combine(dir, "f" + DateTimeOffset.Now.ToUnixTimeMilliseconds() + ".jpg");
                    // Only the encoded byte array goes to the worker thread, so destroying the
                    // textures in finally does not affect the write; write errors are ignored.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { File.WriteAllBytes(file, bytes); }
                        catch { }
                    });
                }
                catch (Exception ex)
                {
                    // A failed frame is logged and the loop carries on with the next one.
                    Debug.LogWarning("[rec] " + ex.Message);
                }
                finally
                {
                    // The temporary render texture and both textures are released on every frame,
                    // including failed ones.
                    if (scaled != null) RenderTexture.ReleaseTemporary(scaled);
                    if (screen != null) UnityEngine.Object.Destroy(screen);
                    if (small != null) UnityEngine.Object.Destroy(small);
                }
            }
        }
    }
}
