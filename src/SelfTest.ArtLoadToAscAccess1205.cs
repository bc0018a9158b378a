/*
 * Two coroutine self-tests that report each check as an ok or FAIL line and end with a problem
 * count and an error summary opened by ErrStart and closed by ErrStop. The first decodes every
 * embedded picture in the UI assembly, checks one craft atlas tile, and then photographs the
 * passive and craft trees at several zooms and offsets. The second walks the Seeress, a
 * subscription class, through three states: no Link, Link without her right, and Link with her
 * right. It also checks that a local classes.json rewritten to make her common does not open her.
 * It saves the player's custom data before it changes anything and puts it back in a finally
 * block.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using Jotunn.Utils;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each check writes a line through the local Check, which counts failures in bad. The art
        /// is read in ordinal name order, so the first 20 decode failures it lists come out the
        /// same on every run.
        /// </summary>
        static IEnumerator ArtLoadStep(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what)
            {
                Line((ok ? "  ok   " : "  FAIL ") + what);
                if (!ok) bad++;
            }
            var asm = typeof(UiKit).Assembly;
            int n = 0, oldSprites = 0, pngOk = 0, jpegOk = 0;
            long textureBytes = 0;
            // The filter keeps only resource names ending in ".png" or ".jpg", and the match is
            // case-sensitive.
            var names = System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(asm.GetManifestResourceNames(), x => x.EndsWith(".png") || x.EndsWith(".jpg")), x => x, StringComparer.Ordinal);
            foreach (string name in names)
            {
                byte[] data;
                using (var s = asm.GetManifestResourceStream(name))
                {
                    data = new byte[s.Length];
                    // Stream.Read can return fewer bytes than asked for, so the loop reads until
                    // the buffer is full or the stream ends.
                    for (int off = 0; off < data.Length;)
                    {
                        int got = s.Read(data, off, data.Length - off);
                        if (got <= 0) break;
                        off += got;
                    }
                }
                n++;
                textureBytes += data.Length;
                // A PNG starts with 0x89 'P', and its IHDR chunk stores width and height as
                // big-endian ints at bytes 16–23. The colour type sits at byte 25, so the length
                // must be over 26 before those bytes are read.
                bool isPng = data.Length > 26 && data[0] == 0x89 && data[1] == 0x50; // PNG, в отличие от JPEG, держит размер в шапке
                // Bytes 00 00 01 00 give a width of 256. A JPEG leaves fileW and fileH at 0
                // because its size is not read here.
                int fileW = isPng ? (data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19]) : 0;
                int fileH = isPng ? (data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]) : 0;
                // Colour type 3 is the palette type. pngOk counts only palette PNGs, and other PNG
                // types are not counted at all.
                if (isPng && data[25] == 3)
                    pngOk++;      // индексная (с палитрой)
                if (!isPng)
                    jpegOk++;
                var probe = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A picture counts as failed if LoadPng returns false. A PNG also fails if it
                // decodes to a size other than the one in its header. A JPEG is judged only by the
                // return value.
                if (!UiKit.LoadPng(probe, data, false) || (isPng && (probe.width != fileW || probe.height != fileH)))
                {
                    oldSprites++;
                    if (oldSprites <= 20) Line("    does not decode: " + name + " (" + probe.width + "x" + probe.height + ", file says " + fileW + "x" + fileH + ")");
                }
                // The probe is destroyed every iteration so the scan does not leave one texture
                // behind per picture.
                UnityEngine.Object.Destroy(probe);
                // Every 150 pictures the coroutine yields, which spreads the decode work across
                // frames.
                if (n % 150 == 0)
                {
                    yield return null;
                }
            }
            // The check passes only when there are more than 1000 pictures and none failed. The
            // size is reported in whole MB through integer division, so 3,500,000 bytes shows as
            // 3.
            bool natural = n > 1000 && oldSprites == 0;
            Check(natural, "pictures in the DLL: " + n + " (" + (textureBytes / 1048576) + " MB, " + pngOk + " palette PNG, " + jpegOk + " JPEG), failed to decode: " + oldSprites);
            var craftArt = CraftNodeArt.Get("craft-mastery-delver-way-out");
            // The tile is looked up by key, and the check expects its sheet to be exactly
            // 3380×3380. If the lookup returns null, AgNone is printed in place of the sizes.
            Check(craftArt != null && craftArt.texture != null && craftArt.texture.width == 3380 && craftArt.texture.height == 3380,
                "craft atlas tile: " + (craftArt != null ? craftArt.texture.width + "x" + craftArt.texture.height + " sheet, " + craftArt.rect.width + " px tile" : AgNone));
            TreeWindow.Ensure();
            var w = TreeWindow.Instance;
            w.Open();
            yield return W(2f);
            // Shots are taken at zooms ArenaBumpsMax, 1.1 and 2.2, all centred at the origin. The
            // next loop repeats at zoom 1.6 from two offset positions.
            foreach (float k in new[] { ArenaBumpsMax, 1.1f, 2.2f })
            {
                w.ShowAt(Vector2.zero, k);
                yield return Shot("artload-tree-" + k.ToString("0.0"), 1.8f);
            }
            foreach (var o in new[] { new Vector2(900f, 400f), new Vector2(-700f, -900f) })
            {
                w.ShowAt(o, 1.6f);
                yield return Shot("artload-tree-" + o.x.ToString("0") + "_" + o.y.ToString("0"), 1.8f);
            }
            // Craft mode is switched on before the craft shots, and CraftMode is read back to
            // confirm it took effect. It is switched off again before the window closes.
            w.TestCraftMode(true);
            yield return W(2f);
            Check(w.CraftMode, "craft tree opened");
            foreach (float k in new[] { ArenaBumpsMax, 1.1f, 2.2f })
            {
                w.ShowAt(Vector2.zero, k);
                yield return Shot("artload-craft-" + k.ToString("0.0"), 1.8f);
            }
            w.TestCraftMode(false);
            yield return W(0.5f);
            w.Close();
            Line("  artload: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// The local aand records ok or FAIL lines and counts failures in bad, in the same way as
        /// Check.
        /// </summary>
        static IEnumerator AscAccess1205Step(Player p)
        {
            ErrStart();
            int bad = 0;
            void aand(bool ok, string what)
            {
                Line((ok ? "  ok   " : "  FAIL ") + what);
                if (!ok) bad++;
            }
            // The active class, the path and the Seeress node save are captured first so the
            // finally block can restore them, or remove them if they were absent.
            p.m_customData.TryGetValue("pt.sub.active", out string savedActive);
            p.m_customData.TryGetValue("pt.path", out string savedPath);
            var seeress = Subclasses.Find("asc-seeress");
            var weaver = Subclasses.Find("asc-elementalist");
            var tree = ClassTrees.Of(seeress?.Key);
            string savedChoice = null;
            if (tree != null) p.m_customData.TryGetValue(ClassTrees.SaveKey(seeress.Key), out savedChoice);
            try
            {
                // Every check that follows starts with TestTrust false and Link.Goodbye called,
                // which the test text calls the no-Link state.
                Link.TestTrust = false;
                Link.Goodbye();
                yield return W(0.2f);
                p.m_customData["pt.path"] = "koldun";
                // This lists every shown class where Public disagrees with the tree's access being
                // "common". For example, a class whose tree says "subscription" but which Public
                // reports as true would be listed.
                var chat = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Subclasses.Shown, d => Subclasses.Public(d) != (ClassTrees.Of(d.Key)?.Access == "common")), d => d.Key));
                aand(chat.Length == 0, "access only from the shelf: " + (chat.Length == 0 ? "every class agrees" : "differs: " + string.Join(AgComma, chat)));
                Line("  shelf: " + string.Join(AgComma, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Subclasses.Shown, d => d.Key + "=" + ClassTrees.Of(d.Key)?.Access))));
                aand(seeress != null && tree != null && tree.Access == "subscription",
                    $"Seeress on the shelf: tree {tree != null}, access «{tree?.Access}» (expected subscription)");
                // If any lookup failed, the test stops here. The outer finally still restores the
                // saved data.
                if (seeress == null || tree == null || weaver == null) yield break;

                aand(!Subclasses.Public(seeress) && !Subclasses.Usable(seeress) && !ClassTrees.Playable(seeress.Key) && Encounters.Halls.HallsClassWindow.Locked(tree),
                    $"no Link: public {Subclasses.Public(seeress)}, usable {Subclasses.Usable(seeress)}, medallion locked {Encounters.Halls.HallsClassWindow.Locked(tree)} (expected False, False, True)");
                aand(!string.IsNullOrEmpty(Subclasses.Locked(seeress)), "lock line: «" + Subclasses.Locked(seeress) + "»");
                // The active key is removed so that Activate starts from no chosen class. The
                // refusal is then confirmed by Chosen returning null.
                p.m_customData.Remove("pt.sub.active");
                aand(!Subclasses.Activate(p, seeress) && ClassTrees.Chosen(p) == null, "the altar refuses the Seeress without Link");

                // a local classes.json that flips her to common does not open her: the subscription still holds.
                string file = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PathOfSelnotix", "classes.json");
                string before = System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : null;
                string savedShelf = ClassTrees.TestShelf;
                try
                {
                    // Every "access": "subscription" pair in the built JSON becomes "access":
                    // "common", whatever whitespace surrounds the colon. If BuiltForTest returns
                    // null, an empty file is written.
                    string free = System.Text.RegularExpressions.Regex.Replace(ClassTrees.BuiltForTest() ?? "", @"""access""\s*:\s*""subscription""", @"""access"": ""common""");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                    System.IO.File.WriteAllText(file, free);
                    ClassTrees.TestShelf = null; // no test shelf: the local file is read
                    // Source must name the local file, and no "subscription" text may remain in
                    // it. Otherwise the next check would prove nothing.
                    aand(ClassTrees.Source == file && free.Contains("\"access\": \"common\"") && !free.Contains("\"subscription\""), "local classes.json with every class common: read from " + ClassTrees.Source);
                    // The Seeress still reads "subscription" and stays closed even though the file
                    // just written says she is common.
                    aand(ClassTrees.Of(seeress.Key)?.Access == "subscription" && !Subclasses.Public(seeress) && !Subclasses.Usable(seeress),
                        $"local file says common: Seeress access «{ClassTrees.Of(seeress.Key)?.Access}», usable {Subclasses.Usable(seeress)} (expected subscription, False)");
                }
                finally { if (before != null) System.IO.File.WriteAllText(file, before); else if (System.IO.File.Exists(file)) System.IO.File.Delete(file); ClassTrees.TestShelf = savedShelf; ClassTrees.Reload(); }
                // Both lookups are repeated after Reload so that the remaining checks use what the
                // reloaded shelf returns.
                tree = ClassTrees.Of(seeress.Key);
                weaver = Subclasses.Find("asc-elementalist");
                aand(Subclasses.Usable(weaver), "the Element Weaver (common) is open without Link");

                // AllowOnly(null) grants no class rights, so even while signed in the Seeress must
                // stay closed.
                Link.TestTrust = true;
                Link.Hello("selftest", "1");
                Link.Signed("tester", null);
                Link.AllowOnly(null);
                yield return W(0.1f);
                aand(!Subclasses.Usable(seeress), "Link signed in, no right to her: closed");
                Link.Goodbye();
                Link.TestTrust = false;
                yield return W(0.1f);

                // Enumerable.First throws if the tree has no non-root Minor node.
                var node = System.Linq.Enumerable.First(tree.Nodes, n => !n.IsRoot && n.Type == ClassTrees.Minor);
                // The Seeress and one of her nodes are written straight into custom data,
                // bypassing Activate, to model a character that already holds her.
                p.m_customData["pt.sub.active"] = seeress.Key;
                p.m_customData[ClassTrees.SaveKey(seeress.Key)] = node.Local;
                Progress.Current.RecomputeStats();
                yield return W(0.2f);
                // Summary rows are summed over the seven Job effects, and a null summary counts as
                // 0. Held without Link she must add none.
                int rows = (Progress.Current.EffectSummary(Effects.EffectId.JobDamage)?.Length ?? 0)
                         + (Progress.Current.EffectSummary(Effects.EffectId.JobBlock)?.Length ?? 0)
                         + (Progress.Current.EffectSummary(Effects.EffectId.JobMovement)?.Length ?? 0)
                         + (Progress.Current.EffectSummary(Effects.EffectId.JobStamina)?.Length ?? 0)
                         + (Progress.Current.EffectSummary(Effects.EffectId.JobHealth)?.Length ?? 0)
                         + (Progress.Current.EffectSummary(Effects.EffectId.JobResistances)?.Length ?? 0)
                         + (Progress.Current.EffectSummary(Effects.EffectId.JobRestoration)?.Length ?? 0);
                aand(ClassTrees.Chosen(p) == seeress.Key && rows == 0,
                    $"held without Link: chosen {ClassTrees.Chosen(p)}, class rows {rows} (expected the Seeress, 0 - she gives nothing)");
                aand(Encounters.Halls.HallsClassWindow.Offers(p), "the altar offers another class though her node is taken");

                aand(Subclasses.Activate(p, weaver) && ClassTrees.Chosen(p) == weaver.Key, "switched to the Element Weaver: chosen " + ClassTrees.Chosen(p));
                var weaverTree = ClassTrees.Of(weaver.Key);
                // TestFree is forced off only while the two budgets are computed, so they reflect
                // real points. The previous value is then put back.
                bool weaverFree = ClassTrees.TestFree;
                ClassTrees.TestFree = false;
                int wb = ClassTrees.Budget(p, weaverTree), sb = ClassTrees.Budget(p, tree);
                ClassTrees.TestFree = weaverFree;
                // The check passes if the Weaver budget matches the Seeress budget or equals the
                // Weaver's full point count.
                aand(wb == sb || wb == weaverTree.Points,
                    $"the points go whole to the new tree: Weaver budget {wb} of {weaverTree.Points}, Seeress budget {sb} of {tree.Points}");
                // After the switch, the Seeress save must still hold the same node string that was
                // written earlier.
                aand(p.m_customData.TryGetValue(ClassTrees.SaveKey(seeress.Key), out string kept) && kept == node.Local, "her nodes kept in the save: «" + kept + "»");

                Link.TestTrust = true;
                Link.Hello("selftest", "1");
                Link.Signed("tester", null);
                // This time the only right granted is the Seeress gate, so she must open and her
                // medallion must unlock.
                Link.AllowOnly(new[] { Subclasses.GateOf(seeress) });
                yield return W(0.1f);
                aand(Subclasses.Usable(seeress) && !Encounters.Halls.HallsClassWindow.Locked(tree), "with Link and her right: open, the medallion unlocked");
                aand(Subclasses.Activate(p, seeress) && ClassTrees.Playable(seeress.Key), "taken again at the altar");
                Progress.Current.RecomputeStats();
                yield return W(0.2f);
                int rows2 = (Progress.Current.EffectSummary(Effects.EffectId.JobDamage)?.Length ?? 0)
                          + (Progress.Current.EffectSummary(Effects.EffectId.JobBlock)?.Length ?? 0)
                          + (Progress.Current.EffectSummary(Effects.EffectId.JobMovement)?.Length ?? 0)
                          + (Progress.Current.EffectSummary(Effects.EffectId.JobStamina)?.Length ?? 0)
                          + (Progress.Current.EffectSummary(Effects.EffectId.JobHealth)?.Length ?? 0)
                          + (Progress.Current.EffectSummary(Effects.EffectId.JobResistances)?.Length ?? 0)
                          + (Progress.Current.EffectSummary(Effects.EffectId.JobRestoration)?.Length ?? 0);
                aand(rows2 > 0, $"her taken node works again: class rows {rows2}");
                // Once she is open and her point is spent, the altar must stop offering another
                // class, unlike the no-Link case checked earlier.
                aand(!Encounters.Halls.HallsClassWindow.Offers(p), "open and spent: the altar holds her (the usual rule)");
            }
            finally
            {
                // The cleanup runs even after the early yield break or an exception. It ends the
                // Link session, leaves TestTrust true, and restores or removes the three custom
                // data keys. Stats are recomputed only if Progress.Current exists.
                Link.Goodbye();
                Link.TestTrust = true;
                if (savedChoice != null) p.m_customData[ClassTrees.SaveKey("asc-seeress")] = savedChoice; else p.m_customData.Remove(ClassTrees.SaveKey("asc-seeress"));
                if (savedActive != null) p.m_customData["pt.sub.active"] = savedActive; else p.m_customData.Remove("pt.sub.active");
                if (savedPath != null) p.m_customData["pt.path"] = savedPath; else p.m_customData.Remove("pt.path");
                Progress.Current?.RecomputeStats();
            }
            yield return W(0.1f);
            Line("  ascaccess1205: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
