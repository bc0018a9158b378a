/*
 * Self-test coroutines drive a live player through in-game scenarios and check each outcome with
 * Ac, printing one summary line per step. Each step calls ErrStart, resets the shared acBad
 * counter, clears the player and the active rows, and then yields Unity waits between actions so
 * that stats, spawns and visuals can settle. At the end, acBad chooses between "OK" and a count,
 * and ErrStop supplies the error report. Small helpers log ring-slot moves and describe what lies
 * between a point and a character.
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
        /// The range check compares the enum's underlying values, so only slots whose values fall
        /// between Ring0 and Ring9 inclusive are logged.
        /// </summary>
        private static void RingTrapMoveOut(Gear.Slot slot)
        {
            if (slot >= Gear.Slot.Ring0 && slot <= Gear.Slot.Ring9)
                RingTrapLog("Cells.MoveOut " + slot);
        }

        private static void RingTrapFree()
        {
            RingTrapLog("EquipRows.FreeCell");
        }

        /// <summary>
        /// Checks three things in order: a consumed bleed share that is held and then landed on a
        /// hit, an anvil flash that settles back, and a comfort ring that works only when worn.
        /// </summary>
        private static IEnumerator Inbox1117bStep(Player p)
        {
            ErrStart();
            // The counter is reset here so the summary line at the end counts only this step's
            // failed checks.
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return W(0.2f);
            // The boar is spawned three metres ahead of the player and is removed again through
            // Gone at the end of its block.
            Character boar = TgMob(new List<GameObject>(), "Boar", p.transform.position + p.transform.forward * 3f, p.transform.forward, RarityMods.Mod.None);
            yield return W(0.3f);
            // t2305: the consumed share of the wound waits for Land, then lands
            // on the hit, and the hit's verdict is charged only for that share.
            if (boar != null)
            {
                Rows(Row("{\"stat\":\"Consume\",\"subjects\":[\"Bleeding\",\"Knives\"],\"after\":\"Crit\",\"value\":0.25}"));
                yield return W(0.1f);
                // The stat snapshot is taken after the row has been applied and the short wait has
                // passed, so Hit and Capture see the Consume row.
                StatSet rosterHold = Progress.Current.Stats;
                Combat.OpenWound(boar, 400f, p);
                yield return W(0.2f);
                // The remaining bleed is read after the wait, so it can be below the 400 that was
                // opened; the expected share is based on this value.
                float wound = Combat.BleedLeft(boar);
                HitData hold = new HitData();
                hold.m_damage.m_pierce = 10f;
                hold.m_skill = Skills.SkillType.Knives;
                hold.SetAttacker(p);
                // The crit mark and the Crit trigger together meet the row's "after Crit"
                // condition; without them nothing would be consumed.
                CriticalHits.TestMarkCrit(hold);
                Events.Mark(Trigger.Crit);
                ConsumeOps.Hit(boar, hold, rosterHold);
                // Pierce must still be 10 right after Hit, because the consumed share is held
                // until Land.
                Ac(Mathf.Abs(hold.m_damage.m_pierce - 10f) < 0.01f,
                   $"t2305: the consumed wound waits for the end of the preparation (pierce {hold.m_damage.m_pierce:0.#} before Land)");
                float landed = ConsumeOps.Land(hold);
                // For example, a wound of 380 should land 95 (within 0.5), and pierce then becomes
                // 105 (within 0.01 of 10 plus the landed amount).
                Ac(wound > 0f && Mathf.Abs(landed - wound * 0.25f) < 0.5f && Mathf.Abs(hold.m_damage.m_pierce - 10f - landed) < 0.01f,
                   $"t2305: then lands as the wound's share: wound {wound:0.#}, landed {landed:0.#} (expected {wound * 0.25f:0.#})");
                // The verdict records what landed as its share of the hit's damage.
                HitVerdicts.Capture(boar, hold, rosterHold, Subjects.None, landed);
                float tallied = HitVerdicts.SpentOf(hold);
                // With pierce as the only damage, landing 95 on 105 gives an expected spent share
                // of about 0.905.
                float expected = landed / hold.m_damage.GetTotalDamage();
                Ac(tallied > 0f && Mathf.Abs(tallied - expected) < 0.01f,
                   $"t2305: the landed share builds no ailment: spent {tallied:0.###} (expected {expected:0.###})");
                ZPackage wire = new ZPackage();
                hold.Serialize(ref wire);
                // The package is rewound before reading; otherwise Deserialize would start at the
                // end of what Serialize wrote.
                wire.SetPos(0);
                HitData riding = new HitData();
                riding.Deserialize(ref wire);
                Ac(Mathf.Abs(HitVerdicts.SpentOf(riding) - tallied) < 0.001f,
                   $"t2305: the share rides the hit to the target's owner: {HitVerdicts.SpentOf(riding):0.###}");
                HitData plain = new HitData();
                plain.m_damage.m_pierce = 10f;
                plain.SetAttacker(p);
                // A hit captured with zero landed is the control case, and its spent share must be
                // exactly 0.
                HitVerdicts.Capture(boar, plain, rosterHold, Subjects.None, 0f);
                Ac(HitVerdicts.SpentOf(plain) == 0f, "t2305: a hit with nothing consumed builds ailments in full");
                Rows();
                yield return W(0.1f);
                Gone(new[] { boar }.ToList());
            }
            else Ac(false, "t2305: a boar to test on");
            // t2304: twelve quick strikes flash and settle back.
            Vector3 flatFw = p.transform.forward;
            // Zeroing y before normalising keeps the anvil level and gives LookRotation a
            // horizontal direction.
            flatFw.y = 0f; flatFw.Normalize();
            // The anvil is placed three metres behind the player; if the prefab is missing it
            // stays null and the look check fails.
            GameObject anvilGo = RunicCraft.Anvil.Prefab != null
                ? UnityEngine.Object.Instantiate(RunicCraft.Anvil.Prefab, p.transform.position - flatFw * 3f, Quaternion.LookRotation(flatFw))
                : null;
            // The wait lets the anvil's look settle, so Steady is read at rest.
            yield return W(1.5f);
            RunicCraft.AnvilLook look = anvilGo != null ? anvilGo.GetComponent<RunicCraft.AnvilLook>() : null;
            if (look != null)
            {
                float steady = look.Steady;
                // Twelve flashes, two frames apart, overlap in time; "during" must rise above
                // steady but stay under steady plus 2.5, so flashes of 2.4 do not stack.
                for (int i = 0; i < 12; i++)
                {
                    look.Flash(new Color(0.45f, 0.8f, 1f), 2.4f);
                    yield return null;
                    yield return null;
                }
                float during = look.Intensity;
                // After the ArenaFlat wait, the intensity must return to within 0.01 of steady.
                yield return W(ArenaFlat);
                Ac(during > steady && Mathf.Abs(look.Intensity - steady) < 0.01f && during < steady + 2.5f,
                   $"t2304: twelve quick strikes flash and settle back: steady {steady:0.##}, during {during:0.##} (at most one flash high), after {look.Intensity:0.##}");
            }
            else Ac(false, "t2304: a runic anvil with its look stands");
            if (anvilGo != null)
            {
                ZNetView nv = anvilGo.GetComponent<ZNetView>();
                // A valid network view is destroyed through the network; otherwise the local
                // object is destroyed directly.
                if (nv != null && nv.IsValid()) nv.Destroy();
                else UnityEngine.Object.Destroy(anvilGo);
            }
            // Ring cells are emptied first, so the baseline rest factor and comfort include no
            // ring.
            EmptyRingCells(p);
            yield return W(0.3f);
            StatSet rested = Progress.Current.Stats;
            float restOff = Effects.RestedDurationFactor(rested);
            int comfortOff = Effects.ComfortTotal(rested, p, 10);
            ItemDrop.ItemData ring = Give(p, "PT_Unique_RingComfort");
            // PutRing runs only when Give returned an item; both later ring checks require worn.
            bool worn = ring != null && Gear.UtilitySlots.PutRing(p, ring);
            yield return W(0.6f);
            StatSet restedOn = Progress.Current.Stats;
            float restOn = Effects.RestedDurationFactor(restedOn);
            int comfortOn = Effects.ComfortTotal(restedOn, p, 10);
            // What the ring was rolled to: its own comfort.
            Loot.GearEnvelope envelope = ring != null ? Loot.GearEnvelope.Of(ring) : null;
            // If the envelope or the comfort affix is missing, rolled falls back to 0 and the
            // comfort check fails.
            Loot.GearEnvelope.Affix comfortAffix = envelope?.Affixes.FirstOrDefault(a => a.Def == "unique.comfort");
            float rolled = comfortAffix?.Mods.FirstOrDefault()?.Rolled ?? 0f;
            // Wearing the ring should scale the rested duration factor by 0.8; for example, 1.0
            // becomes 0.8.
            Ac(worn && restOff > 0f && Mathf.Abs(restOn / restOff - 0.8f) < 0.01f,
               $"t2312: Hearth in the Pocket worn shortens the rest ×{(restOff > 0 ? restOn / restOff : 0):0.##} (expected ×0.8; {restOff:0.##} -> {restOn:0.##})");
            // The comfort gain must equal the rolled value rounded; for example, rolled 2.6 gives
            // +3.
            Ac(worn && rolled > 0f && comfortOn - comfortOff == Mathf.RoundToInt(rolled),
               $"t2312: and its comfort counts: {comfortOff} -> {comfortOn} (rolled +{rolled:0})");
            // Tucked in the bag it is nothing.
            if (ring != null) { EmptyRingCells(p); ((Humanoid)p).GetInventory().RemoveItem(ring); yield return W(0.3f); }
            // The first ring was unequipped and removed, so only this unequipped copy can affect
            // the bag-only check.
            ItemDrop.ItemData bagOnly = Give(p, "PT_Unique_RingComfort");
            yield return W(0.6f);
            Ac(Mathf.Abs(Effects.RestedDurationFactor(Progress.Current.Stats) - restOff) < 0.01f,
               $"t2312: in the bag it does nothing: ×{Effects.RestedDurationFactor(Progress.Current.Stats) / restOff:0.##}");
            if (bagOnly != null) ((Humanoid)p).GetInventory().RemoveItem(bagOnly);
            Clear(p);
            yield return W(0.1f);
            Line($"  inbox1117b: {(acBad == 0 ? "OK" : $"{acBad} problem(s)")}; errors: {ErrStop()}");
        }

        /// <summary>
        /// Sets the result to false and returns false, which is the shape of a prefix that skips
        /// the patched method and makes it report false.
        /// </summary>
        private static bool NoEvade1119b(ref bool __result) { __result = false; return false; }

        // t2386: every world setting's default is the mod's own, and a value
        // set through the admin setter goes back to it, then to what it was.
        private static IEnumerator Inbox1119dStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            // Every registered setting's default against the mod's own factory
            // default.
            int off = 0;
            string first = null;
            foreach (BepInEx.Configuration.ConfigEntryBase e in RuntimeSettings.EffectiveEntries())
            {
                string k = e.Definition.Section + "/" + e.Definition.Key;
                object factory = RuntimeSettings.FactoryDefault(k);
                if (!object.Equals(e.DefaultValue, factory))
                {
                    off++;
                    if (first == null) first = $"{k}: default {e.DefaultValue}, mod's own {factory}";
                }
            }
            Ac(off == 0, $"t2386 every world setting's default is the mod's own: {off} differ{(first != null ? " (" + first + ")" : "")}");
            var xpReset = Plugin.XpMultiplier;
            float xpWas = xpReset.Value, xpDef = (float)xpReset.DefaultValue;
            // The value is read one frame after Set, then reset to the entry's default, and the
            // original value is restored after the check.
            DifficultyAdmin.Set(xpReset, 5f);
            yield return null;
            float xpMaxed = xpReset.Value;
            DifficultyAdmin.Set(xpReset, (float)xpReset.DefaultValue);
            yield return null;
            Ac(Mathf.Approximately(xpMaxed, 5f) && Mathf.Approximately(xpReset.Value, xpDef)
               && Mathf.Approximately(xpDef, (float)RuntimeSettings.FactoryDefault($"{xpReset.Definition.Section}/{xpReset.Definition.Key}")),
               $"t2386 Experience x5 -> reset -> {xpReset.Value} (mod's default {xpDef})");
            DifficultyAdmin.Set(xpReset, xpWas);
            // t2374: in a class this character cannot use now, right-click
            // still gives back a point already taken.
            ClassTrees.Def fm = ClassTrees.All.FirstOrDefault(x => x.Nodes.Count > 1 && !ClassTrees.Playable(x.Key)
                && x.Nodes.Any(n => n.Start));
            if (fm == null) Line("  SKIP t2374: every class is usable for this character");
            else {
                ClassTrees.ClassNode direct = fm.Nodes.First(n => n.Start);
                ClassTrees.ClassNode also = fm.Neighbours(direct).FirstOrDefault(n => !n.Start);
                // The TestFree flag and both save entries are stored first so the finally block
                // can put them back. A null stored value means the entry was absent, so it is
                // removed rather than written back.
                bool free = ClassTrees.TestFree; ClassTrees.TestFree = true;
                p.m_customData.TryGetValue("pt.sub.active", out string activeWas);
                p.m_customData.TryGetValue(ClassTrees.SaveKey(fm.Key), out string kept);
                try
                {
                    p.m_customData["pt.sub.active"] = fm.Key;
                    // Writing the neighbour's Local into the class's save entry makes it count as
                    // a point already taken.
                    p.m_customData[ClassTrees.SaveKey(fm.Key)] = also.Local;
                    // The refund is paid in the player's own coins: put in what
                    // the point costs, at least one.
                    p.GetInventory().AddItem("Coins", Mathf.Max(1, ClassTrees.RefundCost(1)),
                        1, 0, 0L, "", false, false);
                    bool chosen = ClassTrees.Choices(p, fm).Contains(also.Local);
                    bool gave = ClassTrees.Toggle(fm, also);
                    // The point must be chosen before Toggle, Toggle must report success, and the
                    // point must be gone afterwards.
                    Ac(chosen && gave && !ClassTrees.Choices(p, fm).Contains(also.Local),
                       $"t2374 {fm.Key} (not usable now): right-click gives back {also.Local}: taken {chosen}, toggled {gave}");
                }
                finally
                {
                    ClassTrees.TestFree = free;
                    if (activeWas != null) p.m_customData["pt.sub.active"] = activeWas;
                    else p.m_customData.Remove("pt.sub.active");
                    if (kept != null) p.m_customData[ClassTrees.SaveKey(fm.Key)] = kept;
                    else p.m_customData.Remove(ClassTrees.SaveKey(fm.Key));
                    // Stats are recomputed after the save data is restored, so they match the
                    // player's real save again.
                    Progress.Current?.RecomputeStats();
                }
            }
            // t2396: a companion on follow beyond the herd range comes through
            // the portal with its owner.
            Character wolf;
            {
                Progress pr2 = Progress.Current;
                // The BeastPortal bonus is removed in finally, which runs when the iterator
                // finishes or is disposed mid-wait.
                pr2.Stats.Add(Stat.BeastPortal, 1f);
                try
                {
                    float range = Tunables.Of("herd.range");
                    // The wolf stands 25 m beyond the herd range, so only the portal stat can
                    // bring it along.
                    wolf = Mob(p, "Wolf",
                        OnGround(p.transform.position + Fw(p) * (range + 25f)));
                    yield return W(1.5f);
                    if (wolf != null) { wolf.SetTamed(true); Companions.MakeCompanion(wolf, "Stuck"); yield return W(0.5f); }
                    bool joined = wolf != null && Companions.IsMine(wolf) && Companions.Follows(wolf, p);
                    Ac(joined, $"t2396 a companion on follow stands {range + 25f:0} m away (herd range {range:0})");
                    if (joined)
                    {
                        ZDOID wolfId = wolf.GetZDOID();
                        Vector3 spot = p.transform.position + Rt(p) * 320f;
                        spot.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(spot.x, spot.z) + 1f : spot.y;
                        // The destination lies 320 m to the player's right, one metre above the
                        // generated terrain height when the world generator exists.
                        p.TeleportTo(spot, p.transform.rotation, true);
                        float a = 0f;
                        // The counter a adds up the seconds waited, in 0.25 s steps, and the wait
                        // stops after SweepRadius seconds or once the teleport ends.
                        while (a < SweepRadius && p.IsTeleporting()) { yield return W(0.25f); a += 0.25f; }
                        yield return W(3f);
                        ZDO zdo = ZDOMan.instance.GetZDO(wolfId);
                        // A missing ZDO gives -1, which fails the check; otherwise the flat
                        // distance must be under 15 m.
                        float d = zdo != null ? RcFlat(zdo.GetPosition() - p.transform.position).magnitude : -1f;
                        Ac(zdo != null && d >= 0f && d < 15f, $"t2396 after the portal the companion is beside its owner: {d:0.0} m");
                        GameObject go = ZNetScene.instance.FindInstance(wolfId);
                        // The wolf is looked up again by its ZDOID, so the cleanup acts on the
                        // instance now in the scene.
                        wolf = go != null ? go.GetComponent<Character>() : null;
                    }
                }
                finally
                {
                    pr2.Stats.Add(Stat.BeastPortal, -1f);
                }
            }
            if (wolf != null && wolf.m_nview != null && wolf.m_nview.IsValid())
            {
                // Ownership is claimed before destroying so this client is allowed to remove the
                // networked wolf.
                wolf.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(wolf.gameObject);
            }
            yield return ToArena(p);
            Clear(p);
            Rows();
            Line($"  inbox1119d: {(acBad == 0 ? "OK" : $"{acBad} FAIL(s)")}; errors: {ErrStop()}");
        }
        /// <summary>
        /// Builds a diagnostic string of every non-trigger collider on AreaReach.Mask between
        /// centre and the character's centre point, nearest first, each with its layer, size and
        /// whether it belongs to a character or counts as a prop.
        /// </summary>
        private static string Blockers(Vector3 centre, Character c)
        {
            Vector3 body = c.GetCenterPoint();
            Vector3 d = body - centre;
            RaycastHit[] hits = Physics.RaycastAll(centre, d.normalized, d.magnitude,
                AreaReach.Mask, QueryTriggerInteraction.Ignore);
            // When nothing blocks the line, the string still reports the distance and both
            // endpoints.
            if (hits.Length == 0) return $"nothing between ({d.magnitude:0.0} m, centre {centre}, body {body})";
            return string.Join("; ", hits.OrderBy(h => h.distance).Select(h =>
                $"{h.collider.name}/{LayerMask.LayerToName(h.collider.gameObject.layer)} at {h.distance:0.0} m size {h.collider.bounds.size} body {h.collider.GetComponentInParent<Character>() != null} prop {AreaReach.Prop(h.collider)}"));
        }
    }
}
