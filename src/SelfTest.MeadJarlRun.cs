/*
 * Runs one long coroutine that tests a mead-throwing class in the live game, section by section,
 * from taking and throwing a bottle to the barrel aura and Mead Courage. Before the try it saves
 * the character's class keys, tree allocation, choices and debug nodes, then strips the tree to
 * the root and stages the player, camera and environment through the shared MeadRun object. Each
 * section sets its rows with Rows, calls MeadJarl.Reset, spawns targets, acts, and hands a pass
 * condition and message to run.Check. The checks read MeadJarl and related static counters as
 * differences taken around each action, so earlier sections never shift a later result. The
 * finally block puts back the tree, class keys, gate and environment, and the closing lines reset
 * MeadJarl and print the problem count and the error summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The mead-throwing class's run: a bottle taken and thrown, the drink, the elements, the
        /// projectile rows on a bottle, the brew, the buffs, the gift to an ally, the barrel on the back,
        /// its aura and the courage a mead gives, each with its scaling row.
        /// </summary>
        static IEnumerator MeadJarlRun(Player p)
        {
            // The run object carries the player, the camera and HUD snapshot, the spawned
            // positions and the problem counter, which its helpers such as Setup, Give, Throw,
            // Check and Tidy read and write throughout.
            var run = new MeadRun();
            run.p = p;
            // Paired with ErrStop on the last line, whose result is printed as the run's error
            // summary.
            ErrStart();
            // The closing summary prints OK only while run.bad is still zero.
            run.bad = 0;
            // Class keys are removed before the tree is taken off so the run starts with no class
            // chosen and no barrel stored; the keys are copied to a list first because the
            // dictionary cannot change while it is being enumerated. The finally block puts them
            // back from savedCustom.
            var savedCustom = run.p.m_customData.Where(kv => kv.Key.StartsWith("pt.class.") || kv.Key == "pt.sub.active"
                || kv.Key == "pt.meadjarl.barrel").ToList();
            // Only the keys with the class prefix are matched here; the active-subclass key and
            // the barrel key are removed by exact name on the next two lines.
            foreach (var key in run.p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList())
                run.p.m_customData.Remove(key);
            run.p.m_customData.Remove("pt.sub.active");
            run.p.m_customData.Remove("pt.meadjarl.barrel");
            // Stats are recomputed once the class keys are gone, so the row summary printed below
            // reflects the character without a chosen class.
            Progress.Current?.RecomputeStats();
            var progress = Progress.Current;
            // These are new collections built from the live ones, so the Clear calls below leave
            // them intact for the finally block to copy back.
            var allocated = new HashSet<string>(progress.Allocated);
            var choices = new Dictionary<string, int>(progress.Choices);
            var debugNodes = new HashSet<string>(progress.DebugNodes);
            // The count is reduced by one to match the stripped tree below, which keeps "root" as
            // its only node.
            Line(string.Format("  the character's own rows (tree {0} nodes): {1}", allocated.Count - 1, RowSummary()));
            // These defaults let the finally block tell what was touched: a null gate skips the
            // gate restore, and a null env skips the environment restore.
            string gate = null;
            bool gateWas = false;
            EnvMan env = null;
            bool envDebug = false;
            float envTime = 0.5f;
            try
            {
            // The tree is reduced to the single "root" node and AfterChange is applied before the
            // baseline summary, so that summary shows the rows with no nodes taken.
            progress.Allocated.Clear();
            progress.Allocated.Add("root");
            progress.Choices.Clear();
            progress.DebugNodes.Clear();
            progress.AfterChange();
            Line("  baseline with the tree taken off: " + RowSummary());
            run.mark = new int[16];

            // When the class definition is not found, the gate name falls back to a fixed string
            // so the gate can still be toggled and restored.
            var def = Subclasses.Find("asc-mead-reaver");
            gate = def != null ? Subclasses.GateOf(def) : "class.asc-mead-reaver";
            gateWas = Link.Allowed(gate);
            // The gate is closed first, so Usable must report false, then opened, so Usable must
            // report true; it stays open for the rest of the run and the finally block restores
            // gateWas.
            Link.Allow(gate, false);
            bool closed = def != null && !Subclasses.Usable(def);
            Link.Allow(gate, true);
            bool open = def != null && Subclasses.Usable(def);
            // All three parts must hold: the definition exists, is not released and needs zero,
            // Usable is false while the gate is closed, and true once it is open. The message
            // prints the inverse of closed so every expected value reads as listed.
            run.Check((def != null && !def.Released && def.Need == 0) & closed & open,
                string.Format("class gate {0}: def {1}, released {2}, need {3}, closed -> usable {4}, open -> usable {5} (expected True, False, 0, False, True)",
                    gate, def != null, def?.Released, def?.Need, !closed, open));

            // The class tree is only logged here, not checked, so a missing tree does not count as
            // a problem.
            var tree = ClassTrees.Of("asc-mead-reaver");
            Line("  class tree on the panel: " + (tree == null
                ? "not loaded (class disabled on the panel or rows not applied yet)"
                : tree.Nodes.Count + " nodes, " + tree.Nodes.Sum(n => n.Node.Mods.Count) + " rows, playable " + ClassTrees.Playable("asc-mead-reaver")));

            // The returned vector is kept as run.fwd and later scaled and added to the player's
            // position to frame shots in front of the character.
            run.fwd = RcOpen(run.p, 16f);
            run.axe = null;
            run.cam0 = GameCamera.instance;
            // The camera distance, HUD state and facing are captured onto the run before staging;
            // 4 is the distance recorded when there is no camera.
            run.dist0 = run.cam0 != null ? run.cam0.m_distance : 4f;
            run.hud0 = Hud.instance != null && Hud.instance.m_userHidden;
            run.face = run.p.transform.rotation;
            run.hidden = new List<Renderer>();
            run.placed = new Dictionary<Character, Vector3>();
            PinSkillRoll();
            // The original time-of-day flag and time are read before they are overwritten, and the
            // finally block writes both back.
            env = EnvMan.instance;
            envDebug = env != null && env.m_debugTimeOfDay;
            envTime = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                // Time of day is pinned at 0.5 and the weather is forced to Clear, so every
                // section runs under the same light and environment.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }
            // No rows are active while Setup runs.
            Rows(Array.Empty<Mod>());
            // Yielding the nested enumerator makes this coroutine continue only after Setup has
            // finished.
            yield return run.Setup();
            yield return W(2.5f);

            // Everything from the stripped tree to the end of the try touches the tree, the gate or
            // the environment, so the finally block puts those back even when setup or a section
            // throws or the coroutine is stopped.
                // --- Bottle in Hand ---
                Rows(new[] { Flag(Stat.BottleInHand) });
                MeadJarl.Reset();
                yield return W(0.3f);
                // Six bottles are given, which covers the hit, the miss and the drink in this
                // section.
                var item = run.Give("MeadHealthMinor", 6);
                run.Ready();
                bool taken = MeadJarl.Take(run.p, item);
                yield return W(0.7f);
                // The right-hand item hash stored on the ZDO is compared with the prefab name's
                // stable hash, so the bottle must appear in hand on the networked state, not only
                // locally.
                int visual = run.p.m_nview.GetZDO().GetInt(ZDOVars.s_rightItem, 0);
                bool inHand = visual == "MeadHealthMinor".GetStableHashCode();
                // With no axe recorded on the run, this part passes; otherwise the axe must be the
                // hidden right-hand item.
                bool axeOnBack = run.axe == null || run.p.m_hiddenRightItem == run.axe;
                run.Check(taken && MeadJarl.Held == item && inHand && run.p.m_rightItem == null && axeOnBack,
                    string.Format("Bottle in Hand: taken {0}, in-hand visual {1}, weapon on the back {2} (expected True, True, True)", taken, inHand, axeOnBack));
                // The boar is placed 7 m straight ahead and 0.2 m above that point.
                var boar = run.Spawn(run.Ahead(7f, 0f) + Vector3.up * 0.2f, "Boar");
                yield return W(0.6f);
                yield return run.Frame(boar.GetCenterPoint(), -55f, 3.4f);
                yield return run.Shot("bottle-in-hand");

                // Inventory count, throws and bottle hits are snapshotted before the throw so the
                // checks compare differences rather than totals.
                int countA = run.Count("MeadHealthMinor");
                int countB = MeadJarl.Thrown;
                int countC = MeadJarl.BottleHits;
                float valueA = boar.GetHealth();
                yield return run.Throw("MeadHealthMinor", boar.GetCenterPoint(), "throw", 0.14f, true);
                // The angle is read from what the release recorded and must be under 30 degrees.
                run.Check(MeadJarl.LastFaceAngle < 30f,
                    string.Format("Bottle in Hand faces the throw: {0:0.#}° between the body and the bottle's way at the release, turned away before the swing (expected under 30)", MeadJarl.LastFaceAngle));
                yield return W(0.4f);

                // The damage must lie strictly between 0.5 and 1.6 times the recorded bottle
                // damage; for a recorded 20 the boar must lose more than 10 and less than 32.
                float dealt = valueA - boar.GetHealth();
                run.Check(MeadJarl.Thrown - countB == 1 && run.Count("MeadHealthMinor") == countA - 1 && MeadJarl.BottleHits - countC == 1
                        && dealt > MeadJarl.LastBottleDamage * 0.5f && dealt < MeadJarl.LastBottleDamage * 1.6f,
                    string.Format("Bottle in Hand throw: thrown {0}, meads {1} -> {2}, hits {3}, damage {4:0.#} of {5:0.#} blunt, stamina {6:0.#}, struck {7}, {8} (expected 1, -1, 1, about the blunt)",
                        MeadJarl.Thrown - countB, countA, run.Count("MeadHealthMinor"), MeadJarl.BottleHits - countC, dealt, MeadJarl.LastBottleDamage, MeadJarl.LastStamina, MeadJarl.LastStruck, run.Describe(boar)));
                run.Cues("Bottle in Hand", new[] { MeadJarlFx.Cue.Take, MeadJarlFx.Cue.Throw, MeadJarlFx.Cue.Shatter });
                int meads = run.Count("MeadHealthMinor");
                // This throw aims 9 m ahead and 4 m to the side with no target there, to show that
                // a miss still uses up one bottle.
                yield return run.Throw("MeadHealthMinor", run.Ahead(9f, 4f), null, 0.12f, false);

                run.Check(run.Count("MeadHealthMinor") == meads - 1,
                    string.Format("a miss spends the bottle: {0} -> {1} (expected -1)", meads, run.Count("MeadHealthMinor")));
                // The drink below needs a bottle in hand, so one is taken from the inventory when
                // the miss left the hand empty.
                if (MeadJarl.Held == null)
                    MeadJarl.Take(run.p, run.p.GetInventory().GetAllItems().First(x => MeadJarl.PrefabOf(x) == "MeadHealthMinor"));
                yield return W(0.5f);

                int countD = MeadJarl.Drunk;
                int countE = run.Count("MeadHealthMinor");
                MeadJarl.Drink(run.p);
                yield return W(ArenaFlat);

                var effect = item.m_shared.m_consumeStatusEffect;
                // Unlike the earlier check, the axe must now be back as the right-hand item after
                // drinking, not hidden.
                bool axeBack = run.axe == null || run.p.m_rightItem == run.axe;
                // Drinking must count one drink, remove one bottle, put the item's consume effect
                // on the player and leave the hand empty.
                run.Check(MeadJarl.Drunk - countD == 1 && run.Count("MeadHealthMinor") == countE - 1 && run.p.GetSEMan().HaveStatusEffect(effect.NameHash())
                        && MeadJarl.Held == null && axeBack,
                    string.Format("secondary attack drinks: drunk {0}, meads {1} -> {2}, effect on {3}, axe back {4} (expected 1, -1, True, True)",
                        MeadJarl.Drunk - countD, countE, run.Count("MeadHealthMinor"), run.p.GetSEMan().HaveStatusEffect(effect.NameHash()), axeBack));
                var stats = Stats();
                // Throw speed and preview damage are captured under the bare BottleInHand row as
                // the base for the scaling check.
                float valueB = MeadJarl.ThrowSpeed(stats);
                float valueC = MeadJarl.PreviewDamage(stats, item, 1f).GetTotalDamage();
                Rows(new[] { Flag(Stat.BottleInHand), Pct(Stat.AttackSpeedPct, 0.5f, new[] { Subject.Throwing }), Pct(Stat.DamagePct, 0.5f, new[] { Subject.Throwing }) });
                yield return W(0.3f);

                float speedNow = MeadJarl.ThrowSpeed(Stats());
                float hitNow = MeadJarl.PreviewDamage(Stats(), item, 1f).GetTotalDamage();
                // Both values must be 1.5 times the base; a throw speed of 1.2 must become 1.8,
                // and a 20 damage preview must become 30 within 0.05.
                run.Check(Mathf.Abs(speedNow - valueB * 1.5f) < LumClipMax && Mathf.Abs(hitNow - valueC * 1.5f) < 0.05f,
                    string.Format("Bottle in Hand scaling: throw speed x{0:0.##} -> x{1:0.##} with +50% throwing attack speed, bottle hit {2:0.#} -> {3:0.#} with +50% throwing damage (expected x1.5 each)",
                        valueB, speedNow, valueC, hitNow));
                // Targets, effects and staging are cleared and the locals are nulled, so the
                // coroutine no longer holds references to the despawned boar and the item.
                Despawn(boar);
                Cleanse(run.p);
                run.Tidy();
                item = null;
                boar = null;
                Rows(new[] { Flag(Stat.BottleInHand) });
                MeadJarl.Reset();
                yield return W(0.3f);

                // --- the elements ---
                var elements = new List<string>();
                // Every item prefab in the object database is scanned; entries without an ItemDrop
                // or item data are skipped.
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop?.m_itemData == null) continue;
                    // An unset drop prefab is filled with the prefab itself before the mead tests
                    // read the item; this writes to the prefab's shared item data.
                    drop.m_itemData.m_dropPrefab = drop.m_itemData.m_dropPrefab ?? prefab;
                    if (MeadJarl.IsMead(drop.m_itemData))
                        elements.Add(string.Format("{0} {1}{2} {3:0.#}", prefab.name, MeadJarl.ElementOf(drop.m_itemData),
                            MeadJarl.Slows(drop.m_itemData) ? "+slow" : "", MeadJarl.BaseDamage(drop.m_itemData, 1f).GetTotalDamage()));
                }
                Line("  mead elements: " + string.Join(AgComma, elements));
                // Each pair names a mead and the damage element the class must give it; every
                // mismatch, or a missing item, becomes its own failed check.
                foreach (var (prefab, element) in new[]
                {
                    ("MeadFrostResist", DmgType.Frost), ("MeadPoisonResist", DmgType.Poison), ("BarleyWine", DmgType.Fire),
                    ("MeadHealthMinor", DmgType.Blunt), ("MeadStaminaMinor", DmgType.Blunt), ("MeadEitrMinor", DmgType.Lightning),
                    ("MeadHasty", DmgType.Blunt)
                })
                {
                    var it = ItemOf(prefab);
                    run.Check(it != null && MeadJarl.ElementOf(it) == element,
                        string.Format("element of {0}: {1} (expected {2})", prefab, it == null ? "no item" : MeadJarl.ElementOf(it).ToString(), element));
                }
                var hasty = ItemOf("MeadHasty");
                // MeadHasty is the slowing mead here and MeadHealthMinor the control that must not
                // slow.
                run.Check(hasty != null && MeadJarl.Slows(hasty) && !MeadJarl.Slows(ItemOf("MeadHealthMinor")),
                    string.Format("MeadHasty slows: {0}, MeadHealthMinor does not: {1}", hasty != null && MeadJarl.Slows(hasty), !MeadJarl.Slows(ItemOf("MeadHealthMinor"))));
                // Base damage must grow with the mead's strength, so the major healing mead must
                // out-damage the minor one.
                run.Check(MeadJarl.BaseDamage(ItemOf("MeadHealthMajor"), 1f).GetTotalDamage() > MeadJarl.BaseDamage(ItemOf("MeadHealthMinor"), 1f).GetTotalDamage(),
                    string.Format("base damage by strength: minor {0:0.#}, major {1:0.#} (expected the major higher)",
                        MeadJarl.BaseDamage(ItemOf("MeadHealthMinor"), 1f).GetTotalDamage(), MeadJarl.BaseDamage(ItemOf("MeadHealthMajor"), 1f).GetTotalDamage()));
                boar = run.Spawn(run.Ahead(7f, 0f) + Vector3.up * 0.2f, "Boar");
                yield return W(0.6f);

                run.Give("BarleyWine", 3);
                // The boar's health is stored in valueC before the fire throw; the variable is
                // reused later for other values.
                valueC = boar.GetHealth();
                countE = MeadJarl.BottleHits;
                run.Ready();
                yield return run.Frame(boar.GetCenterPoint(), -50f, 3.8f);
                yield return run.Throw("BarleyWine", boar.GetCenterPoint(), "fire-bottle", -1f, false);
                yield return W(0.4f);

                float fireDealt = valueC - boar.GetHealth();
                // The fire bottle must register exactly one hit, record Fire as its last element
                // and take some health off the boar.
                run.Check(MeadJarl.BottleHits - countE == 1 && MeadJarl.LastElement == DmgType.Fire && fireDealt > 0f,
                    string.Format("BarleyWine bottle: hits {0}, element {1}, dealt {2:0.#} of {3:0.#} (base {4:0.#}) (expected 1, Fire, > 0)",
                        MeadJarl.BottleHits - countE, MeadJarl.LastElement, fireDealt, MeadJarl.LastBottleDamage, MeadJarl.LastBottleBase));
                var meadColour = MeadLook.ColourOf(ItemOf("BarleyWine").m_shared.m_consumeStatusEffect);
                var mist = MeadJarlFx.LastMistColour;
                run.Cues("bottle mist", new[] { MeadJarlFx.Cue.Mist });
                // The mist cue named "PT_MeadMist" must appear in entry 15 of MeadJarlFx.Seen, and
                // the drawn mist must match the mead's colour within 0.01 on each of red, green
                // and blue.
                run.Check(MeadJarlFx.Seen[15].Contains("PT_MeadMist") && Mathf.Abs(mist.r - meadColour.r) < 0.01f && Mathf.Abs(mist.g - meadColour.g) < 0.01f && Mathf.Abs(mist.b - meadColour.b) < 0.01f,
                    "the mist is the mead's colour: drawn " + ColorUtility.ToHtmlStringRGB(mist) + ", the mead's " + ColorUtility.ToHtmlStringRGB(meadColour) + " (expected equal)");
                run.Tidy();

                // --- the projectile rows on a bottle ---
                item = run.Give("MeadHealthMinor", 8);
                // The preview and the first real hit are both taken under the bare BottleInHand
                // row, so the projectile row's effect can be read from both.
                valueB = MeadJarl.PreviewDamage(Stats(), item, 1f).GetTotalDamage();
                yield return run.Throw("MeadHealthMinor", boar.GetCenterPoint(), null, 0.12f, false);
                valueA = MeadJarl.LastBottleDamage;
                Rows(new[] { Flag(Stat.BottleInHand), Pct(Stat.DamagePct, 0.5f, new[] { Subject.Projectile }) });
                yield return W(0.3f);

                float valueD = MeadJarl.PreviewDamage(Stats(), item, 1f).GetTotalDamage();
                yield return run.Throw("MeadHealthMinor", boar.GetCenterPoint(), null, 0.12f, false);
                float hit = MeadJarl.LastBottleDamage;
                // The preview must be 1.5 times the base within 0.05, and the real hit must lie
                // between 1.35 and 1.65 times the earlier hit; a 20 hit must become more than 27
                // and less than 33.
                run.Check(valueB > 0f && Mathf.Abs(valueD - valueB * 1.5f) < 0.05f && hit > valueA * 1.35f && hit < valueA * 1.65f,
                    string.Format("projectile damage row: preview {0:0.#} -> {1:0.#}, real hit {2:0.#} -> {3:0.#} with +50% projectile damage (expected x1.5)",
                        valueB, valueD, valueA, hit));
                Rows(new[] { Flag(Stat.BottleInHand) });
                yield return W(0.3f);

                run.Give("MeadHasty", 2);
                countD = MeadJarl.SlowsApplied;
                yield return run.Throw("MeadHasty", boar.GetCenterPoint(), null, 0.12f, false);
                // A speed of 1 is passed through the boar's status-effect speed modifiers; with a
                // slow of 0.3 it must come out as 0.7.
                float speed = 1f;
                boar.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                float slow = Num("meadjarl.slow");
                // One slow must be applied and more than 0.5 s of it must remain on the boar.
                run.Check(MeadJarl.SlowsApplied - countD == 1 && MeadJarl.SlowLeft(boar) > 0.5f && Mathf.Abs(speed - (1f - slow)) < 0.01f,
                    string.Format("MeadHasty bottle slows: applied {0}, left {1:0.#} s, speed x{2:0.##} (expected 1, > 0.5 s, x{3:0.##})",
                        MeadJarl.SlowsApplied - countD, MeadJarl.SlowLeft(boar), speed, 1f - slow));
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ExtraProjectiles) });
                yield return W(0.3f);

                meads = run.Count("MeadHealthMinor");
                countC = MeadJarl.Thrown;
                countB = MeadJarl.Impacts;
                // The throw, impact and network flight counters are snapshotted so the
                // extra-projectile check can count each separately.
                countA = MeadJarlNet.FlightsSent;
                yield return run.Throw("MeadHealthMinor", boar.GetCenterPoint(), null, 0.12f, false);
                yield return W(0.3f);
                float throwStamina = MeadJarl.ThrowStamina(Stats());
                // One throw with the extra projectile must send two bottles and two network
                // flights and land twice, yet spend one mead; the stamina paid must be twice one
                // throw's stamina, so the copy is paid for too.
                run.Check(MeadJarl.LastVolley == 2 && MeadJarl.Thrown - countC == 1 && run.Count("MeadHealthMinor") == meads - 1 && MeadJarl.Impacts - countB == 2
                        && MeadJarlNet.FlightsSent - countA == 2 && Mathf.Abs(MeadJarl.LastStamina - throwStamina * 2f) < 0.05f,
                    string.Format("+1 projectile: bottles {0}, throws {1}, meads {2} -> {3}, landed {4}, flights sent {5}, stamina {6:0.#} (expected 2, 1, -1, 2, 2, {7:0.#}: the copy pays the throw's stamina)",
                        MeadJarl.LastVolley, MeadJarl.Thrown - countC, meads, run.Count("MeadHealthMinor"), MeadJarl.Impacts - countB, MeadJarlNet.FlightsSent - countA, MeadJarl.LastStamina, throwStamina * 2f));
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ProjectileBounce) });
                yield return W(0.3f);

                int countF = MeadJarl.Bounced;
                countB = MeadJarl.Impacts;
                meads = run.Count("MeadHealthMinor");
                // The throw aims at open ground 6 m ahead and 4 m to the side so the bottle
                // bounces instead of hitting the boar.
                yield return run.Throw("MeadHealthMinor", run.Ahead(6f, -4f), null, 0.12f, false);
                float waited;
                // This polls once per frame for up to 3 s of game time, stopping as soon as no
                // bottle is still in flight.
                for (waited = 0f; waited < 3f && MeadJarl.Flying > 0; waited += Time.deltaTime)
                    yield return null;
                // One ricochet must be carried and used, with two impacts in total, while still
                // spending only one mead.
                run.Check(MeadJarl.LastBounce == 1 && MeadJarl.Bounced - countF == 1 && MeadJarl.Impacts - countB == 2 && run.Count("MeadHealthMinor") == meads - 1,
                    string.Format("+1 ricochet: carried {0}, bounced {1}, shattered {2}, meads {3} -> {4} (expected 1, 1, 2, -1)",
                        MeadJarl.LastBounce, MeadJarl.Bounced - countF, MeadJarl.Impacts - countB, meads, run.Count("MeadHealthMinor")));
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ProjectileBounce), Flag(Stat.ProjectileReturn) });
                yield return W(0.3f);

                int countG = MeadJarl.Returns;
                int countH = MeadJarl.Returned;
                countB = MeadJarl.Impacts;
                float valueE = run.p.GetHealth();
                yield return run.Throw("MeadHealthMinor", run.Ahead(6f, -4f), null, 0.12f, false);
                for (waited = 0f; waited < 4f && MeadJarl.Flying > 0; waited += Time.deltaTime)
                    yield return null;
                // Return Path must send one bottle back and land at least once, and the thrower
                // may lose at most 1 health; the count of bottles that reached the thrower is
                // printed but not checked.
                run.Check(MeadJarl.Returns - countG == 1 && MeadJarl.Impacts - countB >= 1 && run.p.GetHealth() >= valueE - 1f,
                    string.Format("Return Path: sent back {0}, reached the thrower {1}, shattered {2}, own health {3:0} -> {4:0} (expected 1, 1 or it shatters on the way, 1+, not less)",
                        MeadJarl.Returns - countG, MeadJarl.Returned - countH, MeadJarl.Impacts - countB, valueE, run.p.GetHealth()));
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ProjectileChain) });
                yield return W(0.3f);

                // A second boar is placed 3 m to the side of the first so a chain from the first
                // has a target to jump to.
                var second = run.Spawn(run.Ahead(7f, 3f) + Vector3.up * 0.2f, "Boar");
                yield return W(0.6f);
                int countI = MeadJarl.Chained;
                countE = MeadJarl.BottleHits;
                float valueF = second.GetHealth();
                yield return run.Throw("MeadHealthMinor", boar.GetCenterPoint(), null, 0.12f, false);
                for (waited = 0f; waited < 3f && MeadJarl.Flying > 0; waited += Time.deltaTime)
                    yield return null;
                yield return W(0.3f);
                // One chain link must produce two bottle hits and lower the second boar's health,
                // though the throw aimed only at the first.
                run.Check(MeadJarl.Chained - countI == 1 && MeadJarl.BottleHits - countE == 2 && second.GetHealth() < valueF,
                    string.Format("+1 chain: links {0}, bottle hits {1}, the second boar {2:0} -> {3:0} (expected 1, 2, less)",
                        MeadJarl.Chained - countI, MeadJarl.BottleHits - countE, valueF, second.GetHealth()));
                Despawn(second);
                // The tooltip probe is read while the BottleInHand row is active, then again with
                // no rows, and only the first may mention frost.
                var tooltip = PassiveTree.UI.ItemTooltip.DamageProbe(ItemOf("MeadFrostResist"));
                Rows(Array.Empty<Mod>());
                yield return W(0.3f);

                var without = PassiveTree.UI.ItemTooltip.DamageProbe(ItemOf("MeadFrostResist"));
                run.Check(tooltip.Contains("frost") && !without.Contains("frost"),
                    "mead tooltip damage line: with Bottle in Hand [" + tooltip + "], without [" + without + "] (expected frost in the first only)");
                Despawn(boar);
                // The bottle is put away and the boar despawned before the brew section spawns its
                // own targets.
                MeadJarl.PutAway(run.p, true);
                Cleanse(run.p);
                boar = null;
                item = null;
                second = null;
                tooltip = null;

                // --- Battle Brew ---
                var targets = new BrewTargets();
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ShatterVenom) });
                MeadJarl.Reset();
                yield return W(0.3f);

                // Three boars are spread across about 2 m so a single brew splash can reach all of
                // them.
                targets.mobs = new List<Character>
                {
                    run.Spawn(run.Ahead(7f, -1f), "Boar"),
                    run.Spawn(run.Ahead(7f, 0f), "Boar"),
                    run.Spawn(run.Ahead(7.6f, 1f), "Boar")
                };
                yield return W(0.6f);
                // Each boar's health is stored in targets.hp at spawn; targets.Hurt and
                // targets.HealthLine read it back after the poison has run.
                targets.hp = targets.mobs.Select(m => m.GetHealth()).ToArray();
                run.Ready();
                countI = MeadJarl.BrewHits;
                yield return run.Frame(run.Ahead(7f, 0f), -50f, 4.6f);
                yield return run.Throw("MeadHealthMinor", run.Ahead(7f, 0f) + Vector3.up * 0.1f, "battle-brew", -1f, false);

                // The expected brew damage is the brew base times the mead's strength; a base of
                // 10 and a strength of 1.5 give 15, which the recorded brew must match within
                // 0.01.
                float brewExpected = Num("meadjarl.brew-base") * MeadJarl.Strength("MeadHealthMinor");
                // Every boar must carry at least one poisoning stack.
                bool poisoned = targets.mobs.All(m => DamagingAilments.Count(m, Subject.Poisoning, -1L) >= 1);
                run.Check((MeadJarl.BrewHits - countI == 3 && Mathf.Abs(MeadJarl.LastBrewDamage - brewExpected) < 0.01f) & poisoned,
                    string.Format("Battle Brew: enemies hit {0}, poison {1:0.#} (expected 3, {2:0.#} = base x strength {3:0.##}), poison stacks on each [{4}] (expected 1+ each)",
                        MeadJarl.BrewHits - countI, MeadJarl.LastBrewDamage, brewExpected, MeadJarl.Strength("MeadHealthMinor"),
                        string.Join(AgComma, targets.mobs.Select(m => DamagingAilments.Count(m, Subject.Poisoning, -1L)))));
                // The poison is left to run here so health loss can be checked on all three boars
                // later in the section.
                yield return W(3f);

                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ShatterVenom), Pct(Stat.AilmentBuildPct, 1f, new[] { Subject.Poisoning }) });
                yield return W(0.4f);
                second = run.Spawn(run.Ahead(7f, 3.5f), "Boar");
                yield return W(0.5f);
                countH = MeadJarl.BrewHits;
                // Entry 1 of AilmentGauges.LastChance is set to -1 before the throw, so the chance
                // printed in the message cannot be one left from an earlier throw.
                AilmentGauges.LastChance[1] = -1f;
                yield return run.Throw("MeadHealthMinor", second.GetCenterPoint(), null, 0.12f, false);

                int stacks = DamagingAilments.Count(second, Subject.Poisoning, -1L);
                // With +100% poison build, one brew must leave at least two stacks on the fresh
                // boar.
                run.Check(stacks >= 2,
                    string.Format("Battle Brew poison scaling: +100% poison chance -> {0} stacks from one brew, struck {1}, brew hits {2}, poison chance {3:0.##}, {4} (expected 2: 200% chance)",
                        stacks, MeadJarl.LastStruck, MeadJarl.BrewHits - countH, AilmentGauges.LastChance[1], run.Describe(second)));
                Despawn(second);
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ShatterVenom) });
                yield return W(0.3f);

                second = null;
                // Checked after the scaling test so the original three boars have had their poison
                // run the whole time.
                run.Check(targets.mobs.All(targets.Hurt),
                    "Battle Brew: the poison eats health on all three (" + string.Join(AgComma, targets.mobs.Select(targets.HealthLine)) + ")");
                int minorTier = MeadJarl.Tier("MeadHealthMinor");
                int majorTier = MeadJarl.Tier("MeadHealthMajor");
                // A higher brewing tier must give a higher strength, with the major mead ranking
                // above the minor one.
                run.Check(majorTier > minorTier && MeadJarl.Strength("MeadHealthMajor") > MeadJarl.Strength("MeadHealthMinor"),
                    string.Format("strength by brewing tier: minor tier {0} strength {1:0.##}, major tier {2} strength {3:0.##} (expected the major higher)",
                        minorTier, MeadJarl.Strength("MeadHealthMinor"), majorTier, MeadJarl.Strength("MeadHealthMajor")));
                run.Cues("Battle Brew", new[] { MeadJarlFx.Cue.Brew, MeadJarlFx.Cue.Shatter });
                item = run.Give("MeadHealthMinor", 1);
                // The payload is computed under ShatterVenom alone as the base for the area
                // scaling check.
                var bottle = MeadJarl.Payload(run.p, item, Stats());
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ShatterVenom), Pct(Stat.DamagePct, 0.5f, new[] { Subject.Area }), Pct(Stat.AreaPct, 0.5f, new[] { Subject.Throwing }) });
                yield return W(0.3f);

                var scaled = MeadJarl.Payload(run.p, item, Stats());
                // Both the brew and the radius must grow by 1.5 times; a 3 m radius must become
                // 4.5 m.
                run.Check(Mathf.Abs(scaled.Brew - bottle.Brew * 1.5f) < 0.05f && Mathf.Abs(scaled.Radius - bottle.Radius * 1.5f) < LumClipMax,
                    string.Format("Battle Brew scaling: poison {0:0.#} -> {1:0.#} with +50% area damage, radius {2:0.##} -> {3:0.##} m with +50% throwing area (expected x1.5 each)",
                        bottle.Brew, scaled.Brew, bottle.Radius, scaled.Radius));
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ShatterVenom), Pct(Stat.DamagePct, 0.5f, new[] { Subject.Poison, Subject.Area }) });
                yield return W(0.3f);

                // The brew increase must stay under 0.001 in size when the row names both Poison
                // and Area.
                run.Check(Mathf.Abs(MeadJarl.BrewIncrease(Stats())) < 0.001f,
                    string.Format("a «poison area damage» row is left to the hit layer, not counted twice here: {0:P0} (expected 0%)", MeadJarl.BrewIncrease(Stats())));
                // The three brew boars are only despawned here, after the health check above has
                // read them.
                foreach (var mob in targets.mobs)
                    Despawn(mob);
                run.Tidy();
                targets = null;
                item = null;
                bottle = null;

                // --- The Last Drop ---
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.LastDrop) });
                MeadJarl.Reset();
                Cleanse(run.p);
                yield return W(0.3f);
                // A stamina mead is drunk first so a live buff exists for The Last Drop to
                // lengthen.
                yield return run.DrinkOne("MeadStaminaMinor");

                // One more bottle is given only to reach the item's consume effect, whose name
                // hash finds the live copy on the player.
                var drinkEffect = run.Give("MeadStaminaMinor", 1).m_shared.m_consumeStatusEffect;
                var live = run.p.GetSEMan().GetStatusEffect(drinkEffect.NameHash());
                second = run.Spawn(run.Ahead(6f, 0f) + Vector3.up * 0.2f, "Boar");
                yield return W(0.5f);
                run.Ready();
                countI = MeadJarl.Prolonged;
                yield return run.Frame(second.GetCenterPoint(), -40f, 3.6f);
                yield return run.Throw("MeadHealthMinor", second.GetCenterPoint(), "last-drop", -1f, false);

                // The expected extension is smash-extend times the local buff factor; with 2 and 1
                // the live buff must gain 2 s within 0.05.
                float extend = Num("meadjarl.smash-extend") * Effects.LocalBuffFactor();
                run.Check(live != null && MeadJarl.Prolonged - countI == 1 && Mathf.Abs(MeadJarl.AddedTo(live) - extend) < 0.05f,
                    string.Format("The Last Drop: prolonged {0}, added {1:0.##} s to {2} (expected 1, {3:0.##} s)",
                        MeadJarl.Prolonged - countI, MeadJarl.AddedTo(live), drinkEffect.name, extend));
                // Twenty more applications on top of the throw make 21 in all, which must stop at
                // smash-max times the buff factor; with an extension of 2 and a maximum of 10 the
                // total reaches its limit after five.
                for (int i = 0; i < 20; i++)
                    MeadJarl.LastDropOnce(run.p);
                float extendCap = Num("meadjarl.smash-max") * Effects.LocalBuffFactor();
                run.Check(Mathf.Abs(MeadJarl.AddedTo(live) - extendCap) < 0.05f,
                    string.Format("The Last Drop cap: {0:0.#} s after 21 hits (expected {1:0.#})", MeadJarl.AddedTo(live), extendCap));
                run.Cues("The Last Drop", new[] { MeadJarlFx.Cue.LastDrop });
                // The player is cleansed and the mead drunk again each time, so every prolong
                // value starts from a fresh buff rather than one already extended.
                Cleanse(run.p);
                yield return run.DrinkOne("MeadStaminaMinor");

                MeadJarl.LastDropOnce(run.p);
                valueF = MeadJarl.LastProlong;
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.LastDrop), Pct(Stat.BuffDurationPct, 0.5f, Array.Empty<Subject>()) });
                yield return W(0.3f);
                Cleanse(run.p);
                yield return run.DrinkOne("MeadStaminaMinor");

                MeadJarl.LastDropOnce(run.p);
                float prolong = MeadJarl.LastProlong;
                // With +50% buff duration the single prolong must be 1.5 times the base; 2 s must
                // become 3 s.
                run.Check(Mathf.Abs(prolong - valueF * 1.5f) < 0.05f,
                    string.Format("The Last Drop scaling: {0:0.##} s -> {1:0.##} s with +50% buff duration (expected x1.5)", valueF, prolong));
                Despawn(second);
                Cleanse(run.p);
                run.Tidy();
                drinkEffect = null;
                live = null;
                second = null;

                // --- Blend ---
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.ShatterVenom), Flag(Stat.Coupage) });
                MeadJarl.Reset();
                yield return W(0.3f);

                // Four of each mead are given, enough for the five blend throws and the one
                // scaling throw that follows.
                run.Give("MeadHealthMinor", 4);
                run.Give("MeadStaminaMinor", 4);
                // The sequence alternates healing and stamina meads and ends with two stamina
                // meads in a row.
                var order = new[] { "MeadHealthMinor", "MeadStaminaMinor", "MeadHealthMinor", "MeadStaminaMinor", "MeadStaminaMinor" };
                var blendK = new List<float>();
                var blendStacks = new List<int>();
                var brews = new List<float>();
                run.Ready();
                yield return run.Frame(run.Ahead(7f, 0f), -50f, 3.8f);
                // After each throw the blend multiplier, the blend stack count and the brew damage
                // are recorded in order.
                for (countI = 0; countI < order.Length; countI++)
                {
                    yield return run.Throw(order[countI], run.Ahead(7f, 0f), countI == 3 ? "blend" : null, countI == 3 ? 0.05f : 0f, false);
                    blendK.Add(MeadJarl.LastBlendK);
                    blendStacks.Add(MeadJarl.BlendStacks);
                    brews.Add(MeadJarl.LastBrewDamage);
                }
                float step = Num("meadjarl.blend-step");
                // The multipliers must read 1, 1, then rise by one step per throw; with a step of
                // 0.1 they are 1, 1, 1.1, 1.2, 1.3.
                bool multipliers = Mathf.Abs(blendK[0] - 1f) < 0.01f && Mathf.Abs(blendK[1] - 1f) < 0.01f && Mathf.Abs(blendK[2] - (1f + step)) < 0.01f
                    && Mathf.Abs(blendK[3] - (1f + 2f * step)) < 0.01f && Mathf.Abs(blendK[4] - (1f + 3f * step)) < 0.01f;
                // The stacks must read 0, 1, 2, 3, then 0 on the fifth throw, which repeats the
                // previous mead even though its multiplier is the highest.
                bool stacked = blendStacks[0] == 0 && blendStacks[1] == 1 && blendStacks[2] == 2 && blendStacks[3] == 3 && blendStacks[4] == 0;
                // The last brew divided by the first must equal 1 plus three steps; the first brew
                // is raised to at least 0.01 to avoid division by zero.
                run.Check(multipliers & stacked && Mathf.Abs(brews[4] / Mathf.Max(0.01f, brews[0]) - (1f + 3f * step)) < LumClipMax,
                    string.Format("Blend: multipliers [{0}], stacks [{1}], brew {2:0.#} -> {3:0.#} (expected 1, 1, {4:0.00}, {5:0.00}, {6:0.00}; 0, 1, 2, 3, 0)",
                        string.Join(AgComma, blendK.Select(k => k.ToString("0.00"))), string.Join(AgComma, blendStacks), brews[0], brews[4],
                        1f + step, 1f + 2f * step, 1f + 3f * step));
                run.Cues("Blend", new[] { MeadJarlFx.Cue.Blend, MeadJarlFx.Cue.BlendFull });
                yield return run.Throw("MeadHealthMinor", run.Ahead(7f, 0f), null, 0.12f, false);

                // The blend time left is stored under the base rows, and the next throw runs with
                // +50% buff duration.
                valueF = MeadJarl.BlendLeft;
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.Coupage), Pct(Stat.BuffDurationPct, 0.5f, Array.Empty<Subject>()) });
                yield return W(0.3f);
                yield return run.Throw("MeadStaminaMinor", run.Ahead(7f, 0f), null, 0.12f, false);

                float blendLeft = MeadJarl.BlendLeft;
                // The blend must last more than 1.35 times as long; 10 s must become more than
                // 13.5 s.
                run.Check(blendLeft > valueF * 1.35f,
                    string.Format("Blend scaling: the blend holds {0:0.#} s -> {1:0.#} s with +50% buff duration (expected about x1.5)", valueF, blendLeft));
                MeadJarl.PutAway(run.p, true);
                run.Tidy();
                order = null;
                blendK = null;
                blendStacks = null;
                brews = null;

                // --- To Your Health ---
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.GiftThrow), Flag(Stat.ShatterVenom) });
                MeadJarl.Reset();
                yield return W(0.3f);
                // A wolf is spawned as the ally that receives the gift.
                second = run.SpawnWolf(run.Ahead(6f, 0f) + Vector3.up * 0.2f);
                yield return W(0.8f);

                // The wolf is set to 30% of its maximum health, so a maximum of 100 leaves 30 and
                // the gift's healing has room to show.
                second.SetHealth(second.GetMaxHealth() * 0.3f);
                valueF = second.GetHealth();
                live = run.Give("MeadHealthMinor", 4).m_shared.m_consumeStatusEffect;
                run.Ready();
                countI = MeadJarl.Gifts;
                countH = MeadJarlGift.Applied;
                countG = MeadJarl.BrewHits;
                yield return run.Frame(second.GetCenterPoint(), -45f, 3.6f);
                yield return run.Throw("MeadHealthMinor", second.GetCenterPoint(), "to-your-health", -1f, false);

                // The wolf's copy is found by the item's consume-effect name hash, and its healing
                // is compared with the item's own value.
                var copy = second.GetSEMan().GetStatusEffect(live.NameHash()) as SE_Stats;
                valueE = ((SE_Stats)live).m_healthOverTime;
                Line("  potion start effects kept off the gift: [" + MeadJarlGift.LastQuieted + "]");
                // The wolf's copy must carry no start-effect prefabs while the item's own effect
                // keeps its start effects.
                bool bloomless = copy != null
                    && (copy.m_startEffects?.m_effectPrefabs == null || copy.m_startEffects.m_effectPrefabs.Length == 0)
                    && live.m_startEffects != null;
                run.Check(bloomless,
                    string.Format("the gift arrives without the potion's own bloom: start effects on the wolf's copy {0}, the item's own kept {1} (expected 0, unchanged)",
                        copy?.m_startEffects?.m_effectPrefabs?.Length ?? -1, live.m_startEffects?.m_effectPrefabs?.Length ?? -1));
                // The gift must be caught and applied once, heal as much as the item's effect, and
                // leave the brew counter unchanged although ShatterVenom is active.
                run.Check(MeadJarl.Gifts - countI == 1 && MeadJarlGift.Applied - countH == 1 && copy != null && Mathf.Abs(copy.m_healthOverTime - valueE) < 0.05f && MeadJarl.BrewHits == countG,
                    string.Format("To Your Health: caught {0}, applied {1}, wolf under {2} {3}, healing {4:0.#} of {5:0.#}, brew on the ally {6} (expected 1, 1, True, equal, 0)",
                        MeadJarl.Gifts - countI, MeadJarlGift.Applied - countH, live.name, copy != null, copy?.m_healthOverTime, valueE, MeadJarl.BrewHits - countG));
                yield return W(2.5f);

                // The wolf's health after the wait must exceed the 30% value set before the throw.
                run.Check(second.GetHealth() > valueF,
                    string.Format("the wolf heals from the gift: {0:0} -> {1:0}", valueF, second.GetHealth()));
                countF = MeadJarlGift.Refused;
                countA = run.Count("MeadHealthMinor");
                yield return run.Throw("MeadHealthMinor", second.GetCenterPoint(), null, 0.12f, false);

                // A second gift thrown while the wolf still has the effect must be refused, yet
                // still spend the bottle.
                run.Check(MeadJarlGift.Refused - countF == 1 && run.Count("MeadHealthMinor") == countA - 1,
                    string.Format("a second gift while under it is refused ({0}) and the bottle is spent ({1} -> {2}) (expected 1, -1)",
                        MeadJarlGift.Refused - countF, countA, run.Count("MeadHealthMinor")));
                run.Cues("To Your Health", new[] { MeadJarlFx.Cue.Gift });
                // The wolf is cleansed so the boosted gift lands as a fresh effect rather than
                // being refused.
                Cleanse(second);
                Rows(new[] { Flag(Stat.BottleInHand), Flag(Stat.GiftThrow), Pct(Stat.ConsumedBrewEffectPct, 0.5f, new[] { Subject.Mead }) });
                yield return W(0.3f);
                yield return run.Throw("MeadHealthMinor", second.GetCenterPoint(), null, 0.12f, false);

                var boosted = second.GetSEMan().GetStatusEffect(live.NameHash()) as SE_Stats;
                // With +50% mead effect the wolf's copy must heal 1.5 times the item's value
                // within 0.1.
                run.Check(boosted != null && Mathf.Abs(boosted.m_healthOverTime - valueE * 1.5f) < 0.1f,
                    string.Format("To Your Health scaling: healing {0:0.#} with +50% mead effect (expected {1:0.#})", boosted?.m_healthOverTime, valueE * 1.5f));
                Despawn(second);
                MeadJarl.PutAway(run.p, true);
                run.Tidy();
                second = null;
                live = null;

                // --- Passing Cup ---
                Rows(new[] { Flag(Stat.PassingCup) });
                MeadJarl.Reset();
                Cleanse(run.p);
                yield return W(0.3f);
                // The wolf is placed 3 m ahead and 1.5 m to the side, close to the player, to
                // receive a share of the drink.
                second = run.SpawnWolf(run.Ahead(3f, 1.5f));
                yield return W(0.8f);

                live = run.Give("MeadHealthMinor", 2).m_shared.m_consumeStatusEffect;
                run.Ready();
                countA = MeadJarl.Toasts;
                yield return run.Frame(second.GetCenterPoint(), -60f, 4.2f);
                yield return run.DrinkOne("MeadHealthMinor");
                yield return run.Shot("passing-cup");

                var mine = run.p.GetSEMan().GetStatusEffect(live.NameHash());
                var wolfs = second.GetSEMan().GetStatusEffect(live.NameHash());
                float share = Num("meadjarl.toast-share");
                // The wolf's copy must last the player's remaining time times toast-share within
                // 0.6 s; 300 s with a share of 0.5 must give about 150 s.
                run.Check(MeadJarl.Toasts - countA == 1 && mine != null && wolfs != null && Mathf.Abs(wolfs.m_ttl - mine.m_ttl * share) < 0.6f,
                    string.Format("Passing Cup: shared {0}, wolf's copy {1:0.#} s of the drink's {2:0.#} s (expected 1, x{3:0.##})",
                        MeadJarl.Toasts - countA, wolfs?.m_ttl, mine?.m_ttl, share));
                run.Cues("Passing Cup", new[] { MeadJarlFx.Cue.Toast, MeadJarlFx.Cue.Gift });
                valueE = MeadJarl.LastToastRadius;
                Rows(new[] { Flag(Stat.PassingCup), Pct(Stat.AreaPct, 0.5f, Array.Empty<Subject>()) });
                // The player is cleansed before drinking again so the new toast is taken from a
                // fresh drink.
                Cleanse(run.p);
                yield return W(0.3f);
                yield return run.DrinkOne("MeadHealthMinor");

                // With +50% area the toast radius must be 1.5 times the base; 4 m must become 6 m.
                run.Check(Mathf.Abs(MeadJarl.LastToastRadius - valueE * 1.5f) < 0.05f,
                    string.Format("Passing Cup scaling: radius {0:0.#} -> {1:0.#} m with +50% area (expected x1.5)", valueE, MeadJarl.LastToastRadius));
                Despawn(second);
                Cleanse(run.p);
                run.Tidy();
                second = null;
                live = null;

                // --- Aged in the Cask ---
                Rows(Array.Empty<Mod>());
                MeadJarl.Reset();
                Cleanse(run.p);
                yield return W(0.3f);

                var drink = (SE_Stats)run.Give("MeadHealthMinor", 4).m_shared.m_consumeStatusEffect;
                yield return run.DrinkOne("MeadHealthMinor");
                valueE = (run.p.GetSEMan().GetStatusEffect(drink.NameHash()) as SE_Stats)?.m_healthOverTime ?? -1f;
                Cleanse(run.p);
                Rows(new[] { Flag(Stat.CaskAging) });
                yield return W(0.3f);

                run.Ready();
                countA = MeadJarl.Aged;
                yield return run.Frame(run.p.transform.position + run.fwd * 3f, -70f, 3f);
                yield return run.DrinkOne("MeadHealthMinor");
                yield return run.Shot("aged-in-the-cask");

                float aged = (run.p.GetSEMan().GetStatusEffect(drink.NameHash()) as SE_Stats)?.m_healthOverTime ?? -1f;
                // The cask multiplier is one plus cellar-more; with 0.25, a drink healing 50 must
                // heal 62.5 within 0.1.
                valueF = 1f + Num("meadjarl.cellar-more");
                run.Check(MeadJarl.Aged - countA == 1 && Mathf.Abs(aged - valueE * valueF) < 0.1f,
                    string.Format("Aged in the Cask: drink heals {0:0.#} -> {1:0.#} (expected x{2:0.##}, before the game splits it into ticks)", valueE, aged, valueF));
                item = run.Give("MeadHealthMinor", 1);
                Rows(new[] { Flag(Stat.ShatterVenom) });
                yield return W(0.2f);

                // The brew payload and the gift effect multiplier are read under ShatterVenom
                // alone, then again with CaskAging added; both must grow by the cask multiplier.
                valueD = MeadJarl.Payload(run.p, item, Stats()).Brew;
                valueA = MeadJarl.EffectK(Stats(), item);
                Rows(new[] { Flag(Stat.ShatterVenom), Flag(Stat.CaskAging) });
                yield return W(0.2f);

                float agedBrew = MeadJarl.Payload(run.p, item, Stats()).Brew;
                float agedK = MeadJarl.EffectK(Stats(), item);
                run.Check(Mathf.Abs(agedBrew - valueD * valueF) < 0.05f && Mathf.Abs(agedK - valueA * valueF) < 0.01f,
                    string.Format("Aged in the Cask on throws: brew {0:0.#} -> {1:0.#}, gift effect x{2:0.##} -> x{3:0.##} (expected x{4:0.##} each)",
                        valueD, agedBrew, valueA, agedK, valueF));
                run.Cues("Aged in the Cask", new[] { MeadJarlFx.Cue.Aged });
                Cleanse(run.p);
                Rows(new[] { Flag(Stat.CaskAging), Pct(Stat.ConsumedBrewEffectPct, 0.5f, new[] { Subject.Mead }) });
                yield return W(0.3f);
                yield return run.DrinkOne("MeadHealthMinor");

                float agedBoth = (run.p.GetSEMan().GetStatusEffect(drink.NameHash()) as SE_Stats)?.m_healthOverTime ?? -1f;
                // The cask multiplies after the +50% is added, so 50 healing becomes 50 times 1.25
                // times 1.5, about 93.8, within 0.3.
                run.Check(Mathf.Abs(agedBoth - valueE * valueF * 1.5f) < 0.3f,
                    string.Format("Aged in the Cask scaling: with +50% mead effect the drink heals {0:0.#} (expected {1:0.#}: the cask multiplies the sum once)", agedBoth, valueE * valueF * 1.5f));
                Cleanse(run.p);
                // Only the +50% mead-effect row is active for the healing-tick test.
                Rows(new[] { Pct(Stat.ConsumedBrewEffectPct, 0.5f, new[] { Subject.Mead }) });
                yield return W(0.3f);

                // Three foods are eaten to raise maximum health, so the boosted healing can finish
                // without stopping at the maximum; a food not found is skipped.
                foreach (var food in new[] { "YggdrasilPorridge", "SerpentStew", "LoxPie" })
                {
                    var raw = GiveRaw(run.p, food);
                    if (raw != null)
                        run.p.EatFood(raw);
                }
                yield return W(1.5f);

                // Health drops to 15% of the maximum and never below 1, leaving room for the whole
                // heal.
                run.p.SetHealth(Mathf.Max(1f, run.p.GetMaxHealth() * 0.15f));
                valueB = run.p.GetHealth();
                yield return run.DrinkOne("MeadHealthMinor");
                var ticks = run.p.GetSEMan().GetStatusEffect(drink.NameHash()) as SE_Stats;
                // The healing the game will deliver is the tick count times the health per tick;
                // -1 stands in when the effect is not found, which fails the check.
                valueC = ticks != null ? ticks.m_healthOverTimeTicks * ticks.m_healthOverTimeTickHP : -1f;
                // The wait covers the drink's whole healing duration plus 1 s, so every tick has
                // landed before health is read.
                yield return W(drink.m_healthOverTimeDuration + 1f);

                float healed = run.p.GetHealth() - valueB;
                // The ticks must total 1.5 times the plain healing within 0.3, health must have
                // risen by at least 1.4 times it, and the player must still be more than 1 below
                // maximum, so the heal was not cut short by the maximum.
                run.Check(Mathf.Abs(valueC - valueE * 1.5f) < 0.3f && healed >= valueE * 1.4f && run.p.GetHealth() < run.p.GetMaxHealth() - 1f,
                    string.Format("mead potency reaches the healing (core fix): +50% mead effect -> ticks heal {0:0.#}, health {1:0} -> {2:0} of {3:0} (+{4:0.#}) (expected {5:0.#}; before the fix the ticks stayed {6:0.#})",
                        valueC, valueB, run.p.GetHealth(), run.p.GetMaxHealth(), healed, valueE * 1.5f, valueE));
                Cleanse(run.p);
                run.Tidy();
                drink = null;
                item = null;

                // --- Feast before Battle ---
                Rows(new[] { Flag(Stat.FeastDebt) });
                MeadJarl.Reset();
                Cleanse(run.p);
                yield return W(0.3f);

                // Stamina is filled first so the 20 cost is taken in full and the amount spent can
                // be measured exactly.
                run.p.AddStamina(999f);
                float full = run.p.GetStamina();
                run.p.UseStamina(20f);
                float spent = full - run.p.GetStamina();
                // Without a drunk mead the row must change nothing: the full 20 is spent and no
                // debt builds.
                run.Check(Mathf.Abs(spent - 20f) < 0.1f && MeadJarl.Debt < 0.01f,
                    string.Format("Feast before Battle without a drunk mead: spent {0:0.#} of 20, debt {1:0.#} (expected 20, 0)", spent, MeadJarl.Debt));
                yield return run.DrinkOne("MeadStaminaMinor");
                yield return W(0.2f);
                run.Ready();
                yield return run.Frame(run.p.transform.position + run.fwd * 3f, -70f, 3f);

                run.p.AddStamina(999f);
                full = run.p.GetStamina();
                run.p.UseStamina(20f);
                // The measured spend is kept in valueC and the feast share in valueB.
                valueC = full - run.p.GetStamina();
                valueB = Num("meadjarl.feast-share");
                yield return run.Shot("feast-before-battle");

                // With a mead active, the spend now is 20 times one minus the share and the debt
                // is the rest; a share of 0.25 gives 15 spent now and 5 owed.
                run.Check(Mathf.Abs(valueC - 20f * (1f - valueB)) < 0.1f && Mathf.Abs(MeadJarl.Debt - 20f * valueB) < 0.1f,
                    string.Format("Feast before Battle: a 20 cost spends {0:0.#} now, debt {1:0.#} (expected {2:0.#}, {3:0.#})",
                        valueC, MeadJarl.Debt, 20f * (1f - valueB), 20f * valueB));
                // A cost far larger than the cap is charged so the debt must stop at feast-cap.
                run.p.UseStamina(400f);
                float debtCap = Num("meadjarl.feast-cap");
                run.Check(Mathf.Abs(MeadJarl.Debt - debtCap) < 0.1f,
                    string.Format("Feast before Battle cap: debt {0:0.#} (expected {1:0.#})", MeadJarl.Debt, debtCap));
                // Cleansing ends the stamina mead, and stamina is refilled so the repayment can be
                // seen as a drop.
                Cleanse(run.p);
                run.p.AddStamina(999f);
                float staminaBefore = run.p.GetStamina();
                float debt = MeadJarl.Debt;
                MeadJarl.PayForTest(run.p, 2f);
                float paid = debt - MeadJarl.Debt;
                // The repayment is feast-pay times 2, limited by what is owed; a debt of 30 with a
                // rate of 5 pays 10, and stamina must fall by that within 0.2.
                float owed = Mathf.Min(debt, Num("meadjarl.feast-pay") * 2f);
                run.Check(Mathf.Abs(paid - owed) < 0.1f && Mathf.Abs(staminaBefore - run.p.GetStamina() - owed) < 0.2f,
                    string.Format("Feast before Battle repays after the mead ended: {0:0.#} paid out of stamina {1:0.#} -> {2:0.#} (expected {3:0.#})",
                        paid, staminaBefore, run.p.GetStamina(), owed));
                run.Cues("Feast before Battle", new[] { MeadJarlFx.Cue.Feast });
                // The counters are reset both before and after the rows are cleared, so the next
                // section starts from zero.
                MeadJarl.Reset();
                run.Tidy();
                Rows(Array.Empty<Mod>());
                MeadJarl.Reset();
                Cleanse(run.p);
                yield return W(0.3f);

                // --- Cellar on the Back ---
                item = GiveRaw(run.p, "CapeDeerHide");
                if (item != null)
                    run.p.EquipItem(item, true);
                yield return W(0.4f);
                taken = item != null && run.p.m_shoulderItem == item;
                Rows(new[] { ReaverRow(), Flag(Stat.BackCellar) });
                yield return W(ArenaFlat);

                bool capeOff = run.p.m_shoulderItem == null;
                // The cape counts as locked when a new equip attempt fails; a missing cape counts
                // as locked, but then taken is false and the check fails.
                bool capeLocked = item == null || !run.p.EquipItem(item, true);
                // Combined with & so each part is evaluated and the message reports all three.
                run.Check(taken & capeOff & capeLocked,
                    string.Format("the cape's price: cape on {0}, taken off {1}, cannot be put on {2} (expected True, True, True)", taken, capeOff, capeLocked));
                var staminaMead = run.Give("MeadStaminaMinor", 3);
                drink = (SE_Stats)staminaMead.m_shared.m_consumeStatusEffect;
                countA = run.Count("MeadStaminaMinor");
                run.Ready();
                // Putting the stamina mead in the barrel must spend one from the inventory.
                bool put = MeadJarlBarrel.Put(run.p, staminaMead);
                yield return W(1f);

                var barrel = MeadJarlBarrel.Live(run.p);
                valueB = MeadJarlBarrel.K(Stats(), MeadJarlBarrel.Of(run.p));
                // The barrel spreads the drink's stamina over the barrel interval or the drink's
                // own duration, whichever is longer.
                float interval = Mathf.Max(Num("meadjarl.barrel-interval"), drink.m_ttl);
                // The expected rate is the drink's stamina over that interval times the barrel
                // factor; 80 over the longer of 60 and 120 s, times 1.5, gives 1.0 per second.
                valueC = drink.m_staminaOverTime / interval * valueB;
                bool untimed = !(barrel is null) && barrel.m_ttl <= 0f;
                // The barrel must hold the stamina mead, its live effect must have no timer, its
                // rate must match within 0.01, and its factor must equal one plus barrel-effect.
                run.Check(put && run.Count("MeadStaminaMinor") == countA - 1 && MeadJarlBarrel.Of(run.p)?.Prefab == "MeadStaminaMinor"
                        && barrel != null && barrel.m_ttl <= 0f && Mathf.Abs(MeadJarlGift.StaminaRate(barrel) - valueC) < 0.01f
                        && Mathf.Abs(valueB - (1f + Num("meadjarl.barrel-effect"))) < 0.01f,
                    string.Format("Cellar on the Back: put {0}, meads {1} -> {2}, effect on {3} (no timer {4}), stamina {5:0.###}/s (expected {6:0.###}/s = {7:0} over {8:0} s x{9:0.##})",
                        put, countA, run.Count("MeadStaminaMinor"), barrel != null, untimed, MeadJarlGift.StaminaRate(barrel), valueC, drink.m_staminaOverTime, interval, valueB));
                var model = MeadJarlBarrel.ModelOn(run.p.m_visEquipment);
                // A barrel model must be found on the visible equipment with at least one mesh;
                // the ZDO value is printed but not checked.
                run.Check(model != null && model.GetComponentsInChildren<MeshRenderer>().Length != 0,
                    string.Format("a barrel on the back: model {0}, {1} meshes, ZDO {2} (expected a model)",
                        model != null, model?.GetComponentsInChildren<MeshRenderer>().Length ?? 0, run.p.m_nview.GetZDO().GetInt("pt.meadjarl.barrel".GetStableHashCode(), 0)));
                // Stamina is drained to empty before the two-second gain is measured.
                run.p.AddStamina(-999f);
                run.p.UseStamina(999f);
                yield return W(0.2f);

                valueA = run.p.GetStamina();
                // The regeneration timer is held at 999 during the measurement and then set back
                // to 0; the result is only logged, not checked.
                run.p.m_staminaRegenTimer = 999f;
                yield return W(2f);
                float gained = run.p.GetStamina() - valueA;
                run.p.m_staminaRegenTimer = 0f;
                Line(string.Format("  the barrel's stamina over 2 s with the game's regeneration held: +{0:0.##} (expected about {1:0.##})", gained, valueC * 2f));
                yield return run.Frame(run.p.transform.position + run.fwd * 3f, 28f, 2.6f);
                yield return run.Shot("cellar-on-the-back");
                // Drinking the same mead the barrel holds must pause the barrel's copy and remove
                // its live effect.
                yield return run.DrinkOne("MeadStaminaMinor");
                yield return W(0.8f);

                bool paused = MeadJarlBarrel.Paused && MeadJarlBarrel.Live(run.p) == null;
                Cleanse(run.p);
                // The drink's effect is removed directly so the barrel's copy must come back on
                // its own.
                run.p.GetSEMan().RemoveStatusEffect(drink.NameHash(), true);
                yield return W(0.8f);

                run.Check(paused && MeadJarlBarrel.Live(run.p) != null,
                    string.Format("a drink of the same mead pauses the barrel's copy ({0}) and it comes back after ({1}) (expected True, True)", paused, MeadJarlBarrel.Live(run.p) != null));
                countF = run.Count("MeadStaminaMinor");
                // Putting the same mead in again takes it out: the barrel empties, the mead
                // returns to the inventory and the effect ends.
                MeadJarlBarrel.Put(run.p, run.p.GetInventory().GetAllItems().First(x => MeadJarl.PrefabOf(x) == "MeadStaminaMinor"));
                yield return W(0.8f);

                run.Check(MeadJarlBarrel.Of(run.p) == null && run.Count("MeadStaminaMinor") == countF + 1 && MeadJarlBarrel.Live(run.p) == null,
                    string.Format("shift + right-click the same mead takes it out: barrel empty {0}, meads {1} -> {2}, effect gone {3}",
                        MeadJarlBarrel.Of(run.p) == null, countF, run.Count("MeadStaminaMinor"), MeadJarlBarrel.Live(run.p) == null));
                // The mead is put back in so the next check can show that losing the node also
                // returns it.
                MeadJarlBarrel.Put(run.p, run.p.GetInventory().GetAllItems().First(x => MeadJarl.PrefabOf(x) == "MeadStaminaMinor"));
                yield return W(0.8f);

                countG = run.Count("MeadStaminaMinor");
                // Only the reaver row remains, so the barrel row is gone.
                Rows(new[] { ReaverRow() });
                yield return W(ArenaFlat);

                // Losing the row must empty the barrel, return the mead, end the effect and remove
                // the model from the back.
                run.Check(MeadJarlBarrel.Of(run.p) == null && run.Count("MeadStaminaMinor") == countG + 1 && MeadJarlBarrel.Live(run.p) == null
                        && MeadJarlBarrel.ModelOn(run.p.m_visEquipment) == null,
                    string.Format("the node given back returns the mead: barrel empty {0}, meads {1} -> {2}, model gone {3}",
                        MeadJarlBarrel.Of(run.p) == null, countG, run.Count("MeadStaminaMinor"), MeadJarlBarrel.ModelOn(run.p.m_visEquipment) == null));
                run.Cues("Cellar on the Back", new[] { MeadJarlFx.Cue.BarrelFill, MeadJarlFx.Cue.BarrelEmpty });
                Rows(new[] { ReaverRow(), Flag(Stat.BackCellar), Pct(Stat.ConsumedBrewEffectPct, 0.5f, new[] { Subject.Mead }) });
                yield return W(0.3f);

                // The barrel is refilled under +50% mead effect, and its live factor must be 1.5
                // times the earlier one.
                MeadJarlBarrel.Put(run.p, run.p.GetInventory().GetAllItems().First(x => MeadJarl.PrefabOf(x) == "MeadStaminaMinor"));
                yield return W(0.8f);

                float liveK = MeadJarlBarrel.LiveK;
                run.Check(Mathf.Abs(liveK - valueB * 1.5f) < 0.01f,
                    string.Format("Cellar on the Back scaling: barrel effect x{0:0.##} -> x{1:0.##} with +50% mead effect (expected x1.5)", valueB, liveK));
                run.Tidy();
                item = null;
                drink = null;

                // --- Endless Feast ---
                Rows(new[] { ReaverRow(), Flag(Stat.BackCellar), Flag(Stat.EndlessFeast) });
                yield return W(0.3f);

                run.Ready();
                countG = MeadJarlBarrel.AuraApplied;
                // A stamina mead is put in the barrel only when the earlier steps left it empty,
                // since the aura spreads the barrel's mead.
                if (MeadJarlBarrel.Of(run.p) == null)
                    MeadJarlBarrel.Put(run.p, run.Give("MeadStaminaMinor", 1));
                // The wolf is placed 4 m ahead, close to the player for the aura to reach it.
                second = run.SpawnWolf(run.Ahead(4f, 1f));
                yield return W(0.5f);
                yield return run.Frame(second.GetCenterPoint(), -60f, 5f);
                yield return W(2.5f);
                yield return run.Shot("endless-feast");

                // countF is reused to hold the name hash of the aura's effect for the barrel's
                // mead.
                countF = MeadJarlBarrel.AuraNameOf("MeadStaminaMinor").GetStableHashCode();
                // The aura radius is read from the player's ZDO float, 0 when it is unset.
                valueA = run.p.m_nview.GetZDO().GetFloat("pt.meadjarl.aura.r".GetStableHashCode(), 0f);
                // The aura must be active, the wolf must carry the barrel mead's aura effect, the
                // applied counter must have risen, and the radius must equal aura-radius within
                // 0.05.
                run.Check(Auras.IsActive("meadjarl.feast") && second.GetSEMan().HaveStatusEffect(countF) && MeadJarlBarrel.AuraApplied > countG
                        && Mathf.Abs(valueA - Num("meadjarl.aura-radius")) < 0.05f,
                    string.Format("Endless Feast: aura on {0}, wolf under the barrel's mead {1}, applied {2}, radius {3:0.#}, {4} (expected True, True, 1+, {5:0.#})",
                        Auras.IsActive("meadjarl.feast"), second.GetSEMan().HaveStatusEffect(countF), MeadJarlBarrel.AuraApplied - countG, valueA, run.Describe(second), Num("meadjarl.aura-radius")));
                // The player carrying the barrel must not carry the aura's effect.
                run.Check(!run.p.GetSEMan().HaveStatusEffect(countF),
                    string.Format("the bearer never gets its own aura ({0}, expected False)", run.p.GetSEMan().HaveStatusEffect(countF)));
                // The wolf is moved 30 m ahead, well outside the ring, and the new spot is stored
                // in run.placed as well.
                run.placed[second] = run.Ahead(30f, 0f);
                PutAt(second, run.placed[second]);
                yield return W(6f);

                // After the wait the wolf must have lost the aura's effect.
                run.Check(!second.GetSEMan().HaveStatusEffect(countF),
                    string.Format("out of the ring the wolf loses it after the linger ({0}, expected False)", second.GetSEMan().HaveStatusEffect(countF)));
                run.Cues("Endless Feast", new[] { MeadJarlFx.Cue.AuraEnter });
                Rows(new[] { ReaverRow(), Flag(Stat.BackCellar), Flag(Stat.EndlessFeast), Pct(Stat.AreaPct, 0.5f, new[] { Subject.Aura }) });
                yield return W(ArenaFlat);

                float auraRadius = run.p.m_nview.GetZDO().GetFloat("pt.meadjarl.aura.r".GetStableHashCode(), 0f);
                // With +50% aura area the radius on the ZDO must be 1.5 times the earlier value; 5
                // m must become 7.5 m.
                run.Check(Mathf.Abs(auraRadius - valueA * 1.5f) < 0.05f,
                    string.Format("Endless Feast scaling: radius {0:0.#} -> {1:0.#} m with +50% aura area (expected x1.5)", valueA, auraRadius));
                // The barrel is emptied before the rows are cleared.
                MeadJarlBarrel.TakeOut(run.p, true);
                Rows(Array.Empty<Mod>());
                yield return W(1f);

                Despawn(second);
                run.Tidy();
                second = null;

                // --- Mead Courage ---
                Rows(new[] { FortifyRow() });
                MeadJarl.Reset();
                Cleanse(run.p);
                yield return W(1.5f);
                yield return run.DrinkOne("MeadTasty");

                valueA = NewResources.Fortification;
                valueC = NewResources.FortificationLeft;
                Cleanse(run.p);
                yield return W(1.5f);
                Rows(new[] { FortifyRow(), Flag(Stat.TipsyCourage) });
                yield return W(1.5f);

                run.Ready();
                countF = MeadJarl.Revels;
                yield return run.Frame(run.p.transform.position + run.fwd * 3f, -70f, 3f);
                yield return run.DrinkOne("MeadTasty");
                yield return run.Shot("mead-courage");

                // Mead Courage must add revel-hold times the buff factor to the time left within
                // 0.6 s; a base of 10 s with a hold of 5 must reach about 15 s.
                valueB = NewResources.FortificationLeft;
                valueD = Num("meadjarl.revel-hold") * Effects.LocalBuffFactor();
                run.Check(valueA > 0f && MeadJarl.Revels - countF == 1 && Mathf.Abs(valueB - valueC - valueD) < 0.6f,
                    string.Format("Mead Courage: fortification {0:0.#} from the drink's row, holds {1:0.#} s -> {2:0.#} s (expected > 0, +{3:0.#} s)",
                        valueA, valueC, valueB, valueD));
                run.Cues("Mead Courage", new[] { MeadJarlFx.Cue.Revel });
                Cleanse(run.p);
                yield return W(1.5f);

                Rows(new[] { FortifyRow(), Flag(Stat.TipsyCourage), Pct(Stat.BuffDurationPct, 0.5f, Array.Empty<Subject>()) });
                yield return W(1.5f);
                yield return run.DrinkOne("MeadTasty");

                float holds = NewResources.FortificationLeft;
                // With +50% buff duration the gain over the previous hold must exceed 0.4 times
                // the hold; a hold of 5 s must add more than 2 s.
                run.Check(holds - valueB > valueD * 0.4f,
                    string.Format("Mead Courage scaling: holds {0:0.#} s -> {1:0.#} s with +50% buff duration (expected about +{2:0.#} s)", valueB, holds, valueD * 0.5f));
                Cleanse(run.p);
                run.Tidy();
            }
            finally
            {
                // The live collections are refilled in place rather than replaced, with the copies
                // taken before the run.
                progress.Allocated.Clear();
                foreach (var key in allocated)
                    progress.Allocated.Add(key);
                progress.Choices.Clear();
                foreach (var choice in choices)
                    progress.Choices[choice.Key] = choice.Value;
                progress.DebugNodes.Clear();
                foreach (var key in debugNodes)
                    progress.DebugNodes.Add(key);
                // The barrel the run filled is emptied, and the character's own class keys and
                // barrel are put back.
                run.p.m_customData.Remove("pt.meadjarl.barrel");
                foreach (var kv in savedCustom)
                    run.p.m_customData[kv.Key] = kv.Value;
                // Called only after both the tree and the class keys are back, so the character's
                // stats are worked out from its own state.
                progress.AfterChange();
                // The gate is null only when the run stopped before the gate was looked up, and
                // then nothing is restored.
                if (gate != null)
                    Link.Allow(gate, gateWas);
                // The environment is restored only when it was captured at the start.
                if (env != null)
                {
                    env.m_debugTimeOfDay = envDebug;
                    env.m_debugTime = envTime;
                    env.SetForceEnvironment("");
                }
            }

            // These closing lines run only when the coroutine reaches its end; if it throws or is
            // stopped, only the finally block runs.
            MeadJarl.Reset();
            Clear(run.p);
            Rows(Array.Empty<Mod>());
            // Reports OK only when no check added to the problem count.
            Line("  meadjarl: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
