/*
 * Runs a coroutine that checks each radius jewel's effect, then logs the jewels' loot lines and
 * captures a tooltip screenshot. It first empties every socket and searches at most eight nearby
 * sockets for one whose radius holds no other jewel and no allocated notable but does hold a free
 * notable. Each jewel is then mounted and compared with InRadius(true) against InRadius(false).
 * The local functions share the player, the progress, the spawned-creature list `made` and the
 * `bad` counter. The finally block despawns creatures and restores the shield and vanilla-summon
 * settings whatever happens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Debug-only check of the radius jewels: each is mounted in a socket on a started tree and
    /// tested with and without a notable allocated in its radius, then the jewels' loot lines are
    /// logged and the tooltip of one is shown and captured.
    /// </summary>
    private static IEnumerator RadiusJewelTest(Player p)
    {
        // Paired with the ErrStop call at the end, whose result is logged as the error line.
        ErrStart();
        // Counts failed checks and faulty jewel items; a non-zero total turns the final line into
        // a problem count.
        int bad = 0;
        PlayerProgress pr = Progress.Current;
        // Empties every socket first, so the radius scan below, which rejects areas containing any
        // gem, sees only the probe gem placed here.
        foreach (Node n in Tree.Nodes.Values)
        {
            if (n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) != null)
                Jewels.TakeOut(p, n.Id);
        }
        // A route needs a chosen path, so the first path is taken when none is set, with a short
        // wait before routing.
        if (TreePaths.Chosen == null)
        {
            TreePaths.Choose(TreePaths.All[0]);
            yield return W(0.3f);
        }
        // Routes are measured from the first gate the progress already reaches, falling back to
        // the chosen path's gate.
        string own = Tree.Gates.FirstOrDefault(g => pr.Reaches(g)) ?? TreePaths.GateOf(TreePaths.Chosen);
        // Holds only the nodes this search newly allocated, since Add returns false for ones
        // already held, so undoing a rejected socket never removes the player's own allocations.
        var placed = new HashSet<string>();
        string socket = null;
        Node notable = null;
        // Probe gem placed in each candidate socket so its area can be found; GemCode yields null
        // when the jewel kind is unknown.
        string hearth = GemCode("PT_Jewel_WanderingHearth");
        // Candidates are the eight sockets with the shortest routes from the gate; sockets with no
        // route are dropped.
        foreach (List<string> route in Tree.Nodes.Values
                     .Where(node => node.Size == NodeSize.Socket)
                     .Select(node => pr.Route(node.Id, own))
                     .Where(r => r != null)
                     .OrderBy(r => r.Count)
                     .Take(8))
        {
            // The route's first entry is not allocated; every later step is, up to and including
            // the socket.
            foreach (string step in route.Skip(1))
            {
                if (pr.Allocated.Add(step)) placed.Add(step);
            }
            // Allocation changes are followed by AfterChange before the gem is placed and the area
            // is read.
            pr.AfterChange();
            Jewels.Place(p, route.Last(), hearth, false);
            yield return W(0.3f);
            // Looks up the area belonging to this socket; a missing area gives no members, so the
            // socket is rejected.
            TreeAreas.Area area = TreeAreas.Jewels_(pr, true).FirstOrDefault(a => a.Socket == route.Last());
            List<Node> members = area == null ? new List<Node>() : TreeAreas.Members(area);
            // First unallocated notable in the radius, later reported as the notable the off
            // checks rely on.
            Node free = members.FirstOrDefault(m => m.Size == NodeSize.Notable && !pr.Allocated.Contains(m.Id));
            // A socket qualifies only if its radius holds no other jewel, no allocated notable and
            // at least one free notable. That notable is reported for the off check.
            if (!members.Any(m => Jewels.GemIn(p, m.Id) != null || m.Size == NodeSize.Notable && pr.Allocated.Contains(m.Id)) && free != null)
            {
                socket = route.Last();
                notable = free;
                break;
            }
            // Rejected socket: remove the probe, deallocate exactly the steps this pass added,
            // then refresh.
            Jewels.TakeOut(p, route.Last());
            foreach (string step in placed) pr.Allocated.Remove(step);
            placed.Clear();
            pr.AfterChange();
        }
        // No qualifying socket among the eight: log it, close error capture and end without
        // running any jewel check.
        if (socket == null)
        {
            Line("  ! radiusjewels: no socket with a free notable and no allocated notable in radius");
            ErrStop();
            yield break;
        }
        // Only the probe gem comes out; the route to the chosen socket stays allocated for the
        // checks below.
        Jewels.TakeOut(p, socket);
        Line("  socket " + socket + ", notable for the off check " + notable.Id + " '" + notable.Name + "', Hugin's Memory check still reads Armed");
        var made = new List<Character>();
        // Both settings are switched off for the test and put back in the outer finally.
        bool shieldWas = Plugin.ShieldEnabled.Value;
        Plugin.ShieldEnabled.Value = false;
        bool vanillaWas = StarterStaves.VanillaSummons;
        if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
        // Flat +1000 max-health row, applied through Rows for the Winter's Debt block, where every
        // TakeHit first refills health.
        var health = new Mod(Stat.MaxHealthFlat, 1000f, false) { Form = Form.Flat };
        try
        {
            yield return MountJewel("PT_Jewel_HuginsMemory");
            Check(HuginsMemory.Armed(pr), $"Hugin's Memory armed with the generalised check: {HuginsMemory.Armed(pr)}");
            // Each InRadius(true)/InRadius(false) pair brackets the reading taken with a notable
            // in the radius.
            yield return InRadius(true);
            Check(!HuginsMemory.Armed(pr), $"Hugin's Memory off with a notable in radius: armed {HuginsMemory.Armed(pr)}");
            yield return InRadius(false);

            // Each Rows call passes the full set of extra rows for the block that follows; here it
            // passes none.
            Rows();
            // Rested is cleared first, so the check below shows that mounting Wandering Hearth
            // adds no Rested by itself.
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            yield return MountJewel("PT_Jewel_WanderingHearth");
            Check(RadiusJewels.Armed(pr, "PT_Jewel_WanderingHearth") && p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested) == null,
                "Wandering Hearth armed, gives no Rested by itself");
            // Rested is added by hand; its object is read again later through `rested`, so the
            // timer is tracked on the same instance.
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
            yield return W(0.5f);
            StatusEffect rested = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
            float timer = rested != null ? rested.m_time : -1f;
            float ttl = rested != null ? rested.m_ttl : -1f;
            yield return W(2f);
            float now = rested != null ? rested.m_time : -1f;
            // Armed, the timer must move less than 0.2 s over 2 s; for example, 10.00 -> 10.10
            // passes and 10.00 -> 12.00 fails.
            Check(rested != null && Mathf.Abs(now - timer) < 0.2f,
                $"Wandering Hearth armed: Rested timer {timer:0.00} -> {now:0.00} over 2 s (ttl {ttl:0}), stands still");
            yield return InRadius(true);
            timer = rested != null ? rested.m_time : -1f;
            yield return W(2f);
            now = rested != null ? rested.m_time : -1f;
            // With a notable in the radius, the same 2 s wait must advance the timer by more than
            // 1.5 s.
            Check(rested != null && now - timer > 1.5f,
                $"Wandering Hearth with a notable in radius: Rested timer {timer:0.00} -> {now:0.00} over 2 s, runs");
            yield return InRadius(false);

            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            yield return MountJewel("PT_Jewel_FlameWithoutABurial");
            // Each Target spawns a boar with 100000 health 4 m ahead and records it in `made` for
            // despawning.
            Character target = Target();
            yield return W(0.5f);
            yield return Burn(target);
            HitData.DamageTypes armedTick = DamagingAilments.LastTick;
            // Copied before the second burn, which overwrites these readings.
            float flameArmed = flameLeft;
            string armedLine = flameLine;
            bool armedSpirit = flameSpirit;
            Check(armedSpirit && armedTick.m_spirit > 0f && armedTick.m_fire <= 0f && flameArmed > 0f,
                $"Flame armed: {armedLine}, last tick spirit {armedTick.m_spirit:0.##}, fire {armedTick.m_fire:0.##}, packet marked spirit {armedSpirit}");
            yield return InRadius(true);
            // The first boar is despawned before a fresh target, so the second burn starts on an
            // unburnt creature.
            Gone(made);
            made.Clear();
            yield return W(0.4f);
            Character secondTarget = Target();
            yield return W(0.5f);
            yield return Burn(secondTarget);
            HitData.DamageTypes radiusTick = DamagingAilments.LastTick;
            // The burn with a notable in the radius must tick fire and no spirit, and its
            // remaining duration must match the armed one to within 0.3 s.
            Check(!flameSpirit && radiusTick.m_fire > 0f && radiusTick.m_spirit <= 0f && Mathf.Abs(flameLeft - flameArmed) < 0.3f,
                $"Flame with a notable in radius: {flameLine}, last tick spirit {radiusTick.m_spirit:0.##}, fire {radiusTick.m_fire:0.##} (same duration {flameArmed:0.00} = {flameLeft:0.00})");
            yield return InRadius(false);

            Gone(made);
            made.Clear();
            float share = Tunables.Of("winter-debt.share");
            float seconds = Tunables.Of("winter-debt.seconds");
            Rows(health);
            yield return MountJewel("PT_Jewel_WintersDebt");
            // The baseline hit is taken with a notable in the radius, so `plain` is the loss with
            // nothing deferred and no packets open.
            yield return InRadius(true);
            p.SetHealth(p.GetMaxHealth());
            yield return W(0.4f);
            float plain = TakeHit(100f);
            yield return W(0.5f);
            Check(WintersDebt.Open == 0 && plain > 1f,
                $"Winter's Debt with a notable in radius: hit lost {plain:0.##}, packets open {WintersDebt.Open}");
            yield return InRadius(false);
            p.SetHealth(p.GetMaxHealth());
            yield return W(0.4f);
            WintersDebt.Reset();
            // Armed, with share 0.4 and plain 80 as an example, the hit takes 48 now; 32 is
            // deferred, about 16 is paid halfway (±8 allowed) and 32 is paid after the full time.
            float lost = TakeHit(100f);
            yield return W(seconds * 0.5f);
            float halfway = WintersDebt.PaidTotal;
            // The extra 0.6 s lets the last payment land before the total is read.
            yield return W(seconds * 0.5f + 0.6f);
            float paid = WintersDebt.PaidTotal;
            Check(Mathf.Abs(lost - plain * (1f - share)) < 0.6f,
                $"Winter's Debt armed: hit lost {lost:0.##} now (plain {plain:0.##}, {share:P0} deferred -> expected {plain * (1f - share):0.##})");
            Check(Mathf.Abs(halfway - plain * share * 0.5f) < plain * share * 0.25f,
                $"Winter's Debt: paid {halfway:0.##} halfway (expected about {plain * share * 0.5f:0.##}), evenly");
            Check(Mathf.Abs(paid - plain * share) < 0.6f && WintersDebt.Open == 0,
                $"Winter's Debt: paid {paid:0.##} in total over {seconds:0.#} s (deferred {plain * share:0.##}), total unchanged, packets open {WintersDebt.Open}");
            // A very large steadfast threshold, together with `reduction > 0`, requires the
            // endurance reduction to be active for this hit.
            var steadfast = new Mod(Stat.SteadfastThresholdFlat, 100000f, false) { Form = Form.Flat };
            Rows(health, steadfast);
            yield return W(0.5f);
            p.SetHealth(p.GetMaxHealth());
            yield return W(0.3f);
            float reduction = Endurance.Reduction(Progress.Current.Stats);
            WintersDebt.Reset();
            float lostBelow = TakeHit(100f);
            yield return W(seconds + 0.6f);
            float paidBelow = WintersDebt.PaidTotal;
            // The reduction applies once, before the split: with plain 80, reduction 0.25 and
            // share 0.4, the reduced 60 becomes 36 now and 24 later.
            float reduced = plain * (1f - reduction);
            Check(reduction > 0f && Mathf.Abs(lostBelow - reduced * (1f - share)) < 0.6f && Mathf.Abs(paidBelow - reduced * share) < 0.6f,
                $"Winter's Debt below endurance ({reduction:P0}): lost {lostBelow:0.##} now, {paidBelow:0.##} paid later (reduced once: {reduced * (1f - share):0.##} + {reduced * share:0.##})");
            Rows(health);
            yield return W(0.4f);
            WintersDebt.Reset();
            // A Poisoned hit type with poison damage must open no packet and defer nothing, unlike
            // the EnemyHit used by TakeHit.
            var poison = new HitData { m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.Poisoned };
            poison.m_damage.m_poison = 20f;
            p.ApplyDamage(poison, false, false);
            yield return W(0.3f);
            Check(WintersDebt.Open == 0 && WintersDebt.DeferredTotal == 0f,
                $"Winter's Debt: a poison tick is not an enemy hit: open {WintersDebt.Open}, deferred {WintersDebt.DeferredTotal:0.##}");

            WintersDebt.Reset();
            p.SetHealth(p.GetMaxHealth());
            // An eitr row for the staff summons, and a +0.5 increased-damage row that applies only
            // to companions and is added later.
            var eitr = new Mod(Stat.MaxEitrFlat, 2500f, false) { Form = Form.Flat };
            var companion = new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Companion } };
            var call = StarterStaves.CallOf("PT_StaffBoneCall");
            // RecomputeFood follows each Rows change that involves the eitr row in this block.
            Rows(eitr);
            Effects.RecomputeFood(p);
            yield return MountJewel("PT_Jewel_EmptyThrone");
            yield return InRadius(true);
            yield return W(ArenaFlat);
            ClearSkeletons();
            yield return W(1.5f);
            // With a notable in the radius, two summons must both stand, with damage more at x1.
            Character first = Summon();
            yield return W(0.4f);
            Summon();
            yield return W(1.6f);
            int count = Mine(p).Count;
            float plainHealth = first != null ? first.GetMaxHealth() : 0f;
            float more = CreatureBonuses.DamageMore(first);
            float plainFactor = first != null ? CreatureBonuses.HealthFactor(first) : 1f;
            Check(count == 2 && plainHealth > 0f && Mathf.Abs(more - 1f) < 0.01f,
                $"The Empty Throne with a notable in radius: {count} skeletons, max health {plainHealth:0}, damage more x{more:0.##} (no change, two stand)");
            ClearSkeletons();
            yield return W(0.5f);
            yield return InRadius(false);
            yield return W(1.3f);
            Character armed = Summon();
            yield return W(1.5f);
            float armedHealth = armed != null ? armed.GetMaxHealth() : 0f;
            float armedFactor = armed != null ? CreatureBonuses.HealthFactor(armed) : 0f;
            float healthMore = CreatureBonuses.SkeletonHealth(pr.Stats);
            // Health is compared as ratios: plain 100 at factor 1.5 and armed 200 at factor 3.0
            // give 2 / 2 = 1, within 3%. Max(0.1) keeps the division finite when there is no plain
            // reading.
            Check(armed != null && Mathf.Abs(healthMore - 2f) < 0.01f
                  && Mathf.Abs(armedHealth / Mathf.Max(0.1f, plainHealth) / (armedFactor / plainFactor) - 1f) < 0.03f,
                $"The Empty Throne armed: max health {armedHealth:0} vs {plainHealth:0} without (x{armedHealth / Mathf.Max(0.1f, plainHealth):0.##}); health more x{healthMore:0.##} (expected x2), the rest is the character's companion rows: factor {plainFactor:0.##} -> {armedFactor:0.##}");
            float damageMore = CreatureBonuses.DamageMore(armed);
            Check(Mathf.Abs(damageMore - 2f) < 0.01f, $"The Empty Throne armed: damage more x{damageMore:0.##} (expected x2)");
            // A second armed summon; the log traces both skeletons every 0.5 s for 3 s before
            // checking that only the newer one remains.
            Character newer = Summon();
            for (int i = 0; i < 6; i++)
            {
                yield return W(0.5f);
                Line($"    {0.5f * (i + 1):0.0} s after the second summon: first {Describe(armed)}; second {Describe(newer)}; mine {Mine(p).Count}");
            }
            List<Character> mine = Mine(p);
            Check(mine.Count == 1 && mine[0] == newer,
                $"The Empty Throne armed: second summon leaves {mine.Count} skeleton(s), the new one standing {mine.Contains(newer)}");
            Character standing = Mine(p).FirstOrDefault();
            // The companion row must raise the standing skeleton's damage increase by exactly 0.5,
            // within 0.01.
            float increaseBefore = standing != null ? CreatureBonuses.DamageIncrease(standing) : -1f;
            Rows(eitr, companion);
            Effects.RecomputeFood(p);
            yield return W(1.5f);
            float increaseAfter = standing != null ? CreatureBonuses.DamageIncrease(standing) : -1f;
            Check(standing != null && Mathf.Abs(increaseAfter - increaseBefore - 0.5f) < 0.01f,
                $"The Empty Throne armed: Companion-chip damage row reaches the skeleton: increase {increaseBefore:0.##} -> {increaseAfter:0.##} with +0.5 (expected a rise of 0.5)");
            // Drops the companion row again, so `armedIncrease` below reflects whatever companion
            // rows the character already has.
            Rows(eitr);
            Effects.RecomputeFood(p);
            yield return W(ArenaFlat);
            // A boar with 100000 health 10 m ahead takes every skeleton blow, so it survives to
            // give both readings.
            Character dummy = RaMob("Boar", p.transform.position + Fw(p) * 10f, 100000f);
            if (dummy != null) made.Add(dummy);
            yield return W(0.8f);
            Character skeleton = Mine(p).FirstOrDefault();
            float armedBlow = 0f;
            float armedIncrease = skeleton != null ? CreatureBonuses.DamageIncrease(skeleton) : 0f;
            if (skeleton != null && dummy != null)
            {
                armedBlow = SkeletonBlow(skeleton);
                yield return W(0.4f);
            }
            Check(armedBlow > 0f, $"The Empty Throne armed: a 40 blunt blow from the skeleton takes {armedBlow:0.##}");
            ClearSkeletons();
            yield return W(0.6f);
            yield return InRadius(true);
            yield return W(1.3f);
            Character off = Summon();
            yield return W(ArenaFlat);
            float offIncrease = off != null ? CreatureBonuses.DamageIncrease(off) : 0f;
            float offBlow = 0f;
            if (off != null && dummy != null)
            {
                offBlow = SkeletonBlow(off);
                yield return W(0.4f);
            }
            // The armed blow should be x2 times the ratio of the increases: with increases 0.5
            // armed and 0.5 off, that is x2; with 0.5 and 0, it is x3. A 5% tolerance applies.
            float expected = 2f * (1f + armedIncrease) / (1f + offIncrease);
            Check(offBlow > 0f && Mathf.Abs(armedBlow / offBlow / expected - 1f) < 0.05f,
                $"The Empty Throne: the same blow {offBlow:0.##} without the jewel, {armedBlow:0.##} armed (x{(offBlow > 0f ? armedBlow / offBlow : 0f):0.##}; expected x2 and the companion rows: increase {offIncrease:0.##} -> {armedIncrease:0.##}, x{expected:0.##})");
            ClearSkeletons();
            yield return W(0.5f);
            yield return InRadius(false);

            // The health row is dropped and steadfast kept, so the Oath of Iron comparison runs
            // with the endurance reduction available.
            Rows(steadfast);
            yield return W(0.4f);
            yield return MountJewel("PT_Jewel_OathOfIron");
            // An iron chest is given and equipped so that ArmourWear has durability to measure.
            ItemDrop.ItemData chest = GiveRaw(p, "ArmorIronChest");
            p.EquipItem(chest, true);
            yield return InRadius(true);
            float wearInRadius = ArmourWear();
            yield return InRadius(false);
            yield return W(0.3f);
            float endurance = Endurance.Reduction(Progress.Current.Stats);
            float wear = ArmourWear();
            // Armed wear must equal the in-radius wear scaled by (1 - endurance): for example, 2.0
            // with a 25% reduction gives 1.5, within 0.05.
            Check(wearInRadius > 0f && endurance > 0f && Mathf.Abs(wear - wearInRadius * (1f - endurance)) < 0.05f,
                $"Oath of Iron armed: armour wear {wear:0.##} vs {wearInRadius:0.##} with a notable in radius (reduction {endurance:P0} -> expected {wearInRadius * (1f - endurance):0.##})");
            yield return InRadius(true);
            float wearAgain = ArmourWear();
            yield return InRadius(false);
            Check(Mathf.Abs(wearAgain - wearInRadius) < 0.05f,
                $"Oath of Iron with a notable in radius: wear {wearAgain:0.##} (without the jewel's effect {wearInRadius:0.##})");
            p.UnequipItem(chest, true);
            p.GetInventory().RemoveItem(chest);
            Rows();

            // Each jewel item is given, read and removed; the unidentified flag is stripped first
            // so its name and lines are logged.
            foreach (string id in new[] { "PT_Jewel_WanderingHearth", "PT_Jewel_FlameWithoutABurial", "PT_Jewel_WintersDebt", "PT_Jewel_EmptyThrone", "PT_Jewel_OathOfIron" })
            {
                ItemDrop.ItemData item = Give(p, id);
                if (item == null) continue;
                if (Identify.Unidentified(item)) item.m_customData.Remove("pt.unid");
                Jewels.Kind kind = Jewels.Find(id);
                Line(string.Format("  {0}: name '{1}', rarity {2}, radius {3:0}, lines '",
                         id, Localization.instance.Localize(item.m_shared.m_name), Rarity.Of(item), Jewels.RadiusOf(Jewels.Gem.Of(item)))
                     + string.Join(" | ", LootAffixes.Of(item).Select(r => r.ToString()).ToArray()) + "'");
                // An item counts as faulty with no loot lines, an unknown kind, or a global weight
                // other than 10.
                bad += LootAffixes.Of(item).Count <= 0 || kind == null || kind.GlobalWeight != 10f ? 1 : 0;
                p.GetInventory().RemoveItem(item);
            }

            ItemDrop.ItemData tipJewel = Give(p, "PT_Jewel_WintersDebt");
            if (tipJewel != null && Identify.Unidentified(tipJewel)) tipJewel.m_customData.Remove("pt.unid");
            // The inventory is opened and given a second before the player grid is read.
            InventoryGui.instance?.Show(null, 1);
            yield return W(1f);
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            // A prefix on UITooltip.LateUpdate runs SgFreezeTip while sgFreeze is set; a failed
            // patch is logged and the capture still runs.
            var harmony = new Harmony("pov.selftest.radiusjewels");
            try
            {
                harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
                sgFreeze = true;
            }
            catch (Exception e) { Line("  ! patch: " + e.Message); }
            try
            {
                yield return SgShow(grid, tipJewel);
                yield return Shot("radius-tip", 0.5f);
            }
            finally
            {
                sgFreeze = false;
                harmony.UnpatchSelf();
            }
            InventoryGui.instance?.Hide();
            yield return W(0.4f);
            if (tipJewel != null) p.GetInventory().RemoveItem(tipJewel);

            // Starts a staff call and returns the first skeleton Mine reports.
            Character Summon()
            {
                StaffCall.Start(call, p);
                return Mine(p).FirstOrDefault();
            }

            // Deals a 40 blunt hit from the given skeleton to the dummy and returns the health
            // lost; callers check that the dummy exists.
            float SkeletonBlow(Character from)
            {
                float before = dummy.GetHealth();
                var hit = new HitData
                {
                    m_point = dummy.GetCenterPoint(),
                    m_dir = (dummy.transform.position - from.transform.position).normalized
                };
                hit.m_damage.m_blunt = 40f;
                hit.SetAttacker(from);
                dummy.ApplyDamage(hit, false, false);
                return before - dummy.GetHealth();
            }

            float ArmourWear()
            {
                // Durability is reset to maximum before each reading, so every wear figure starts
                // from the same value.
                chest.m_durability = chest.GetMaxDurability();
                float before = chest.m_durability;
                TakeHit(40f);
                return before - chest.m_durability;
            }
        }
        finally
        {
            // Despawns the boars recorded in `made` and restores both settings, even when the
            // checks stop partway.
            Gone(made);
            made.Clear();
            Plugin.ShieldEnabled.Value = shieldWas;
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = vanillaWas;
        }
        Line(bad != 0 ? $"  radiusjewels: {bad} problem(s)" : "  radiusjewels: OK");
        Line("  errors: " + ErrStop());

        // Logs one ok or failure line, counts failures in `bad`, and returns the result.
        bool Check(bool ok, string what) { Line((ok ? "  ok " : "  ! ") + what); if (!ok) bad++; return ok; }
        string GemCode(string id) { var f = Jewels.Find(id); return f == null ? null : Identify.Until(f.Count); }
        IEnumerator MountJewel(string id) { yield return SelfTest.Mount(p, id); }
        IEnumerator InRadius(bool on) { yield return SelfTest.Arena(p, on); }

        Character Target()
        {
            Character mob = RaMob("Boar", p.transform.position + Fw(p) * 4f, 100000f);
            if (mob != null) made.Add(mob);
            return mob;
        }

        // A missing target is skipped; otherwise a 20 fire player hit is dealt, then 2 s pass so
        // the burn ticks before it is read.
        IEnumerator Burn(Character mob)
        {
            if (mob == null) yield break;
            var hit = new HitData { m_point = mob.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_fire = 20f;
            hit.SetAttacker(p);
            mob.Damage(hit);
            yield return W(2f);
        }

        float TakeHit(float dmg)
        {
            // Health is refilled first, so each reading is the loss from one hit at full health.
            p.SetHealth(p.GetMaxHealth());
            var before = p.GetHealth();
            HitData hit = new() { m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_blunt = dmg;
            p.ApplyDamage(hit, false, false);
            return before - p.GetHealth();
        }

        void ClearSkeletons() => Gone(Mine(p));

        // Logs a creature's name and max health, or "(gone)" for a null reference.
        string Describe(Character ch) => ch == null ? "(gone)" : $"{ch.m_name}, max {ch.GetMaxHealth():0.#}";
    }
}
