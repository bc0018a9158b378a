/*
 * Runs one coroutine step of the in-game self-test for the ranged technique gems. It saves the
 * player's serialized gem board and installs three Harmony prefixes. For each weapon family it
 * then gives the player a weapon, puts one technique alone on the board, and drives draw, press,
 * alternative, aim and hold inputs through the Rs helpers. Each check is judged from the change in
 * counters kept by BowSkills, CrossbowSkills, BombSkills and SceptreSkills against a baseline read
 * just before. Ranged1121Scene holds the player, two board cells and the spawned dummies, while
 * Ranged1121Marks holds the first dummy and baselines beside the predicates given to RsUntil. The
 * finally block removes the patches, dummies and pods and restores the saved board.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.RangedGroup;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The ranged technique gems: each is put on the board alone, fired
        // at a dummy and measured; the board and the weapons' own attacks
        // come back at the end.
        private static IEnumerator Ranged1121Step(Player p)
        {
            var scene = new Ranged1121Scene();
            scene.p = p;
            // ErrStart pairs with ErrStop in the closing summary line, and acBad is zeroed here so
            // that line counts only this step's failed checks.
            ErrStart();
            acBad = 0;
            GemPlayer.CombatLockOff = true;
            Clear(scene.p);
            Rows();
            scene.p.SetGodMode(true);
            // These three waits run before the patches and before the try, so the finally block
            // does not cover them.
            yield return ToArena(scene.p);
            yield return GbOpenGround(scene.p);
            yield return AuditSpot(scene.p);

            // The serialized board is read before any test board is applied; the finally block
            // parses it back, or falls back to a fresh board when it is null.
            string raw = GemPlayer.Raw;
            // Each Patch call passes its HarmonyMethod as the prefix, and all three stay in force
            // only until UnpatchSelf in the finally block. Priority.Last orders RsCtl after other
            // prefixes on Player.SetControls, which the War Banner key press below calls twice.
            var harmony = new Harmony("pov.selftest.ranged1121");
            harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"),
                new HarmonyMethod(typeof(SelfTest), "RsCtl") { priority = Priority.Last });
            harmony.Patch(AccessTools.Method(typeof(Character), "Damage"),
                new HarmonyMethod(typeof(SelfTest), "RsHit"));
            harmony.Patch(AccessTools.Method(typeof(CriticalHits), "Chance"),
                new HarmonyMethod(typeof(SelfTest), "AscNoCrit"));
            // Board cells at (0,0) and (1,0); the entry under c0's Id is later put on skill button
            // 2 for War Banner.
            scene.c0 = GbAt(0, 0);
            scene.c1 = GbAt(1, 0);
            // Dummies that the step removes itself are also taken out of this list, so the finally
            // block only removes what is still listed.
            scene.foes = new List<Character>();
            // Pinned for the whole step and unpinned in the finally block.
            PinSkillRoll();
            Vector3 forward = scene.p.transform.forward;
            forward.y = 0f;
            // The facing is flattened onto the ground plane, and a near-vertical facing falls back
            // to world forward. Example: a forward of (0, 0.995, 0.1) flattens to (0, 0, 0.1),
            // whose squared length 0.01 is not above 0.01, so Vector3.forward is used.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            // Origin for every dummy and target position built from home, and the spot the player
            // is moved back to after Escape Shot.
            Vector3 home = scene.p.transform.position;
            try
            {
                var marks = new Ranged1121Marks();
                // Starts from an empty board so the catalogue checks and the plain shot see no
                // technique on any weapon.
                yield return ApplyBoard(BoardState.Fresh());

                // GemCatalog.Find is used as a method group, so an unknown id leaves a null entry
                // in place rather than shortening the list, and the first check counts it as a
                // failure.
                List<GemDef> gems = RangedSkills.All.Select<string, GemDef>(GemCatalog.Find).ToList();
                // && binds tighter than ||, so a gem passes as a Technique, or as the Hallowed
                // Ground gem when it is a spell on a button. In the message a gem that is not
                // Rankless gets a trailing '*', and a null entry prints as a lone '*' because
                // g?.Id is null.
                Ac(gems.All(g =>
                    g != null
                    && (g.Role == Role.Technique || g.Id == "tech-hallowed-ground" && g.IsSpell && g.OnButton)
                    && GemCatalog.Own.Contains(g)
                    && GemItems.Opens("PT_GemUncutEffect", g)),
                    "the catalogue: eleven ranged technique gems, cut from the effect blank: "
                    + string.Join(AgComma, gems.Select(g => g?.Id + (g != null && g.Rankless ? "" : "*"))));
                // Find(key)?.Replaces turns a missing gem into null, which never equals a slot, so
                // a missing id fails the check.
                Ac(new Dictionary<string, ActionSlot>
                {
                    { "tech-barrage", ActionSlot.Attack },
                    { "tech-spore-arrow", ActionSlot.AltAttack },
                    { "tech-escape-shot", ActionSlot.AltAttack },
                    { "tech-scatter-bolt", ActionSlot.Attack },
                    { "tech-ap-rounds", ActionSlot.Attack },
                    { "tech-pitch-grenade", ActionSlot.AltAttack },
                    { "tech-cluster-charge", ActionSlot.Attack },
                    { "tech-flash-powder", ActionSlot.AltAttack },
                    { "tech-cooked-fuse", ActionSlot.Attack },
                    { "tech-hallowed-ground", ActionSlot.AltAttack },
                    { "tech-war-banner", ActionSlot.HotbarKey },
                }.All(kv => GemCatalog.Find(kv.Key)?.Replaces == kv.Value),
                    "slots as the catalogue says (attack / alternative attack / hotbar key)");
                // Every skill must carry at least one affix of its own and a non-empty chip array.
                Ac(gems.All(g => g != null && g.Own.Length >= 1 && g.Chips.Length != 0),
                    "every skill carries its own affixes over its chips");
                // Each listed pair must report no clash; any single clashing pair fails the whole
                // check.
                Ac(!GemGrants.Clash(GemCatalog.Find("tech-spore-arrow"), GemCatalog.Find("tech-escape-shot"))
                    && !GemGrants.Clash(GemCatalog.Find("tech-scatter-bolt"), GemCatalog.Find("tech-ap-rounds"))
                    && !GemGrants.Clash(GemCatalog.Find("tech-cluster-charge"), GemCatalog.Find("tech-cooked-fuse"))
                    && !GemGrants.Clash(GemCatalog.Find("tech-barrage"), GemCatalog.Find("tech-spore-arrow"))
                    && !GemGrants.Clash(GemCatalog.Find("tech-barrage"), GemCatalog.Find("tech-scatter-bolt"))
                    && !GemGrants.Clash(GemCatalog.Find("tech-war-banner"), GemCatalog.Find("tech-hallowed-ground")),
                    "clash - never (skill buttons): two alternative attacks of the bow, two attacks of the crossbow or of the bombs, the bow's attack with its alternative, bows with crossbows, the banner with the hallow");
                // Rank is read with a base of 1 at level 15 and must land inside the open range
                // 1.69 to 1.71; the same value is printed in the message.
                Ac(GemCatalog.Rank(GemCatalog.Find("tech-barrage"), 1f, 15) > 1.69f
                    && GemCatalog.Rank(GemCatalog.Find("tech-barrage"), 1f, 15) < 1.71f,
                    string.Format("level 15 of a skill is ×{0:0.00} (1.7)", GemCatalog.Rank(GemCatalog.Find("tech-barrage"), 1f, 15)));

                // Bow: Barrage.
                ItemDrop.ItemData bow = Kit(Give(scene.p, "BowFineWood"));
                scene.p.GetInventory().AddItem("ArrowWood", 200, 1, 0, 0L, "", false, false);
                // The club stays in the inventory as a weapon no ranged technique should touch;
                // later checks require its OnWeapon result to be null.
                ItemDrop.ItemData club = Kit(Give(scene.p, "Club"));
                yield return Wield(scene.p, bow, 4f);
                // Read before any technique is on the board; each later board compares the bow's
                // current Attack to it to tell whether a technique replaced the attack or the
                // bow's own came back.
                Attack bowAttack = bow.m_shared.m_attack;
                // This dummy, 8 m ahead and facing the player, stays for the whole step;
                // Armour-Piercing Rounds fires at it again later.
                marks.foe = scene.Dummy(home + forward * 8f, -forward);
                yield return W(0.6f);
                // Cleared before each measured shot so First and Where below only see this shot's
                // hits.
                rsHits.Clear();
                yield return RsDraw(scene.p, marks.foe.GetCenterPoint(), 0f);
                yield return RsUntil(marks.PlainShotLanded, 2.5f);
                // The HitCount guard keeps First from throwing when nothing hit; plain then stays
                // 0, this check fails, and the Barrage ratio check below has no usable base.
                float plain = HitCount(marks.foe) >= 1 ? rsHits.First(marks.OnFoe).Item2 : 0f;
                Ac(plain > 0f, string.Format("a plain drawn shot hits the dummy for {0:0.#}", plain));
                // Barrage alone at level 1 for the first measurements; the third argument is null
                // here and in every later board.
                yield return ApplyBoard(scene.Board("tech-barrage", 1, null));
                Ac(RangedSkills.OnWeapon(bow, false) == "tech-barrage"
                    && bow.m_shared.m_attack != bowAttack
                    && bow.m_shared.m_secondaryAttack?.m_attackAnimation == ""
                    && RangedSkills.OnWeapon(club, false) == null,
                    "Barrage on the board: the bow's attack is Barrage (" + AltAttacks.MadeBy(bow.m_shared.m_attack)?.Id + "), its alternative untouched, the club's attack its own");
                // Counters are read as differences from these baselines. Four bursts with three
                // ethereal ones means one real arrow and three ethereal arrows, matching a
                // LastBarrageCount of 4.
                int bursts0 = BowSkills.BarrageBursts;
                int ethereal0 = BowSkills.BarrageEthereal;
                rsHits.Clear();
                yield return RsDraw(scene.p, marks.foe.GetCenterPoint(), 0f);
                yield return W(0.12f);
                yield return RsShot(scene.p, marks.foe.GetCenterPoint(), "skill-barrage", 0.05f);
                yield return RsUntil(marks.BarrageLanded, 2.5f);
                // Damage of this volley's hits on the dummy, in the order rsHits recorded them;
                // the first is taken as the real arrow and the second as an ethereal one.
                List<float> barrageHits = rsHits.Where(marks.BarrageOnFoe).Select(x => x.Item2).ToList();
                Ac(BowSkills.LastBarrageCount == 4
                    && BowSkills.BarrageBursts - bursts0 == 4
                    && BowSkills.BarrageEthereal - ethereal0 == 3
                    && barrageHits.Count >= 4,
                    string.Format("Barrage: a line of {0} arrows {1:0.00} s apart, {2} bursts, {3} ethereal, {4} hits on the dummy",
                        BowSkills.LastBarrageCount, BowSkills.LastBarrageInterval,
                        BowSkills.BarrageBursts - bursts0, BowSkills.BarrageEthereal - ethereal0, barrageHits.Count));
                // Both hits are divided by the plain shot. Example: with a plain shot of 20, a
                // first hit of 21 gives 1.05, within 0.12 of 1; a second hit is compared the same
                // way with Ethereal.DamageShare.
                Ac(barrageHits.Count >= 2
                    && Near(barrageHits[0] / plain, 1f, 0.12f)
                    && Near(barrageHits[1] / plain, Ethereal.DamageShare, 0.12f),
                    string.Format("the damage rule: the real arrow {0:0.#} = {1:0.00} of a plain shot (1: its own volley is ethereal, owner 06.12.2026), an ethereal one {2:0.#} = {3:0.00} ({4})",
                        barrageHits.FirstOrDefault(),
                        plain > 0f ? barrageHits.FirstOrDefault() / plain : 0f,
                        barrageHits.Count > 1 ? barrageHits[1] : 0f,
                        plain > 0f && barrageHits.Count > 1 ? barrageHits[1] / plain : 0f,
                        Ethereal.DamageShare));
                // The same crit stat is read under two scopes: Barrage's repeated-hit scope must
                // show at least 25%, while the slotted crossbow repeated-hit scope must stay below
                // 0.1%, showing the affix is bound to Barrage's chips.
                float bowCrit = Stats().Alt(Stat.CritChance, Form.Inc, RangedSkills.Scope("tech-barrage", Subject.Repeated));
                float crossbowCrit = Stats().Alt(Stat.CritChance, Form.Inc, Subjects.Of(Subject.Crossbows, Subject.Repeated).Slotted());
                Ac(Stats().Get(Stat.ExtraProjectiles, RangedSkills.Scope("tech-barrage")) >= 1f && bowCrit >= 0.25f && crossbowCrit < 0.001f,
                    string.Format("its own affixes read over its chips alone: +{0:0} arrow, repeated-hit crit +{1:P0} for the bow's line, {2:P0} for a crossbow",
                        Stats().Get(Stat.ExtraProjectiles, RangedSkills.Scope("tech-barrage")), bowCrit, crossbowCrit));
                // Same gem at level 15; one plain draw is compared with the level 1 real arrow.
                yield return ApplyBoard(scene.Board("tech-barrage", 15, null));
                rsHits.Clear();
                yield return RsDraw(scene.p, marks.foe.GetCenterPoint(), 0f);
                yield return RsUntil(marks.LevelShotLanded, 2.5f);
                float levelled = HitCount(marks.foe) >= 1 ? rsHits.First(marks.LevelOnFoe).Item2 : 0f;
                // Mathf.Max keeps the base at least 0.01 when no Barrage hit was recorded.
                // Example: a level 1 real arrow of 20 and a level 15 shot of 34 give 34 / 20 =
                // 1.70.
                Ac(Near(levelled / Mathf.Max(0.01f, barrageHits.FirstOrDefault()), 1.7f, 0.12f),
                    string.Format("level 15: the real arrow {0:0.#} -> {1:0.#} (×{2:0.00}, 1.7)",
                        barrageHits.FirstOrDefault(), levelled, levelled / Mathf.Max(0.01f, barrageHits.FirstOrDefault())));
                yield return W(1f);

                // Bow: Spore Arrow.
                yield return ApplyBoard(scene.Board("tech-spore-arrow", 1, null));
                // Swapping Barrage for Spore Arrow must hand the bow its stored Attack back while
                // the alternative slot takes the new technique.
                Ac(RangedSkills.OnWeapon(bow, true) == "tech-spore-arrow"
                    && bow.m_shared.m_attack == bowAttack
                    && RangedSkills.OnWeapon(club, true) == null,
                    "Spore Arrow on the board: the bow's alternative attack, the bow's own attack back, the club untouched");
                // Baselines kept on marks beside the wait predicates RsUntil is given; podHits0 is
                // only compared here and stays a local.
                marks.pods0 = BowSkills.PodsPlanted;
                marks.bursts0 = BowSkills.PodBursts;
                int podHits0 = BowSkills.PodHits;
                // Five metres ahead and four to the side. Example: with forward (0,0,1), Cross(up,
                // forward) is (1,0,0), so the spot is home + (4,0,5).
                Vector3 podGround = home + forward * 5f + Vector3.Cross(Vector3.up, forward) * 4f;
                Vector3 podSpot = Floor.Under(podGround + Vector3.up, 2f, 6f);
                yield return RsAlt(scene.p, podSpot + Vector3.up * 0.2f);
                yield return RsUntil(marks.SporesPlanted, 3f);
                yield return RsShot(scene.p, podSpot, "skill-spore-arrow", ArenaBumpsMax);
                int planted = BowSkills.PodsPlanted - marks.pods0;
                // Exactly four newly planted pods (three plus one from its own affix) and at least
                // four standing in total.
                Ac(planted == 4 && BowSkills.Pods >= 4,
                    string.Format("Spore Arrow: {0} pods planted (3 + 1 of its own affix), standing {1}", planted, BowSkills.Pods));
                // The first pod found gets a dummy 0.8 m beyond it along forward; with no pod the
                // dummy stays null and the burst check fails on that.
                CreatedTarget pod = CreatedTargets.All.FirstOrDefault<CreatedTarget>(BowSkills.IsPod);
                Character podDummy = pod != null ? scene.Dummy(pod.transform.position + forward * 0.8f, -forward) : null;
                yield return RsUntil(marks.PodBurst, 3f);
                yield return W(ArenaBumpsMax);
                Ac(BowSkills.PodBursts > marks.bursts0
                    && BowSkills.PodHits > podHits0
                    && podDummy != null
                    && HitCount(podDummy) >= 1,
                    string.Format("an enemy within reach bursts a pod: {0} burst(s), {1} hit(s); the dummy took {2:0.#} (pod damage {3:0.#} = 0.4 of the arrow's)",
                        BowSkills.PodBursts - marks.bursts0, BowSkills.PodHits - podHits0, DamageTaken(podDummy), BowSkills.LastPodDamage));
                // The extra-pieces stat must show only under Spore Arrow's scope: zero under
                // Cluster Charge's scope and zero when read with no scope.
                Ac(Stats().Get(Stat.ExtraPieces, RangedSkills.Scope("tech-spore-arrow")) >= 1f
                    && Stats().Get(Stat.ExtraPieces, RangedSkills.Scope("tech-cluster-charge")) < 0.001f
                    && Stats().Get(Stat.ExtraPieces) < 0.001f,
                    "its +1 pieces are read over the Spore Arrow's chips alone: none for the Cluster Charge, none unscoped");
                // The removed dummy is also dropped from scene.foes, so the finally block only
                // sees dummies still standing.
                if (podDummy != null)
                {
                    Gone(podDummy);
                    scene.foes.Remove(podDummy);
                }
                // Pods are copied to an array first, so fading them cannot disturb the enumeration
                // even if it edits CreatedTargets.All.
                foreach (CreatedTarget target in CreatedTargets.All.Where<CreatedTarget>(BowSkills.IsPod).ToArray())
                {
                    CreatedTargets.Fade(target, false);
                }
                yield return W(0.5f);

                // Bow: Escape Shot.
                yield return ApplyBoard(scene.Board("tech-escape-shot", 1, null));
                Ac(RangedSkills.OnWeapon(bow, true) == "tech-escape-shot" && bow.m_shared.m_attack == bowAttack,
                    "Escape Shot on the board: the bow's alternative attack");
                // Placed 4 m ahead of the player's current spot, put on the floor found under it
                // and raised by ArenaBumpsMax.
                Character escapeDummy = scene.Dummy(
                    Floor.Under(scene.p.transform.position + forward * 4f + Vector3.up, 2f, 6f) + Vector3.up * ArenaBumpsMax,
                    -forward);
                yield return W(0.4f);
                int hops0 = BowSkills.Hops;
                int escapes0 = BowSkills.EscapeShots;
                marks.ch0 = BowSkills.EscapeChills;
                // Position before the shot, from which the hop is measured.
                Vector3 escapeFrom = scene.p.transform.position;
                rsHits.Clear();
                yield return RsAlt(scene.p, escapeDummy.GetCenterPoint());
                // Keeps aiming every frame for 0.6 s of game time; each yield null waits one frame
                // and Time.deltaTime adds that frame's length.
                for (float aimed = 0f; aimed < 0.6f; aimed += Time.deltaTime)
                {
                    RsAim(scene.p, escapeDummy.GetCenterPoint());
                    yield return null;
                }
                yield return RsShot(scene.p, escapeDummy.GetCenterPoint(), "skill-escape-shot", 0.05f);
                yield return RsUntil(marks.EscapeLanded, 2.5f);
                // The hop is the backward distance along forward. Example: starting at z = 0 and
                // ending at z = -3 with forward (0,0,1), the difference is (0,0,3) and its dot
                // with forward is 3, above the required 2.
                float hop = Vector3.Dot(escapeFrom - scene.p.transform.position, forward);
                Ac(BowSkills.Hops == hops0 + 1 && hop > 2f && BowSkills.EscapeShots == escapes0 + 1,
                    string.Format("Escape Shot: a hop of {0:0.0} m back (asked {1:0.0}), {2} undrawn shot(s)",
                        hop, BowSkills.LastHop, BowSkills.EscapeShots - escapes0));
                Ac(BowSkills.EscapeChills > marks.ch0 && HitCount(escapeDummy) >= 1,
                    string.Format("the arrow chills what it hits: {0} chill(s), the dummy hit for {1:0.#}",
                        BowSkills.EscapeChills - marks.ch0, DamageTaken(escapeDummy)));
                if (escapeDummy != null)
                {
                    Gone(escapeDummy);
                    scene.foes.Remove(escapeDummy);
                }
                // After the hop the player stands off home; Move returns them so dummies placed
                // from the player's position below line up with home again.
                yield return W(ArenaFlat);
                Move(scene.p, home);
                yield return W(ArenaBumpsMax);

                // Crossbow: Scatter Bolt.
                ItemDrop.ItemData crossbow = Kit(Give(scene.p, "CrossbowArbalest"));
                scene.p.GetInventory().AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
                yield return Wield(scene.p, crossbow, 4f);
                // Read before any crossbow technique is on the board, for the same comparisons as
                // the bow.
                Attack crossbowAttack = crossbow.m_shared.m_attack;
                yield return ApplyBoard(scene.Board("tech-scatter-bolt", 1, null));
                Ac(RangedSkills.OnWeapon(crossbow, false) == "tech-scatter-bolt"
                    && crossbow.m_shared.m_attack != crossbowAttack
                    && RangedSkills.OnWeapon(bow, false) == null,
                    "Scatter Bolt on the board: the crossbow's attack, the bow's own untouched");
                // Fragment target 4 m ahead, removed again once the Scatter Bolt checks are done.
                Character fragmentDummy = scene.Dummy(home + forward * 4f, -forward);
                yield return W(0.4f);
                yield return scene.Settle();
                marks.fr0 = CrossbowSkills.Fragments;
                int fragmentHits0 = CrossbowSkills.FragmentHits;
                rsHits.Clear();
                yield return RsPress(scene.p, fragmentDummy.GetCenterPoint());
                yield return RsUntil(marks.FragmentsOut, 2f);
                yield return RsShot(scene.p, fragmentDummy.GetCenterPoint(), "skill-scatter-bolt", 0.04f);
                yield return W(0.8f);
                // Seven new fragments (five plus two from its own affix), at least one new
                // fragment hit and at least two hits on the dummy.
                Ac(CrossbowSkills.Fragments - marks.fr0 == 7
                    && CrossbowSkills.FragmentHits > fragmentHits0
                    && HitCount(fragmentDummy) >= 2,
                    string.Format("Scatter Bolt: {0} fragments (5 + 2 of its own affix) in the cone, {1} fragment hit(s), the dummy hit {2} times for {3:0.#}; the last fragment's distance factor {4:0.00}",
                        CrossbowSkills.Fragments - marks.fr0, CrossbowSkills.FragmentHits - fragmentHits0,
                        HitCount(fragmentDummy), DamageTaken(fragmentDummy), CrossbowSkills.LastFragmentFactor));
                // With Scatter Bolt on the board the magazine must still hold one bolt, so its +2
                // projectiles only shape the cone; the out value is discarded.
                Ac(CrossbowMagazine.Capacity(crossbow, Stats(), false, out _) == 1,
                    string.Format("the fragments' +2 projectiles never load the magazine: capacity {0} (1)",
                        CrossbowMagazine.Capacity(crossbow, Stats(), false, out _)));
                if (fragmentDummy != null)
                {
                    Gone(fragmentDummy);
                    scene.foes.Remove(fragmentDummy);
                }

                // Crossbow: Armour-Piercing Rounds.
                float rate0 = CrossbowMagazine.FireRate(crossbow, Stats());
                yield return ApplyBoard(scene.Board("tech-ap-rounds", 1, null));
                int capacity = CrossbowMagazine.Capacity(crossbow, Stats(), false, out _);
                float rate = CrossbowMagazine.FireRate(crossbow, Stats());
                // Capacity 4 is 1 + 2 + 1 as the message breaks it down. Example: rate0 of 1.0 and
                // rate 1.3 give ×1.30, compared with LumClipMax as the tolerance argument.
                Ac(RangedSkills.OnWeapon(crossbow, false) == "tech-ap-rounds" && capacity == 4 && Near(rate / rate0, 1.3f, LumClipMax),
                    string.Format("Armour-Piercing Rounds: the crossbow's attack; a reload loads {0} bolts (1 + 2 + 1 of its own affix), fire rate ×{1:0.00} (1.3)",
                        capacity, rate / rate0));
                yield return scene.Settle();
                int apShots0 = CrossbowSkills.ApShots;
                marks.br0 = CrossbowSkills.ApBreaks;
                rsHits.Clear();
                // Fires at the 8 m dummy from the Barrage checks, which is still standing.
                yield return RsPress(scene.p, marks.foe.GetCenterPoint());
                yield return W(0.05f);
                yield return RsShot(scene.p, marks.foe.GetCenterPoint(), "skill-ap-rounds", LumClipMax);
                yield return RsUntil(marks.ApShot, 2f);
                yield return RsUntil(marks.ApBreak, 1.5f);
                // Needs a new shot, a new armour-break build and a positive Corrosion.On reading
                // on that dummy.
                Ac(CrossbowSkills.ApShots > apShots0 && CrossbowSkills.ApBreaks > marks.br0 && Corrosion.On(marks.foe) > 0f,
                    string.Format("a light bolt: {0} shot(s), armour break built on the dummy to {1:P0} ({2} build(s))",
                        CrossbowSkills.ApShots - apShots0, Corrosion.On(marks.foe), CrossbowSkills.ApBreaks - marks.br0));
                yield return W(0.8f);

                // Crossbow: Pitch Grenade.
                yield return ApplyBoard(scene.Board("tech-pitch-grenade", 1, null));
                Ac(RangedSkills.OnWeapon(crossbow, true) == "tech-pitch-grenade" && crossbow.m_shared.m_attack == crossbowAttack,
                    "Pitch Grenade on the board: the crossbow's alternative attack, its own shot back");
                // Bolt count taken by name before the throw; the same count afterwards shows the
                // flask spent no bolts.
                int bolts0 = scene.p.GetInventory().CountItems("$item_bolt_iron", -1, true);
                int flasks0 = CrossbowSkills.Flasks;
                marks.pt0 = CrossbowSkills.Patches;
                marks.tar0 = CrossbowSkills.Tarred;
                int ignitions0 = CrossbowSkills.Ignitions;
                Vector3 pitchSpot = Floor.Under(home + forward * 7f + Vector3.up, 2f, 6f);
                yield return scene.Settle();
                yield return RsAlt(scene.p, pitchSpot + Vector3.up * ArenaBumpsMax);
                yield return RsUntil(marks.PatchLaid, 4f);
                yield return W(0.4f);
                yield return RsShot(scene.p, pitchSpot, "skill-pitch-grenade", 0.1f);
                int bolts = scene.p.GetInventory().CountItems("$item_bolt_iron", -1, true);
                // Besides new flask and patch counts, at least one live patch and one drawn look
                // must exist, and the bolt count must be unchanged.
                Ac(CrossbowSkills.Flasks > flasks0
                    && CrossbowSkills.Patches > marks.pt0
                    && PitchPatch.Live >= 1
                    && PitchLook.Count >= 1
                    && bolts == bolts0,
                    string.Format("the flask flies and lands: {0} tar patch of {1:0.0} m, drawn {2}, bolts {3} -> {4} (none spent)",
                        CrossbowSkills.Patches - marks.pt0, CrossbowSkills.LastPatchRadius, PitchLook.Count, bolts0, bolts));
                // Placed on the last patch's centre and raised by ArenaBumpsMax, so it stands in
                // the pitch.
                Character tarDummy = scene.Dummy(CrossbowSkills.LastPatchAt + Vector3.up * ArenaBumpsMax, -forward);
                yield return RsUntil(marks.TarApplied, 2f);
                yield return W(0.2f);
                // Tarring is judged twice: the skill's own counter rose, and the dummy's SEMan
                // holds the game's tarred status.
                Ac(CrossbowSkills.Tarred > marks.tar0
                    && tarDummy != null
                    && tarDummy.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectTared),
                    string.Format("an enemy in the pitch is tarred ({0} application(s), status on it {1}; the dummy {2:0.0} m from the patch, on the ground {3})",
                        CrossbowSkills.Tarred - marks.tar0,
                        tarDummy?.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectTared),
                        tarDummy == null ? -1f : Vector3.Distance(tarDummy.transform.position, CrossbowSkills.LastPatchAt),
                        tarDummy?.IsOnGround()));
                // GroundEffects count before ignition. FireAt lights the patch at its last centre
                // directly, and exactly one new ignition, one lit patch and at least one new
                // ground effect are required.
                int ground0 = GroundEffects.All.Count;
                PitchPatch.FireAt(CrossbowSkills.LastPatchAt);
                yield return W(0.5f);
                Ac(CrossbowSkills.Ignitions == ignitions0 + 1 && PitchPatch.Lit == 1 && GroundEffects.All.Count > ground0,
                    string.Format("fire on the pitch ignites it: burning ground laid ({0} patch), {1} lit",
                        GroundEffects.All.Count - ground0, PitchPatch.Lit));
                yield return RsShot(scene.p, pitchSpot, "skill-pitch-grenade-burning", ArenaBumpsMax);
                if (tarDummy != null)
                {
                    Gone(tarDummy);
                    scene.foes.Remove(tarDummy);
                }
                yield return W(0.5f);

                // Bombs: Cluster Charge.
                ItemDrop.ItemData bombs = Kit(Give(scene.p, "BombOoze"));
                bombs.m_stack = 20;
                yield return Wield(scene.p, bombs, 4f);
                // Read before any bomb technique is on the board, as for the other weapons.
                Attack bombAttack = bombs.m_shared.m_attack;
                yield return ApplyBoard(scene.Board("tech-cluster-charge", 1, null));
                Ac(RangedSkills.OnWeapon(bombs, false) == "tech-cluster-charge" && RangedSkills.OnWeapon(crossbow, false) == null,
                    "Cluster Charge on the board: the bombs' attack, the crossbow's own");
                marks.sp0 = BombSkills.Splits;
                int bomblets0 = BombSkills.Bomblets;
                marks.bb0 = BombSkills.BombletBlasts;
                Vector3 clusterSpot = Floor.Under(home + forward * 9f + Vector3.up, 2f, 6f);
                yield return RsPress(scene.p, clusterSpot + Vector3.up * 0.5f);
                yield return RsUntil(marks.Split, 4f);
                yield return RsShot(scene.p, clusterSpot, "skill-cluster-charge", 0.2f);
                yield return RsUntil(marks.BombletsBlown, 3f);
                // Exactly one split and five bomblets (four plus one of its own affix), at least
                // four bomblet blasts, and a radius factor of 0.4 × 1.3 = 0.52.
                Ac(BombSkills.Splits == marks.sp0 + 1
                    && BombSkills.Bomblets - bomblets0 == 5
                    && BombSkills.BombletBlasts - marks.bb0 >= 4
                    && Near(BombSkills.LastBombletArea, 0.52f, LumClipMax),
                    string.Format("Cluster Charge: {0} split, {1} bomblets (4 + 1 of its own affix), {2} bomblet blasts at ×{3:0.00} radius (0.4 × 1.3 of its own area affix)",
                        BombSkills.Splits - marks.sp0, BombSkills.Bomblets - bomblets0,
                        BombSkills.BombletBlasts - marks.bb0, BombSkills.LastBombletArea));
                yield return W(0.5f);

                // Bombs: Flash Powder.
                yield return ApplyBoard(scene.Board("tech-flash-powder", 1, null));
                Ac(RangedSkills.OnWeapon(bombs, true) == "tech-flash-powder" && bombs.m_shared.m_attack == bombAttack,
                    "Flash Powder on the board: the bombs' alternative attack, the throw back");
                // Stack size before the flash; the check requires it unchanged, so the flash
                // spends no bombs.
                int stack0 = bombs.m_stack;
                marks.flash0 = BombSkills.Flashes;
                int dazed0 = BombSkills.Dazed;
                int received0 = Daze.Received;
                // Placed 6 m ahead of the player's current position, on the floor and raised by
                // ArenaBumpsMax.
                Character flashDummy = scene.Dummy(
                    Floor.Under(scene.p.transform.position + forward * 6f + Vector3.up, 2f, 6f) + Vector3.up * ArenaBumpsMax,
                    -forward);
                yield return W(0.4f);
                // The dummy's position is kept before the throw and passed to RsShot below.
                Vector3 flashSpot = flashDummy.transform.position;
                yield return RsAlt(scene.p, flashDummy.GetCenterPoint());
                yield return RsUntil(marks.Flashed, 4f);
                yield return RsShot(scene.p, flashSpot, "skill-flash-powder", 0.05f);
                yield return W(ArenaBumpsMax);
                // The two distances at the end of the message are printed only and take no part in
                // the check.
                Ac(BombSkills.Flashes == marks.flash0 + 1
                    && BombSkills.Dazed > dazed0
                    && Daze.Is(flashDummy)
                    && Daze.Received > received0
                    && bombs.m_stack == stack0,
                    string.Format("Flash Powder: {0} flash of {1:0.0} m, {2} dazed (the dummy dazed {3}), the bomb stack {4} -> {5} (none spent); it went off {6:0.0} m from the dummy, {7:0.0} m from the thrower",
                        BombSkills.Flashes - marks.flash0, BombSkills.LastFlashRadius, BombSkills.Dazed - dazed0,
                        Daze.Is(flashDummy), stack0, bombs.m_stack,
                        Vector3.Distance(BombSkills.LastFlashAt, flashDummy.transform.position),
                        Vector3.Distance(BombSkills.LastFlashAt, scene.p.transform.position)));
                yield return W(0.5f);
                if (flashDummy != null)
                {
                    Gone(flashDummy);
                    scene.foes.Remove(flashDummy);
                }

                // Bombs: Cooked Fuse.
                yield return ApplyBoard(scene.Board("tech-cooked-fuse", 1, null));
                // The held-throw form is read from the Attack's m_bowDraw flag.
                Ac(RangedSkills.OnWeapon(bombs, false) == "tech-cooked-fuse" && bombs.m_shared.m_attack.m_bowDraw,
                    "Cooked Fuse on the board: the bombs' attack is a held throw");
                int cooks0 = BombSkills.Cooks;
                marks.ct0 = BombSkills.CookedThrows;
                RsAim(scene.p, clusterSpot + Vector3.up * 0.5f);
                // The hold flag set here is also cleared in the finally block; stamina is topped
                // up by 999 before each of the two holds.
                rsHold = true;
                scene.p.AddStamina(999f);
                yield return W(1f);
                yield return RsShot(scene.p, scene.p.GetCenterPoint() + scene.p.transform.right * 0.4f, "skill-cooked-fuse", 0.05f);
                // Waits up to 2 s for Held to reach 1.6 s, then reads Held and whether the fuse
                // look is shown for this player before releasing the hold.
                yield return RsUntil(() => BombSkills.Held >= 1.6f, 2f);
                float held = BombSkills.Held;
                bool fuseShown = CookLook.Has(scene.p.GetPlayerID());
                rsHold = false;
                yield return RsUntil(marks.CookedThrown, 2f);
                // Needs one new cook, one cooked throw after at least 1.5 s held, and a bonus
                // within 0.01 of 0.45, three steps of 15%.
                Ac(BombSkills.Cooks == cooks0 + 1
                    && fuseShown
                    && BombSkills.CookedThrows == marks.ct0 + 1
                    && BombSkills.LastCookHeld >= 1.5f
                    && Near(BombSkills.LastCookBonus, 0.45f, 0.01f),
                    string.Format("Cooked Fuse: held {0:0.0} s with the fuse shown {1}, thrown after {2:0.00} s for +{3:P0} (3 steps × 15%)",
                        held, fuseShown, BombSkills.LastCookHeld, BombSkills.LastCookBonus));
                yield return W(1f);
                marks.hb0 = BombSkills.HandBlasts;
                // Cap is read before holding again, and the wait allows cap plus 2 s for the bomb
                // to go off in the hand. 3 × 1.33 = 3.99, which the float literal 3.9900002 holds.
                float cap = BombSkills.Cap();
                rsHold = true;
                scene.p.AddStamina(999f);
                yield return RsUntil(marks.HandBlast, cap + 2f);
                rsHold = false;
                Ac(BombSkills.HandBlasts == marks.hb0 + 1 && Near(cap, 3.9900002f, LumClipMax),
                    string.Format("held past the limit ({0:0.0} s = 3 × 1.33 of its own affix): the bomb goes off in the hand ({1})",
                        cap, BombSkills.HandBlasts - marks.hb0));
                yield return W(1f);

                // Sceptre: Hallowed Ground.
                ItemDrop.ItemData sceptre = Kit(Give(scene.p, "PT_SceptrePious"));
                // Adds a flat +200 maximum eitr row and 500 eitr before the sceptre's spell is
                // cast.
                Rows(new Mod(Stat.MaxEitrFlat, 200f, false));
                scene.p.AddEitr(500f);
                yield return Wield(scene.p, sceptre, 4f);
                // Read before Hallowed Ground takes the sceptre's alternative slot; War Banner
                // must hand this same Attack back.
                Attack sceptreAlt = sceptre.m_shared.m_secondaryAttack;
                yield return ApplyBoard(scene.Board("tech-hallowed-ground", 1, null));
                // The overhead smash is recognised by its animation name, and the bombs'
                // alternative slot must not carry the technique.
                Ac(RangedSkills.OnWeapon(sceptre, true) == "tech-hallowed-ground"
                    && sceptre.m_shared.m_secondaryAttack?.m_attackAnimation == "mace_secondary"
                    && RangedSkills.OnWeapon(bombs, true) == null,
                    "Hallowed Ground on the board: the sceptre's alternative attack (the overhead smash), the bombs' own");
                Character hallowDummy = scene.Dummy(home + forward * 3f, -forward);
                yield return W(0.4f);
                marks.hl0 = SceptreSkills.Hallows;
                marks.hh0 = SceptreSkills.HallowHits;
                marks.he0 = SceptreSkills.HallowHeals;
                rsHits.Clear();
                // Health is halved before the cast, so the disc's heals act on a wounded bearer
                // and the message shows the result.
                scene.p.SetHealth(scene.p.GetMaxHealth() * 0.5f);
                yield return RsAlt(scene.p, hallowDummy.GetCenterPoint());
                yield return RsUntil(marks.Hallowed, 3f);
                yield return W(0.5f);
                yield return RsShot(scene.p, home + forward * 2.2f, "skill-hallowed-ground", 0.1f);
                yield return RsUntil(marks.HallowTicked, 3f);
                // The area affix scales the disc's area, so the radius grows by its square root.
                // Example: 4 × √1.3 ≈ 4 × 1.140 = 4.56 m, checked within 0.03.
                Ac(SceptreSkills.Hallows == marks.hl0 + 1
                    && SceptreSkills.LiveHallows >= 1
                    && HallowLook.Count >= 1
                    && Near(SceptreSkills.LastHallowRadius, 4f * Mathf.Sqrt(1.3f), 0.03f),
                    string.Format("Hallowed Ground: a disc of {0:0.00} m (4 m grown by its own +30% area, by the root), drawn {1}",
                        SceptreSkills.LastHallowRadius, HallowLook.Count));
                Ac(SceptreSkills.HallowHits > marks.hh0 && HitCount(hallowDummy) >= 1 && SceptreSkills.HallowHeals > marks.he0,
                    string.Format("every second: enemies inside take a spell blow ({0}, the dummy for {1:0.#}), allies inside are healed ({2}; the bearer's health {3:0}/{4:0})",
                        SceptreSkills.HallowHits - marks.hh0, DamageTaken(hallowDummy), SceptreSkills.HallowHeals - marks.he0,
                        scene.p.GetHealth(), scene.p.GetMaxHealth()));
                yield return W(0.4f);
                // The player status is looked up by the stable hash of its name in the SEMan.
                Ac(HallowLook.Inside && scene.p.GetSEMan().GetStatusEffect("PassiveTree_RS.Hallowed".GetStableHashCode()) != null,
                    "standing on the hallowed disc is a status of the player (SEMan, the status strip)");
                yield return RsShot(scene.p, home + forward * 2.2f, "skill-hallowed-ground-tick", 0.6f);

                // Sceptre: War Banner.
                yield return ApplyBoard(scene.Board("tech-war-banner", 1, null));
                Ac(RangedSkills.OnWeapon(sceptre, true) == null
                    && sceptre.m_shared.m_secondaryAttack == sceptreAlt
                    && GemCatalog.Find("tech-war-banner").Replaces == ActionSlot.HotbarKey,
                    "War Banner on the board: no attack slot taken (the hotbar key), the sceptre's own alternative back");
                // Valour starts from 0, so the count below comes only from the three swings.
                SceptreSkills.Valour = 0;
                if (hallowDummy != null)
                {
                    // The direction to the dummy is flattened, and the player is moved 1.6 m short
                    // of the dummy along it, within swinging reach. Example: a dummy 3 m straight
                    // ahead puts the player 1.4 m forward of where they stood.
                    Vector3 toDummy = hallowDummy.transform.position - scene.p.transform.position;
                    toDummy.y = 0f;
                    Move(scene.p, hallowDummy.transform.position - toDummy.normalized * 1.6f);
                    yield return W(ArenaBumpsMax);
                }
                // Three presses 1.1 s apart; at least two must have added valour.
                for (int swing = 0; swing < 3; swing++)
                {
                    yield return RsPress(scene.p, hallowDummy.GetCenterPoint());
                    yield return W(1.1f);
                }
                int filled = SceptreSkills.Valour;
                Ac(filled >= 2, string.Format("sceptre hits fill valour: {0} after three swings", filled));
                // Attack damage increase before the banner, the baseline for the aura check.
                float damage0 = Stats().Get(Stat.IncreasedDamage, Subjects.Of(Subject.Attack).Slotted());
                int banners0 = SceptreSkills.Banners;
                int presses0 = RangedSkills.KeyPresses;
                marks.bf0 = SceptreSkills.BannerBuffs;
                yield return RsUntil(scene.KeyReady, 2f);
                // Valour read just before the press; the banner's expected strength is this value
                // × 0.03.
                int valour = SceptreSkills.Valour;
                // Puts the board entry under c0's Id on skill button 2 and marks only index 2 as
                // down for the next SetControls call, which goes through the RsCtl prefix.
                SkillButtons.Set(2, GemPlayer.State.At(scene.c0.Id));
                SkillButtons.TestDown = new[] { false, false, true };
                // The finally block clears TestDown even if SetControls throws, so the button is
                // not left marked down.
                try
                {
                    scene.p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                }
                finally
                {
                    SkillButtons.TestDown = null;
                }
                // A second call with TestDown already cleared, then TestClear; valour is read
                // straight after, before the wait, and must be 0 once spent.
                scene.p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                SkillButtons.TestClear();
                int valourAfter = SceptreSkills.Valour;
                yield return W(0.6f);
                // Needs one key press, one banner, the sceptre still equipped, valour 0, a drawn
                // banner and a strength within 0.01 of valour × 0.03. Example: 5 valour gives
                // 0.15.
                Ac(RangedSkills.KeyPresses == presses0 + 1
                    && SceptreSkills.Banners == banners0 + 1
                    && scene.p.IsItemEquiped(sceptre)
                    && valourAfter == 0
                    && BannerLook.Count >= 1
                    && Near(SceptreSkills.LastBannerStrength, valour * 0.03f, 0.01f),
                    string.Format("War Banner's skill button plants the banner, the sceptre stays in hand: {0} banner of {1:0.0} m, valour spent -> +{2:P0} attack damage, drawn {3}",
                        SceptreSkills.Banners - banners0, SceptreSkills.LastBannerRadius, SceptreSkills.LastBannerStrength, BannerLook.Count));
                yield return RsShot(scene.p, home + forward * 1.5f, "skill-war-banner", 0.2f);
                yield return RsUntil(marks.BannerBuff, 3f);
                yield return W(ArenaBumpsMax);
                // Stats are recomputed before reading, so the aura's share shows in the value
                // compared with damage0.
                Progress.Current?.RecomputeStats();
                float damage = Stats().Get(Stat.IncreasedDamage, Subjects.Of(Subject.Attack).Slotted());
                // The status name joins the player id, formatted with the invariant culture so its
                // digits do not depend on the locale, with the gem id, and is looked up by its
                // stable hash.
                Ac(scene.p.GetSEMan().GetStatusEffect(
                        ("PassiveTree_GemAura." + scene.p.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":tech-war-banner").GetStableHashCode()) != null,
                    "the banner's buff on the bearer is a status (SEMan, the status strip)");
                // The rise since damage0 must match the banner's strength within 0.05. Example:
                // 0.10 before and 0.25 after is a rise of 0.15.
                Ac(SceptreSkills.BannerBuffs > marks.bf0 && Near(damage - damage0, SceptreSkills.LastBannerStrength, 0.05f),
                    string.Format("the banner's aura reaches the bearer: attack damage increase {0:P0} -> {1:P0} (+{2:P0})",
                        damage0, damage, SceptreSkills.LastBannerStrength));

                // Clearing the board must hand every weapon back the Attack object captured before
                // its techniques.
                yield return ApplyBoard(BoardState.Fresh());
                Ac(sceptre.m_shared.m_secondaryAttack == sceptreAlt
                    && bow.m_shared.m_attack == bowAttack
                    && crossbow.m_shared.m_attack == crossbowAttack
                    && bombs.m_shared.m_attack == bombAttack,
                    "the board cleared: every weapon has its own attacks back");
            }
            finally
            {
                // Runs when the step finishes or its enumerator is disposed early; the input flags
                // are cleared first, so no alternative, press or hold stays on.
                rsAlt = rsPress = rsHold = false;
                UnpinSkillRoll();
                // UnpatchSelf removes only the patches made under this Harmony instance's id.
                harmony.UnpatchSelf();
                // Unity's overloaded null check skips dummies already destroyed.
                foreach (Character foe in scene.foes)
                {
                    if (foe != null)
                    {
                        Gone(foe);
                    }
                }
                // Pods are faded again, covering any planted after the Spore Arrow cleanup.
                foreach (CreatedTarget target in CreatedTargets.All.Where<CreatedTarget>(BowSkills.IsPod).ToArray())
                {
                    CreatedTargets.Fade(target, false);
                }
                // The saved board comes back, or a fresh one when none was read; Invalidate,
                // SchemeChanged and Refresh follow TestSet, so they act on the restored board.
                if (raw != null)
                {
                    GemPlayer.TestSet(BoardState.Parse(raw));
                }
                else
                {
                    GemPlayer.TestSet(BoardState.Fresh());
                }
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
            }
            // Clear and Rows sit after the finally block, so they run only when the step completes
            // normally.
            Clear(scene.p);
            Rows();
            // Prints OK when no check failed, otherwise the count, such as "2 FAIL(s)", followed
            // by what ErrStop returns.
            Line("  ranged1121: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
