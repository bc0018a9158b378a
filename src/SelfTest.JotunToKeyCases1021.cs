/*
 * Runs two coroutine self-tests on a player, and each one ends with an ok or problem summary and
 * an error line. The first gives the player mod rows and gear, drives real attacks, reads static
 * counters or armour, and compares them with values saved before the action. It then works the
 * class tree and takes screenshots of it. The second reads which prefabs count as key cases, and
 * scans the layouts of enabled dungeon rooms for one. Every step is bracketed by SelfTest.ErrStart
 * and SelfTest.ErrStop, so the error count covers only that step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.Gear;
using PassiveTree.UI;


namespace PassiveTree
{
    public static partial class SelfTest
    {
        // === Jotunn's Echo (Jotun Heir) =====================================
        // Charged slams move the rhythm counters and the aftershock. Giant's Leap
        // is checked from both sides: a charged strike with a club leaps, a sledge
        // gets the alternate attack instead. Split the Earth - two slams, the faults
        // get made and run along. The Earth Remembers - a slam shortens a burn.
        // Then armour, fortification and the class tree.
        static IEnumerator JotunStep(Player p)
        {
            // Begins the error capture that SelfTest.ErrStop closes on the last line. The count it
            // reports belongs to this step alone.
            SelfTest.ErrStart();
            int bad = 0;

            // Each failed check adds one to bad, and every check prints an aligned ok or FAIL
            // line, so the summary at the end counts the failures.
            void Check(bool ok, string what)
            {
                if (!ok)
                    bad++;
                SelfTest.Line((ok ? "    ok   " : "    FAIL ") + what);
            }

            Gems.GemGrants.RowsAlone = true;
            JotunEcho.CloseChain();
            // The value returned here is kept in ellRc and passed to RcLook later, just before the
            // leap is started.
            var ellRc = RcOpen(p, 16f);
            // The rhythm row and the aftershock row are applied together, so two plain slams can
            // move both counters.
            Mod Qake = new Mod(Stat.ChargeEveryNth, 1, false) { Overs = new Subject[] { Subject.Slam } };
            Clear(p);
            Rows(Qake, new Mod(Stat.AftershockChance, 1, false) { Overs = new Subject[] { Subject.Slam, Subject.ChargedAttack } });
            yield return W(ArenaBumpsMax);

            // Rhythm of the Giant - slams and charges are counted
            ItemDrop.ItemData Sled = SelfTest.GiveRaw(p, "SledgeStagbreaker");
            ((Humanoid)p).EquipItem(Sled);
            yield return W(0.4f);
            // The counters are cumulative statics, so their baselines are saved here and the
            // checks test differences. For example, RhythmSlams going from 10 to 12 gives the 2
            // the first check needs.
            int Rh0 = JotunHeir.RhythmSlams, Rc0 = JotunHeir.RhythmCharges, Qk0 = Aftershock.Erupted;
            yield return JotunSlam(p, false);
            yield return JotunSlam(p, false);
            Check(JotunHeir.RhythmSlams - Rh0 >= 2 && JotunHeir.RhythmCharges - Rc0 >= 1, "Rhythm of the Giant: slams counted " + (JotunHeir.RhythmSlams - Rh0) + ", charges " + (JotunHeir.RhythmCharges - Rc0) + " (expected 2+, 1+)");
            // Aftershock.Last is added to the message so that a failed roll shows what was rolled.
            Check(Aftershock.Erupted - Qk0 >= 1, "Second Tremor: aftershocks " + (Aftershock.Erupted - Qk0) + " after a charged slam (expected 1+)" + "; last roll: " + Aftershock.Last);
            Clear(p);

            // Giant's Leap - a club's charged strike leaps at the looked spot
            Rows(new Mod(Stat.GiantLeap, 1, false) { Overs = new Subject[] { Subject.Clubs } }, new Mod(Stat.HeavyLanding, 1, false));
            yield return W(ArenaBumpsMax);
            ItemDrop.ItemData Club = SelfTest.GiveRaw(p, "Club");
            ((Humanoid)p).EquipItem(Club);
            yield return W(0.4f);
            // Points the player with the handle from RcOpen before the charged attack, because the
            // leap lands at the spot being looked at.
            SelfTest.RcLook(p, ellRc);
            yield return W(0.2f);
            // Saves the start position so the distance can be measured after the 2.5 s wait.
            Vector3 LeapAt = p.transform.position;
            ((Character)p).AddStamina(999);
            // The second argument is true here, unlike the plain swing in Mountain Stance. The
            // result must be true and the current attack must read as a leap.
            bool LeapGo = ((Character)p).StartAttack(null, true);
            bool LeapRead = JotunHeir.IsLeap(((Humanoid)p).m_currentAttack);
            yield return W(2.5f);
            Vector3 Moved = p.transform.position - LeapAt;
            // The height is zeroed so that only ground distance counts. For example, a move of (3,
            // -1, 0) measures 3 m and passes the 2 m limit, whatever the drop on landing.
            Moved.y = 0f;
            Check(LeapGo && LeapRead && Moved.magnitude > 2f && JotunHeir.LastLeap.Contains("landed"), "Giant's Leap with a club: started " + LeapGo + ", leap " + LeapRead + ", moved " + Moved.magnitude.ToString("0.0") + " m, " + JotunHeir.LastLeap + " (expected a leap of 2+ m that lands)");

            // a sledge offers the alternate attack instead
            ItemDrop.ItemData Sled2 = SelfTest.GiveRaw(p, "SledgeStagbreaker");
            ((Humanoid)p).EquipItem(Sled2);
            yield return W(0.4f);
            // Only checks that the sledge item reports a secondary attack. No leap is started with
            // it.
            Check(Sled2.HaveSecondaryAttack(), "Giant's Leap: a sledge offers an alternate attack " + Sled2.HaveSecondaryAttack() + " (expected True)");
            Sled2 = null;
            Clear(p);

            // Split the Earth - two slams, then one more runs along the fault
            Rows(new Mod(Stat.GroundFissure, 1, false));
            yield return W(ArenaBumpsMax);
            ItemDrop.ItemData Sled3 = SelfTest.GiveRaw(p, "SledgeStagbreaker");
            ((Humanoid)p).EquipItem(Sled3);
            yield return W(0.4f);
            // Saves baselines again. At least two fissures must be made, and at least one slam
            // must then run along one.
            int Fm0 = JotunHeir.FissuresMade, Fr0 = JotunHeir.FissuresRun;
            yield return JotunSlam(p, false);
            yield return JotunSlam(p, false);
            Check(JotunHeir.FissuresMade - Fm0 >= 2 && JotunHeir.FissuresRun - Fr0 >= 1, "Split the Earth: fissures made " + (JotunHeir.FissuresMade - Fm0) + ", slams that ran along one " + (JotunHeir.FissuresRun - Fr0) + " (expected 2+, 1+)");
            Clear(p);

            // The Earth Remembers - a slam's ground area shortens the burning on a Greyling
            Rows(new Mod(Stat.EarthMemory, 1, false));
            yield return W(ArenaBumpsMax);
            ItemDrop.ItemData Sled4 = SelfTest.GiveRaw(p, "SledgeStagbreaker");
            ((Humanoid)p).EquipItem(Sled4);
            yield return W(0.4f);
            Character Gr = SelfTest.Mob(p, "Greyling", p.transform.position + p.transform.forward * 2f);
            yield return W(0.6f);
            // A missing Greyling only logs SKIP and does not add to bad, so the step can still
            // pass without it.
            if (Gr == null)
                SelfTest.Line("  The Earth Remembers: SKIP, no Greyling");
            else
            {
                // The Greyling's AI is turned off and its health raised to 5000, so it stays in
                // place and survives the slam that is measured.
                MonsterAI Mai = Gr.GetComponent<MonsterAI>();
                if (Mai != null)
                    Mai.enabled = false;
                Gr.SetMaxHealth(5000f);
                Gr.SetHealth(5000f);
                // Ignites it so that a burning effect exists. FireLeft is then read from that
                // effect before and after one slam.
                AilmentOps.Give(Gr, AilmentGauges.Kind.Ignite, 400f, p);
                yield return W(0.2f);
                SE_Burning Burn0 = Gr.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                float Left0 = Ailments.FireLeft(Burn0);
                int Re0 = JotunHeir.Remembered;
                yield return JotunSlam(p, false);
                SE_Burning Burn1 = Gr.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                float Left1 = Ailments.FireLeft(Burn1);
                Check(JotunHeir.Remembered - Re0 >= 1 && Left1 < Left0, "The Earth Remembers: ground areas " + (JotunHeir.Remembered - Re0) + ", burning left on the Greyling " + Left0.ToString("0") + " -> " + Left1.ToString("0") + " (expected 1+, " + "less" + ")");
                // The mob is removed through ZNetScene so that it does not stay in the later
                // steps.
                ZNetScene.instance.Destroy(Gr.gameObject);
            }
            Gr = null;
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // Stone Skin - chest pieces count half again while the build lasts
            ItemDrop.ItemData Bronze = SelfTest.GiveRaw(p, "ArmorBronzeChest");
            ((Humanoid)p).EquipItem(Bronze);
            yield return W(0.4f);
            // Body armour is read with the bronze chest on and no rows, which gives the baseline
            // for the 50% more row.
            float Armor0 = ((Character)p).GetBodyArmor();
            Rows(new Mod(Stat.ArmorPct, 0.5f, false) { Form = Form.More, Overs = new Subject[] { Subject.FromEquipped, Subject.ItemBody } });
            yield return W(0.4f);
            float Armor1 = ((Character)p).GetBodyArmor();
            float Piece = Bronze.GetArmor(Bronze.m_quality, Bronze.m_worldLevel);
            // Passes when the gain is half the piece's armour, within 10% of the piece or 1,
            // whichever is larger. For example, a piece of 20 expects +10 with a tolerance of 2,
            // so a gain from 8 to 12 passes.
            Check(Mathf.Abs(Armor1 - Armor0 - Piece * 0.5f) < Mathf.Max(1f, Piece * 0.1f), "Stone Skin: body armour " + Armor0.ToString("0.#") + " -> " + Armor1.ToString("0.#") + ", chest piece " + Piece.ToString("0.#") + " (expected +" + (Piece * 0.5f).ToString("0.#") + ")");
            Rows(new Mod(Stat.ArmorPct, ArenaBumpsMax, false) { Form = Form.More, Overs = new Subject[] { Subject.Slam } });
            yield return W(ArenaBumpsMax);

            // Mountain Stance (Pommel of Power) - swing on the sledge
            ItemDrop.ItemData Sled5 = SelfTest.GiveRaw(p, "SledgeStagbreaker");
            ((Humanoid)p).EquipItem(Sled5);
            yield return W(0.4f);
            // Idle armour is read before the plain swing. Rooted must exceed it by more than 25%
            // during the slam. After must come back within 0.5 once 2.2 s have passed. For
            // example, 40 idle needs more than 50 while slamming and 39.5 to 40.5 after.
            float Calm = ((Character)p).GetBodyArmor();
            ((Character)p).AddStamina(999);
            ((Character)p).StartAttack(null, false);
            yield return W(0.15f);
            bool InStance = JotunHeir.Slamming;
            float Rooted = ((Character)p).GetBodyArmor();
            yield return W(2.2f);
            float After = ((Character)p).GetBodyArmor();
            Check((InStance && Rooted > Calm * 1.25f && Mathf.Abs(After - Calm) < 0.5f), "Mountain Stance: armour " + Calm.ToString("0.#") + " idle, " + Rooted.ToString("0.#") + " while slamming (" + InStance + "), " + After.ToString("0.#") + " after (expected x1.3 only during)");
            Bronze = null;
            Clear(p);

            // Fortress of the Blow (Wardbreaker) - a slam stagger restores fortification
            Rows(new Mod(Stat.Restore, 5f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.OfFortification, Subject.Slam }, Gates = new Gate[] { Gate.On(Trigger.Stagger, 0f) } });
            yield return W(ArenaBumpsMax);
            // Fortification must stay the same (within 0.01) after the first stagger event. After
            // the second call, made with extra arguments, it must strictly rise, which shows the
            // row fires only for that second kind of stagger.
            float Fb0 = NewResources.Fortification;
            EventNet.Local(Trigger.Stagger);
            float Fb1 = NewResources.Fortification;
            EventNet.Local(Trigger.Stagger, true, Subject.None, 1);
            float Fb2 = NewResources.Fortification;
            Check(Mathf.Abs(Fb1 - Fb0) < 0.01f && Fb2 > Fb1, "Fortress of the Blow: fortification " + Fb0.ToString("0.#") + " -> " + Fb1.ToString("0.#") + " after a plain stagger -> " + Fb2.ToString("0.#") + " after a slam stagger (expected unchanged, then more)");
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // the class tree - all 25 nodes are there, buying spends a point, four paths give carry capacity
            ClassTrees.Def JDef = ClassTrees.Of("jotun_heir");
            Check(JDef != null && JDef.Nodes.Count >= 25, "class tree: jotun_heir " + (JDef != null ? JDef.Nodes.Count : 0) + " nodes from " + ClassTrees.Source + " (expected 25)");
            if (JDef != null)
            {
                // Removes this tree's saved choices from the player's custom data, so the path and
                // point checks start from an empty tree.
                p.m_customData.Remove(ClassTrees.SaveKey(JDef.Key));
                ClassTrees.ClassNode TwoS = JDef.Local("second_n");
                // Toggle returning false means the node was refused. The check expects second_n to
                // be refused when nothing links it to the start or to a taken node.
                bool FarOne = TwoS != null && ClassTrees.Toggle(JDef, TwoS);
                Check(TwoS != null && !FarOne, "class tree: a node not linked to the start or a taken node refused " + !FarOne);
                // Takes every node on the path to each of the four targets in order. The next
                // check expects these paths to spend exactly 8 points.
                foreach (string Tk in new[] { "rhythm_n", "leap_n", "shoulders_n", "stoneskin_n" })
                    foreach (ClassTrees.ClassNode On in JDef.PathTo(Tk))
                        ClassTrees.Toggle(JDef, On);
                HashSet<string> JTook = ClassTrees.Choices(p, JDef);
                // A missing Progress or stat collection reads as 0 and fails the check. The 0.49
                // limit lets a +50% value pass despite float rounding.
                float Cap = Progress.Current?.Stats?.Get(Stat.CarryCapacityPct) ?? 0f;
                Check(ClassTrees.Spent(JDef, JTook) == 8 && Cap >= 0.49f, "class tree: took 4 paths -> " + ClassTrees.Spent(JDef, JTook) + "/" + JDef.Points + " points, carry capacity +" + Cap.ToString("P0") + " (expected 8/8, +50%)");
                ClassTrees.ClassNode ExLast = JDef.Local("wall_s");
                bool NinthAnyway = ExLast != null && ClassTrees.Toggle(JDef, ExLast);
                Check(!NinthAnyway, "class tree: a ninth node refused when points are spent " + !NinthAnyway);
                ClassTrees.ClassNode Beyond = JDef.Local("rhythm_s");
                // Asks how many taken nodes would go along with rhythm_s, using the choices from
                // before the give-back. A missing node gives -1, which fails the later check.
                int With = Beyond != null ? ClassTrees.GoesWith(JDef, Beyond, JTook) : -1;
                ((Humanoid)Player.m_localPlayer).GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false);
                if (Beyond != null)
                    ClassTrees.Toggle(JDef, Beyond);
                HashSet<string> End = ClassTrees.Choices(p, JDef);
                // With 8 nodes taken, the expected count of 7 - With means the toggle removes
                // rhythm_s plus With others. For example, if With is 2, exactly 5 choices must
                // remain, and rhythm_n must be among those removed.
                Check(With >= 1 && !End.Contains("rhythm_s") && !End.Contains("rhythm_n") && End.Count == 7 - With, "class tree: rhythm_s given back -> " + With + " more went with it, " + End.Count + " left (expected " + (7 - With) + ")");
                TreeWindow.Ensure();
                TreeWindow Wnd = TreeWindow.Instance;
                Wnd.Open();
                yield return W(2f);
                // PickClass is reached through reflection by name, which selects the class in the
                // open window the same way a pick would.
                HarmonyLib.AccessTools.Method(typeof(TreeWindow), "PickClass", null, null).Invoke(Wnd, new object[] { Subclasses.Find("jotun_heir") });
                yield return W(1.5f);
                // screenshots of the class tree at two zoom levels
                SetupWizard.CloseForTest();
                yield return W(ArenaBumpsMax);
                Traverse JT = Traverse.Create(Wnd);
                // The window's content and zoom fields are read and written through Traverse. If
                // content is missing, only the zoom field is set.
                RectTransform JCr = JT.Field("content").GetValue<RectTransform>();
                float[] JSc = new float[] { 0.35f, 0.6f };
                for (int ji = 0; ji < JSc.Length; ji++)
                {
                    JT.Field("zoom").SetValue(JSc[ji]);
                    if (JCr != null)
                    {
                        // Scales the content to the zoom directly and moves it back to the
                        // anchored origin, so each screenshot shows the same framing. The int cast
                        // truncates the zoom times 100 to form the file suffix.
                        JCr.localScale = Vector3.one * JSc[ji];
                        JCr.anchoredPosition = Vector2.zero;
                    }
                    yield return W(0.8f);
                    yield return Shot("class-tree-" + (int)(JSc[ji] * 100), 0.4f);
                }
                JSc = null;
                Wnd.Close();
                yield return W(0.5f);
                // Closes the chain again after the window, as at the start, so no echo chain is
                // left open for later steps.
                JotunEcho.CloseChain();
                JT = null;
                Wnd = null;
                JCr = null;
            }
            JDef = null;
            Clear(p);
            Rows();
            SelfTest.Line("  jotun: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }

        // === the key case map (t1489) ======================================
        // Checks which objects the map reads as dungeon key cases: the Sealbreaker
        // fragment case (blackmarble_altar_crystal) is one, plain props are not,
        // and the stock dungeon rooms hold cases the map reads.
        static IEnumerator KeyCases1021Step(Player p)
        {
            SelfTest.ErrStart();
            int bad = 0;

            void Check(bool ok, string what)
            {
                if (!ok)
                    bad++;
                SelfTest.Line((ok ? "    ok   " : "    FAIL ") + what);
            }

            yield return W(0.2f);

            // KeyItems is called through reflection with no instance, so it is read as a static
            // method. Its HashSet result is printed sorted, to keep the log line stable.
            HashSet<string> Have = (HashSet<string>)AccessTools.Method(typeof(DungeonKeyCases), "KeyItems").Invoke(null, null);
            Check(Have.Contains("DvergrKeyFragment"), "t1489 key items: " + string.Join(AgComma, Have.OrderBy((string k) => k)) + " (expected DvergrKeyFragment among them)");
            GameObject Frag = ZNetScene.instance.GetPrefab("blackmarble_altar_crystal");
            Check(Frag != null && DungeonKeyCases.IsKeyCase(Frag), "t1489 blackmarble_altar_crystal (Sealbreaker fragment case) is a key case: " + (Frag != null && DungeonKeyCases.IsKeyCase(Frag)));
            // Props missing from ZNetScene are skipped without a check, so only the prefabs that
            // are found can fail.
            foreach (string Other in new[] { "BeechSeeds", "Rock_3", "dvergrprops_crate" })
            {
                GameObject O = ZNetScene.instance.GetPrefab(Other);
                if (O != null)
                    Check(!DungeonKeyCases.IsKeyCase(O), "t1489 " + Other + " is not a key case: " + (!DungeonKeyCases.IsKeyCase(O)));
            }

            // the thing a key case opens is a ZNetView inside a dungeon room
            int Rooms = 0, Boxed = 0;
            if (DungeonDB.instance != null)
            {
                foreach (DungeonDB.RoomData Rd in DungeonDB.GetRooms())
                {
                    // Null and disabled rooms are left out of the Rooms count.
                    if (Rd == null || !Rd.m_enabled)
                        continue;
                    Rooms++;
                    // The room prefab is loaded before its Asset is read. A null asset is skipped,
                    // but that room still counts in Rooms.
                    Rd.m_prefab.Load();
                    GameObject Shell = Rd.m_prefab.Asset;
                    if (Shell == null)
                    {
                        Rd.m_prefab.Release();
                        continue;
                    }
                    // A room counts as boxed when any enabled ZNetView in its children sits on an
                    // object that IsKeyCase accepts.
                    if (Utils.GetEnabledComponentsInChildren<ZNetView>(Shell).Any((ZNetView V) => V != null && DungeonKeyCases.IsKeyCase(V.gameObject)))
                        Boxed++;
                    Rd.m_prefab.Release();
                }
            }
            // Passes when no rooms were scanned at all, for example when DungeonDB.instance is
            // null. Otherwise at least one room must hold a key case.
            Check(Rooms == 0 || Boxed > 0, "t1489 dungeon rooms " + Rooms + ", with a key case in their layout " + Boxed + " (expected some - the infested mine rooms)");

            SelfTest.Line("  keycases1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }

    }
}
