using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>Hands-free runtime checks.</summary>
    public static partial class SelfTest
    {

        // ====================================================================
        // The Dvergr's Case - a key case is told by what it holds, not by its
        // size or its name. KeyItems is every key setting the game was handed,
        // and the world asks the rule for each room's layout.
        // ====================================================================
        public static IEnumerator CaseRule()
        {
            ErrStart();
            bad = 0;
            yield return W(0.2f);

            // The currency half: every key setting the game was handed.
            var keys = (HashSet<string>)AccessTools.Method(typeof(DungeonKeyCases), "KeyItems").Invoke(null, null);
            Check(keys.Contains("DvergrKeyFragment"),
                "t1489 key items: " + string.Join(AgComma, keys.OrderBy(k => k))
                + " (expected DvergrKeyFragment among them)");

            // The Sealbreaker's fragment case, the blackmarble altar, is one.
            var sealCase = ZNetScene.instance.GetPrefab("blackmarble_altar_crystal");
            // A missing prefab fails the check rather than throwing, since IsKeyCase is only
            // called when sealCase is not null.
            Check(sealCase != null && DungeonKeyCases.IsKeyCase(sealCase),
                "t1489 blackmarble_altar_crystal (Sealbreaker fragment case) is a key case: "
                + (sealCase != null && DungeonKeyCases.IsKeyCase(sealCase)));

            // And a seed, a rock and a crate are not.
            foreach (var n in new[] { "BeechSeeds", "Rock_3", "dvergrprops_crate" })
            {
                var go = ZNetScene.instance.GetPrefab(n);
                // Prefabs absent from this game build are skipped silently. A missing name neither
                // passes nor fails.
                if (go != null)
                    Check(!DungeonKeyCases.IsKeyCase(go), "t1489 " + n + " is not a key case: " + (!DungeonKeyCases.IsKeyCase(go)));
            }

            // And the world asks the rule, not the palette: rooms whose layout holds
            // one (the infested mine's rooms). The sweep loads every room's prefab.
            int rooms = 0, withCase = 0;
            if (DungeonDB.instance != null)
                foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
                {
                    // A null room counts as disabled and is skipped before it can add to the room
                    // total.
                    if (!(room?.m_enabled ?? false))
                        continue;
                    rooms++;
                    // Load is called before Asset is read. The sweep loads every enabled room's
                    // prefab, so it is slow; each is released again once read.
                    room.m_prefab.Load();
                    GameObject prefab = room.m_prefab.Asset;
                    if (prefab == null)
                    {
                        room.m_prefab.Release();
                        continue;
                    }
                    if (Utils.GetEnabledComponentsInChildren<ZNetView>(prefab)
                             .Any(v => v != null && DungeonKeyCases.IsKeyCase(v.gameObject)))
                        withCase++;
                    room.m_prefab.Release();
                }
            // If the database is absent or has no enabled rooms, rooms stays 0 and the check
            // passes vacuously. It fails only when rooms exist and none holds a key case.
            Check(rooms == 0 || withCase > 0,
                "t1489 dungeon rooms " + rooms + ", with a key case in their layout " + withCase
                + " (expected some - the infested mine rooms)");

            Line("  keycases1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // ------------------------------------------------------------------
        // The Jotun Heir: its slams, leap, fissures, armour and class tree.
        // ------------------------------------------------------------------
        public static IEnumerator JotunHeirRhythm(Player p)
        {
            ErrStart();
            bad = 0;
            Settle();
            // rc is the aim point used later by RcLook to face the leap in a known direction.
            Vector3 rc = RcOpen(p, 16f);

            // ChargeEveryNth set to 1 on slams means every slam that qualifies is charged. The
            // two-slam check below expects 2+ slams and 1+ charge, because only a slam that
            // follows an up can start one.
            Mod form = new Mod(Stat.ChargeEveryNth, 1f) { Overs = new Subject[] { Subject.Slam } };

            // The up-and-down, at the attack's own beats: Rhythm of the Giant only starts
            // a slam that an up ran to.
            Clear(p);
            Rows(form, new Mod(Stat.AftershockChance, 1f) { Overs = new Subject[] { Subject.Slam, Subject.ChargedAttack } });
            yield return W(0.3f);
            var sledge = GiveRaw(p, "SledgeStagbreaker");
            p.EquipItem(sledge, true);
            yield return W(0.4f);

            // Counters are read as differences from this snapshot, because they are static and
            // keep counting across tests; a test run earlier would otherwise satisfy or spoil the
            // checks below.
            int slams0 = JotunHeir.RhythmSlams, charges0 = JotunHeir.RhythmCharges, quakes0 = Aftershock.Erupted;
            yield return Slams(appear: false); // the up
            yield return Slams(appear: false); // the down: one should follow

            Check(JotunHeir.RhythmSlams - slams0 >= 2 && JotunHeir.RhythmCharges - charges0 >= 1,
                "Rhythm of the Giant: slams counted " + (JotunHeir.RhythmSlams - slams0) + ", charges " + (JotunHeir.RhythmCharges - charges0) + " (expected 2+, 1+)");
            Check(Aftershock.Erupted - quakes0 >= 1,
                "Second Tremor: aftershocks " + (Aftershock.Erupted - quakes0) + " after a charged slam (expected 1+); last roll: " + Aftershock.Last);

            // The leap, on a club: the secondary attack carries the player off and lands.
            Clear(p);
            Rows(new Mod(Stat.GiantLeap, 1f) { Overs = new Subject[] { Subject.Clubs } }, new Mod(Stat.HeavyLanding, 1f));
            yield return W(0.3f);
            var club = GiveRaw(p, "Club");
            p.EquipItem(club, true);
            yield return W(0.4f);
            RcLook(p, rc);
            yield return W(0.2f);
            var s0 = p.transform.position;
            p.AddStamina(999f);
            // The secondary attack (true) is what Giant's Leap replaces on a club. IsLeap is read
            // at once, while m_currentAttack still holds the attack just started.
            bool go = p.StartAttack(null, true);
            bool leap = JotunHeir.IsLeap(p.m_currentAttack);
            yield return W(2.5f);
            // Only the horizontal distance counts, so rising and falling in the leap does not add
            // to it. 2 m is the least that counts as a leap.
            Vector3 moved = p.transform.position - s0; moved.y = 0f;
            Check(go && leap && moved.magnitude > 2f && JotunHeir.LastLeap.Contains("landed"),
                "Giant's Leap with a club: started " + go + ", leap " + leap + ", moved " + moved.magnitude.ToString("0.0") + " m, " + JotunHeir.LastLeap + " (expected a leap of 2+ m that lands)");

            // And a sledge keeps its own alternate attack.
            var ownSledge = GiveRaw(p, "SledgeStagbreaker");
            p.EquipItem(ownSledge, true);
            yield return W(0.4f);
            // With the leap mod still active, this confirms the mod is limited to clubs and the
            // sledge's own alternate attack stays.
            var ownAlt = ownSledge.HaveSecondaryAttack();
            Check(ownAlt, "Giant's Leap: a sledge offers an alternate attack " + ownAlt + " (expected True)");

            // The long slams: a slam tears a fissure across the ground, and the next
            // slam running along it is counted.
            Clear(p);
            Rows(new Mod(Stat.GroundFissure, 1f));
            yield return W(0.3f);
            var slam = GiveRaw(p, "SledgeStagbreaker");
            p.EquipItem(slam, true);
            yield return W(0.4f);
            int fissures0 = JotunHeir.FissuresMade, runs0 = JotunHeir.FissuresRun;
            yield return Slams(appear: false); // the up
            yield return Slams(appear: false); // the down: meets the fissure of the slam just made
            Check(JotunHeir.FissuresMade - fissures0 >= 2 && JotunHeir.FissuresRun - runs0 >= 1,
                "Split the Earth: fissures made " + (JotunHeir.FissuresMade - fissures0) + ", slams that ran along one " + (JotunHeir.FissuresRun - runs0) + " (expected 2+, 1+)");

            // The long memory: a slam by a burning Greyling remembers the ground, and
            // the burning left on it runs down.
            Clear(p);
            Rows(new Mod(Stat.EarthMemory, 1f));
            yield return W(0.3f);
            var memort = GiveRaw(p, "SledgeStagbreaker");
            p.EquipItem(memort, true);
            yield return W(0.4f);
            var greyling = Mob(p, "Greyling", p.transform.position + p.transform.forward * 2f);
            yield return W(0.6f);
            if (greyling == null)
            {
                Line("  The Earth Remembers: SKIP, no Greyling");
            }
            else
            {
                var mai = greyling.GetComponent<MonsterAI>();
                if (mai)
                    mai.enabled = false; // so the Greyling cannot strike back between the samples
                greyling.SetMaxHealth(5000f);
                // 5000 health keeps the Greyling alive through 400 ignite plus the slams, so the
                // burning left can still be read after them.
                greyling.SetHealth(5000f); // head-room, so burning reads rather than the kill
                AilmentOps.Give(greyling, AilmentGauges.Kind.Ignite, 400f, p);
                yield return W(0.2f);
                var burn = greyling.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                float atStrike = Ailments.FireLeft(burn);
                int pooled = JotunHeir.Remembered;
                yield return Slams(appear: false); // strikes the ground the Greyling stands on
                burn = greyling.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                float afterSlams = Ailments.FireLeft(burn);
                // The check needs both parts. A remembered ground area alone, or fire merely
                // running down, is not enough; burning must be less after the slams than at the
                // strike.
                Check(JotunHeir.Remembered - pooled >= 1 && afterSlams < atStrike,
                    "The Earth Remembers: ground areas " + (JotunHeir.Remembered - pooled) + ", burning left on the Greyling " + atStrike.ToString("0") + " -> " + afterSlams.ToString("0") + " (expected 1+, less)");
                ZNetScene.instance.Destroy(greyling.gameObject);
            }

            // Stone Skin: with a bronze chest equipped the body armour rises by half
            // the piece.
            greyling = null;
            Clear(p);
            // Rows() with no mods gives the unmodded baseline that base0 measures.
            Rows();
            yield return W(0.3f);
            var sledge2 = GiveRaw(p, "ArmorBronzeChest");
            p.EquipItem(sledge2, true);
            yield return W(0.4f);
            float base0 = p.GetBodyArmor();
            Rows(new Mod(Stat.ArmorPct, 0.5f) { Form = Form.More, Overs = new Subject[] { Subject.FromEquipped, Subject.ItemBody } });
            yield return W(0.4f);
            float more = p.GetBodyArmor();
            float piece = sledge2.GetArmor(sledge2.m_quality, sledge2.m_worldLevel);
            // The tolerance is the larger of 1 and a tenth of the piece. For example, a piece of
            // 20 armour expects +10 and accepts between 8 and 12.
            Check(Mathf.Abs(more - base0 - piece * 0.5f) < Mathf.Max(1f, piece * 0.1f),
                "Stone Skin: body armour " + base0.ToString("0.#") + " -> " + more.ToString("0.#") + ", chest piece " + piece.ToString("0.#") + " (expected +" + (piece * 0.5f).ToString("0.#") + ")");

            // Mountain Stance: armour modded to the slam holds only while slamming.
            Rows(new Mod(Stat.ArmorPct, 0.3f) { Form = Form.More, Overs = new Subject[] { Subject.Slam } });
            yield return W(0.3f);
            var greatsword = GiveRaw(p, "SledgeStagbreaker");
            p.EquipItem(greatsword, true);
            yield return W(0.4f);
            float toolBase = p.GetBodyArmor();
            p.AddStamina(999f);
            // A primary attack (false) counts as the slam. The 0.15 s sample falls inside the
            // swing, and the later sample comes after it has eased.
            p.StartAttack(null, false);
            yield return W(0.15f);
            bool slamming = JotunHeir.Slamming;
            float toolGrip = p.GetBodyArmor();
            yield return W(2.2f); // the swing through, the hold eased off again
            float toolAfter = p.GetBodyArmor();
            // The mod is +30% more, and the check asks for more than +25% during the slam and
            // within 0.5 of idle afterwards.
            Check(slamming && toolGrip > toolBase * 1.25f && Mathf.Abs(toolAfter - toolBase) < 0.5f,
                "Mountain Stance: armour " + toolBase.ToString("0.#") + " idle, " + toolGrip.ToString("0.#") + " while slamming (" + slamming + "), " + toolAfter.ToString("0.#") + " after (expected x1.3 only during)");

            // Fortress of the Blow: a slam's stagger fortifies, a plain stagger does not.
            Clear(p);
            Rows(new Mod(Stat.Restore, 5f) { Form = Form.Flat, Overs = new Subject[] { Subject.OfFortification, Subject.Slam }, Gates = new Gate[] { Gate.On(Trigger.Stagger, 0f, Subject.None) } });
            yield return W(0.3f);
            float forti0 = NewResources.Fortification;
            // The last argument marks whether the stagger came from a slam: 0 is a plain stagger
            // and 1 is a slam's. Fortification is read between the two calls, so each step is
            // judged on its own.
            EventNet.Local(Trigger.Stagger, true, Subject.None, 0); // a stagger that is no slam's: must not fortify
            float forti1 = NewResources.Fortification;
            EventNet.Local(Trigger.Stagger, true, Subject.None, 1); // a slam's stagger
            float forti2 = NewResources.Fortification;
            Check(Mathf.Abs(forti1 - forti0) < 0.01f && forti2 > forti1,
                "Fortress of the Blow: fortification " + forti0.ToString("0.#") + " -> " + forti1.ToString("0.#") + " after a plain stagger -> " + forti2.ToString("0.#") + " after a slam stagger (expected unchanged, then more)");
            Clear(p);
            Rows();
            yield return W(0.3f);

            // The class tree: the Jotun Heir's nodes and the points spent on them.
            var heir = ClassTrees.Of("jotun_heir");
            Check(heir != null && heir.Nodes.Count >= 25, "class tree: jotun_heir " + (heir?.Nodes.Count ?? 0) + " nodes from " + ClassTrees.Source + " (expected 25)");
            if (heir != null)
            {
                // The saved choices are cleared, so the spend counts below start from zero points
                // taken.
                p.m_customData.Remove(ClassTrees.SaveKey(heir.Key));

                // The asked surface first.
                var lonely = heir.Local("second_n"); // a second keystone, not linked - not takeable
                // Toggle returns true when it takes the node. Success here means the node was
                // refused. The check also fails when the node is missing.
                bool refused = lonely != null && ClassTrees.Toggle(heir, lonely);
                Check(lonely != null && !refused, "class tree: a node not linked to the start or a taken node refused " + !refused);

                // Four paths out: 8 points, all of them spent.
                foreach (var id in new[] { "rhythm_n", "leap_n", "shoulders_n", "stoneskin_n" })
                    foreach (var n in heir.PathTo(id))
                        ClassTrees.Toggle(heir, n);
                var heirChoices = ClassTrees.Choices(p, heir);
                float carry = Progress.Current?.Stats?.Get(Stat.CarryCapacityPct) ?? 0f;
                // The 0.49 bound lets the +50% carry capacity from the taken nodes pass despite
                // float rounding.
                Check(ClassTrees.Spent(heir, heirChoices) == 8 && carry >= 0.49f,
                    "class tree: took 4 paths -> " + ClassTrees.Spent(heir, heirChoices) + "/" + heir.Points + " points, carry capacity +" + carry.ToString("P0") + " (expected 8/8, +50%)");
                var ninth = heir.Local("wall_s"); // reachable, but there are no points left
                bool overspend = ninth != null && ClassTrees.Toggle(heir, ninth);
                Check(!overspend, "class tree: a ninth node refused when points are spent " + !overspend);

                // And a node given back takes the nodes that hang on it along, with
                // coins on hand to pay for it.
                var rhythm = heir.Local("rhythm_s");
                int goesWith = rhythm != null ? ClassTrees.GoesWith(heir, rhythm, heirChoices) : -1;
                ((Humanoid)Player.m_localPlayer).GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false, false);
                if (rhythm != null)
                    ClassTrees.Toggle(heir, rhythm);
                var afterGiveBack = ClassTrees.Choices(p, heir);
                // 7 is the 8 taken nodes less rhythm_s itself. Each node that depends on it must
                // go too, so exactly 7 − goesWith are left.
                Check(goesWith >= 1 && !afterGiveBack.Contains("rhythm_s") && !afterGiveBack.Contains("rhythm_n")
                    && afterGiveBack.Count == 7 - goesWith,
                    "class tree: rhythm_s given back -> " + goesWith + " more went with it, " + afterGiveBack.Count + " left (expected " + (7 - goesWith) + ")");

                // The window, with the class picked and the zoom at two steps.
                PassiveTree.UI.TreeWindow.Ensure();
                var win = PassiveTree.UI.TreeWindow.Instance;
                win.Open();
                yield return W(2f);
                // Picking a class the way its card does, then closing the wizard behind it.
                AccessTools.Method(typeof(PassiveTree.UI.TreeWindow), "PickClass")
                    .Invoke(win, new object[] { Subclasses.Find("jotun_heir") });
                yield return W(1.5f);
                PassiveTree.UI.SetupWizard.CloseForTest();
                yield return W(0.3f);

                var winTrav = Traverse.Create(win);
                var content = winTrav.Field("content").GetValue<RectTransform>();
                foreach (float z in new[] { 0.35f, 0.6f })
                {
                    winTrav.Field("zoom").SetValue(z);
                    // The zoom field and the content scale are set together, so the screenshot
                    // shows the zoom the window believes it has. Position is reset so the tree
                    // stays in frame.
                    if (content != null) { content.localScale = Vector3.one * z; content.anchoredPosition = Vector2.zero; }
                    yield return W(0.8f);
                    yield return Shot("class-tree-" + (int)(z * 100), 0.4f);
                }
                win.Close();
                yield return W(0.5f);

                Settle();
            }

            Clear(p);
            Rows();
            Line("  jotun: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

    }
}
