/*
 * Helpers for in-game self-tests: they build hits against the player or spawned creatures and
 * return the health or durability lost, spawn, tag and remove test objects, roll loot and gem
 * boards, and read back saved containers, dropped items and canvas layout. Each test run passes
 * its own state struct by ref, and the many Check overloads share one pattern: on failure they
 * bump that struct's bad counter, and they always print an indented line, marked FAIL when the
 * check fails. Objects a run creates go into the struct's made list. Measuring helpers read a
 * value, act, then read again, so callers get a difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>Live checks against the running game.</summary>
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct EssQ1028Tally { public int bad; }
        private struct btm { public int bad; }
        private struct bug { public int bad; }
        private struct bul { public int bad; }
        private struct bun { public PassiveTree.WeaponProfile profile; }
        private struct buu { public int bad; }
        private struct bvb { public int bad; }
        private struct bvi { public int bad; }
        private struct bvj { public int bad; }
        private struct bvk { public int bad; }
        private struct bvr { public int bad; }
        private struct MastRecipe1021Tally { public int bad; }
        private struct bvv { public int bad; }
        private struct bqy { public int bad; public Player p; }
        private struct bqz { public ItemDrop.ItemData chest; }
        private struct brm { public int bad; public Player p; public Vector3 fwd; public List<GameObject> made; public Character sunderer; }
        private struct bth { public int bad; public Player p; }
        private struct btu { public Player p; public List<Character> made; }
        private struct buc { public Gems.GemText.GemCard card; }
        private struct bue { public int bad; public int seen; public StatSet s; public int axe, pick; }
        private struct F20bChestScope { public Player p; public Jewels.Kind kind; public System.Random rng; public Container c; }
        private struct buj { public HarmonyLib.Traverse rested; }
        private struct buo { public int bad; public Player p; }
        private struct bvz { public Player p; public string runeName; public List<GameObject> made; }
        /// <summary>
        /// Reads the damage-taken percentage from the current character's stats, scoped to the
        /// given subject.
        /// </summary>
        internal static float DamageTakenFor(Subject s) => Progress.Current.Stats.Get(Stat.DamageTakenPct, Subjects.Of(s));

        /// <summary>
        /// Counts a failure in the run's bad total and prints the line with a FAIL marker. A
        /// passing check prints the text alone.
        /// </summary>
        static void Check(bool ok, string s, ref bqy a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// Returns the health lost as before minus after. A tick goes through ApplyDamage as poison
        /// damage over time, skipping the normal Damage entry. Otherwise the hit is a piercing
        /// enemy hit through Damage. Both kinds can't be dodged or blocked, so the full path is
        /// exercised.
        /// </summary>
        static float TakeHit(bool tick, bool below, float amount, ref bqy a)
        {
            float hp = a.p.GetHealth();
            var h = new HitData { m_point = a.p.GetCenterPoint(), m_dodgeable = false, m_blockable = false };
            if (tick) { h.m_hitType = HitData.HitType.DoT; h.m_damage.m_poison = amount; a.p.ApplyDamage(h, false, false, HitData.DamageModifier.Normal); }
            else      { h.m_hitType = HitData.HitType.EnemyHit; h.m_damage.m_pierce = amount; a.p.Damage(h); }
            return hp - a.p.GetHealth();
        }

        /// <summary>
        /// Sets the chest piece to half its max durability, applies one 100-blunt hit to armour
        /// durability and returns the drop. A result of 0 means the hit caused no wear.
        /// </summary>
        static float ChestWear(ref bqy a, ref bqz b)
        {
            b.chest.m_durability = b.chest.GetMaxDurability() * 0.5f;
            float d0 = b.chest.m_durability;
            var h = new HitData();
            h.m_damage.m_blunt = 100f;
            a.p.DamageArmorDurability(h);
            return d0 - b.chest.m_durability;
        }

        /// <summary>
        /// Returns null when the prefab is unknown or has no ItemDrop. Otherwise it returns a clone
        /// of the prefab's item data with its drop prefab set back, so name lookups on the copy
        /// keep working.
        /// </summary>
        internal static ItemDrop.ItemData ItemFromPrefab(string id)
        {
            var pf = ObjectDB.instance.GetItemPrefab(id); var d = pf ? pf.GetComponent<ItemDrop>() : null;
            if (d == null) return null;
            var it = d.m_itemData.Clone(); it.m_dropPrefab = pf; return it;
        }

        /// <summary>
        /// Matches only affixes with exactly one mod on SteadfastThresholdFlat whose form is not
        /// Inc. An affix with two mods matches neither this nor the next test.
        /// </summary>
        internal static bool IsFlatSteadfast(LootCatalog.AffixDef d) =>
            d.Mods.Count == 1 && d.Mods[0].Stat == Stat.SteadfastThresholdFlat && d.Mods[0].Form != Form.Inc;
        internal static bool IsIncreasedSteadfast(LootCatalog.AffixDef d) =>
            d.Mods.Count == 1 && d.Mods[0].Stat == Stat.SteadfastThresholdFlat && d.Mods[0].Form == Form.Inc;

        /// <summary>
        /// Both formatters pass the same value, differing only in the suffix letters and the
        /// decimal separator (dot here, comma in the next one).
        /// </summary>
        internal static string ShortEnglish(double v) => ShortNumber.Of(v, "k", "M", "B", ".");
        internal static string ShortRussian(double v) => ShortNumber.Of(v, "к", "М", "Б", ",");

        /// <summary>
        /// A blunt hit at the victim's centre, pointing down unless a direction is given. It has no
        /// attacker when by is null. Returns before minus after health, so a hit fully absorbed
        /// reads as 0.
        /// </summary>
        internal static float HitFor(Character victim, float amount, Character by, Vector3? dir = null)
        {
            float before = victim.GetHealth();
            var h = new HitData { m_point = victim.GetCenterPoint(), m_dir = dir ?? Vector3.down };
            h.m_damage.m_blunt = amount;
            if (by != null) h.SetAttacker(by);
            victim.Damage(h);
            return before - victim.GetHealth();
        }
        /// <summary>
        /// Sets both scaled max health and current health to 5000, so test hits rarely kill it.
        /// </summary>
        internal static void MakeSturdy(Character c)   // a sturdy easy target
        {
            if (c == null) return;
            EnemyDifficulty.SetScaledMaxHealth(c, 5000f);
            c.SetHealth(5000f);
        }
        /// <summary>
        /// Does nothing for a null character or one without a valid net view. Otherwise it claims
        /// ownership before destroying through ZNetScene.
        /// </summary>
        internal static void RemoveFake(Character c)
        {
            if (c == null) return;
            var nv = c.m_nview;
            if (!(nv != null && nv.IsValid())) return;
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }
        /// <summary>
        /// Writes health straight to the networked record as a share of max. For example, share
        /// 0.25 with max 400 stores 100. The character must have a valid net view.
        /// </summary>
        internal static void SetHealthShare(Character c, float share)
        {
            c.m_nview.GetZDO().Set(ZDOVars.s_health, c.GetMaxHealth() * share);
        }
        /// <summary>
        /// Same pass/fail pattern as the other Check overloads, counted on this run's state.
        /// </summary>
        static void Check(bool ok, string s, ref brm a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// Spawns a Greydwarf facing the run's forward direction and records it in made for later
        /// cleanup. Its AI is switched off so it stays where placed.
        /// </summary>
        static Character SpawnStill(Vector3 pos, ref brm a)
        {
            var c = RcSpawn("Greydwarf", pos, a.fwd);
            if (c == null) return null;
            a.made.Add(c.gameObject);
            var ai = c.GetBaseAI(); if (ai != null) ai.enabled = false;      // stand still
            return c;
        }

        /// <summary>
        /// Same guards and order as RemoveFake: it returns on a null character or an invalid view,
        /// and claims ownership before destroying.
        /// </summary>
        internal static void RemoveCreature(Character c)
        {
            if (c == null) return;
            var nv = c.m_nview;
            if (!(nv != null && nv.IsValid())) return;
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
        }

        /// <summary>
        /// A 1-blunt enemy hit on the player with the run's sunderer set as attacker. The damage is
        /// tiny, so the test sees the attacker's on-hit effects rather than health loss.
        /// </summary>
        static void HitFromSunderer(ref brm a)
        {
            var h = new HitData { m_point = a.p.GetCenterPoint(), m_dir = a.fwd, m_hitType = HitData.HitType.EnemyHit };
            h.m_damage.m_blunt = 1f;
            h.SetAttacker(a.sunderer);
            a.p.Damage(h);
        }
        /// <summary>
        /// Works like SetHealthShare: it stores max health times share in the networked health
        /// value.
        /// </summary>
        internal static void SetHealthShareOf(Character c, float share)
        {
            c.m_nview.GetZDO().Set(ZDOVars.s_health, c.GetMaxHealth() * share);
        }

        /// <summary>
        /// Returns the first tombstone not in the snapshot the caller took earlier, or null if none
        /// is new. The snapshot must be taken before the death.
        /// </summary>
        internal static TombStone NewTombStone(List<TombStone> olds) =>
            UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(t => !olds.Contains(t));

        /// <summary>
        /// Identical lookup to NewTombStone.
        /// </summary>
        internal static TombStone FreshTombStone(List<TombStone> olds) =>
            UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(t => !olds.Contains(t));

        /// <summary>
        /// Clones the item, then gives the copy its own memberwise copy of the shared data.
        /// Renaming it and replacing its equip effect then leaves the source item's shared data
        /// untouched. The drop prefab is cleared.
        /// </summary>
        internal static ItemDrop.ItemData CloneWithCarry(ItemDrop.ItemData from, string name, float carry)
        {
            var it = from.Clone(); it.m_dropPrefab = null;
            it.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(from.m_shared, null);
            it.m_shared.m_name = name;
            it.m_shared.m_equipStatusEffect = null;
            // Only a positive carry adds an SE_Stats equip effect raising max carry weight. Zero
            // or negative leaves the item with no equip effect.
            if (carry > 0f) { var se = ScriptableObject.CreateInstance<SE_Stats>(); se.m_addMaxCarryWeight = carry; it.m_shared.m_equipStatusEffect = se; }
            return it;
        }

        static void Check(bool ok, string text, ref EssQ1028Tally a)
        { if (!ok) a.bad++; Line("  " + text + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// This overload prints one space before FAIL instead of two.
        /// </summary>
        static void Check(bool ok, string text, ref bth a)
        { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

        /// <summary>
        /// Builds a blockable blunt enemy hit from the foe at the player's centre, pointing against
        /// the player's facing, so the hit arrives from the front. The caller applies it.
        /// </summary>
        static HitData FoeHit(Character foe, float damage, ref bth a)
        {
            var h = new HitData { m_hitType = HitData.HitType.EnemyHit, m_point = a.p.GetCenterPoint(), m_dir = -a.p.transform.forward, m_blockable = true };
            h.m_damage.m_blunt = damage;
            h.SetAttacker(foe);
            return h;
        }

        /// <summary>
        /// This overload appends OK on a pass, unlike the others.
        /// </summary>
        static void Check(bool ok, string text, ref btm a)
        { if (!ok) a.bad++; Line("  " + text + (ok ? " OK" : " ! FAIL")); }

        /// <summary>
        /// Maps each grid coordinate to its slot Id, installs the board as a test set, then
        /// invalidates the gem cache and signals a scheme change. Alt attacks are refreshed only
        /// after the first yield, and a second yield follows before the caller continues.
        /// </summary>
        internal static System.Collections.IEnumerator PlaceGems(params (int x, int y, string p)[] put)
        {
            GemPlayer.TestSet(GbBoard(put.Select(x => (GbAt(x.x, x.y).Id, x.p)).ToArray()));
            GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            yield return W(0.4f);
            AltAttacks.Refresh();
            yield return W(0.2f);
        }

        /// <summary>
        /// Averages the gaps from the second sample to the last. For example, times 0, 1, 2, 3 give
        /// (3 − 1) / 2 = 1. Fewer than three samples return 0.
        /// </summary>
        internal static float TickInterval(List<float> t)
        {
            if (t.Count < 3) return 0f;
            var first = t[1];
            return (t[t.Count - 1] - first) / (t.Count - 2);
        }

        /// <summary>
        /// Same steps and yields as PlaceGems.
        /// </summary>
        internal static System.Collections.IEnumerator PlaceGemsAgain(params (int x, int y, string p)[] put)
        {
            GemPlayer.TestSet(GbBoard(put.Select(x => (GbAt(x.x, x.y).Id, x.p)).ToArray()));
            GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            yield return W(0.4f);
            AltAttacks.Refresh();
            yield return W(0.2f);
        }

        /// <summary>
        /// Adding 0.001 before flooring keeps a value such as 2.9999 from dropping to 2.
        /// </summary>
        internal static int GemParam(string id, string param) =>
            Mathf.FloorToInt(GemCatalog.Value(GemCatalog.Find(id), param, 1) + 0.001f);

        /// <summary>
        /// Returns the last swing area and passes back the last cyclone radius through radius.
        /// </summary>
        internal static float LastSwingReach(out float radius)
        {
            radius = Cyclone.LastRadius;
            return Blasts.LastSwingArea;
        }

        /// <summary>
        /// Spawns the creature facing the player and switches its AI off. A mirror target gets the
        /// pt.mirror.of ZDO key and the pov-mirror group. Every spawn is added to made.
        /// </summary>
        static Character SpawnTarget(string id, Vector3 at, bool mirror, ref btu a)
        {
            var c = RcSpawn(id, at, a.p.transform.position - at);
            if (c == null) return null;
            var ai = c.GetBaseAI(); if (ai != null) ai.enabled = false;
            if (mirror) { c.m_nview.GetZDO().Set("pt.mirror.of", 1); c.m_group = "pov-mirror"; }
            a.made.Add(c);
            return c;
        }
        /// <summary>
        /// Also true for a destroyed Unity object, since that compares equal to null.
        /// </summary>
        internal static bool IsGone(Character c) => c == null || c.m_nview == null || !c.m_nview.IsValid();

        /// <summary>
        /// Removes every non-null ground effect, walking an array copy so Remove doesn't change the
        /// collection being iterated.
        /// </summary>
        internal static void ClearGroundEffects()
        {
            foreach (var g in GroundEffects.All.ToArray()) if (g != null) GroundEffects.Remove(g);
        }

        /// <summary>
        /// The fixed seed makes every run roll the same drops. The result is the total gem stack
        /// count across n contexts divided by n, so 30 gems over 20 drops gives 1.5.
        /// </summary>
        internal static float GemsPerDrop(System.Func<int, LootDrops.Context> make, int n)
        {
            int gems = 0; var rng = new System.Random(1208);
            for (int i = 0; i < n; i++)
                foreach (var r in LootDrops.Roll(make(i), rng))
                    if (r.Prefab != null && GemIds.Contains(r.Prefab.name)) gems += r.Stack;
            return gems / (float)n;
        }

        /// <summary>
        /// Returns null without a card. Otherwise it returns the value of the first metric whose
        /// key, with tags stripped, equals L.Id(key, fallback), or null when none matches.
        /// </summary>
        static string CardMetric(string key, string fallback, ref buc a)
        {
            var c = a.card; return c == null ? null :
                c.Metrics.FirstOrDefault(kv => ItemTooltip.StripTags(kv.Key) == L.Id(key, fallback)).Value;
        }

        static void Check(bool ok, string s, ref bue a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// Skips components without a collider and checks at most 12 per run, counted in seen. A
        /// pass needs the fist tier to equal the collider's cap and not exceed the higher of the
        /// axe and pickaxe tiers.
        /// </summary>
        static void CheckFist(UnityEngine.Component c, string kind, ref bue a)
        {
            var col = c != null ? c.GetComponentInChildren<Collider>() : null;
            if (col == null || a.seen >= 12) return;
            a.seen++;
            int got = FistTool.TierFor(a.s, col), cap = FistTool.CapFor(col);
            Check(got <= Mathf.Max(a.axe, a.pick) && got == cap, kind + " " + c.name + ": fist tier " + got + ", cap " + cap + " (never above " + Mathf.Max(a.axe, a.pick) + ")", ref a);
        }

        static void Check(bool ok, string s, ref bug a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// Gives the player a raw item, rolls its affixes, moves it into the container and saves
        /// the container, so the networked record holds it before StoredRarity reads it back.
        /// Returns null if the item wasn't given.
        /// </summary>
        static ItemDrop.ItemData StoreRolled(ref F20bChestScope a)
        {
            var i = GiveRaw(a.p, a.kind.Id);
            if (i == null) return null;
            LootRoller.Generate(i, 30, ItemRarity.Common, 0f, a.rng, "selftest", out var _);
            a.p.GetInventory().RemoveItem(i);
            a.c.GetInventory().AddItem(i);
            a.c.Save();
            return i;
        }

        /// <summary>
        /// Loads the container's saved bytes into a throwaway inventory of the same size and reads
        /// the item at the same grid slot. Returns null if nothing is saved or the slot is empty.
        /// </summary>
        static ItemRarity? StoredRarity(ItemDrop.ItemData it, ref F20bChestScope a)
        {
            var bytes = a.c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
            if (bytes == null) return null;
            var inv = new Inventory("t", null, a.c.m_width, a.c.m_height);
            inv.Load(new ZPackage(bytes));
            var j = inv.GetItemAt(it.m_gridPos.x, it.m_gridPos.y);
            return j == null ? null : (ItemRarity?)Rarity.Of(j);
        }

        /// <summary>
        /// Runs a blunt and slash hit through conversion with the current stats, or null stats when
        /// no character is loaded, and returns the converted damage.
        /// </summary>
        internal static HitData.DamageTypes ConvertHit(float blunt, float slash)
        {
            var d = new HitData.DamageTypes { m_blunt = blunt, m_slash = slash };
            Conversion.Hit(ref d, Progress.Current?.Stats);
            return d;
        }

        internal static string DescribeDamage(HitData.DamageTypes d) =>
            "blunt " + d.m_blunt.ToString("0.#") + ", slash " + d.m_slash.ToString("0.#") + ", fire " + d.m_fire.ToString("0.#");

        /// <summary>
        /// Sets the stack count and stamps seen with the current game time.
        /// </summary>
        static void SetRested(int n, ref buj a) { a.rested.Field("stacks").SetValue(n); a.rested.Field("seen").SetValue(Time.time); }

        /// <summary>
        /// Counts a failure like Check but prints a fixed label, the item name and its detail.
        /// </summary>
        static void CheckFix(string what, bool ok, string detail, ref bul a)
        { if (!ok) a.bad++; Line("  fix1265 " + what + ": " + detail + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// The same Converted record goes to both calls, so the increase step sees what conversion
        /// recorded for the building context.
        /// </summary>
        static HitData.DamageTypes BuildingSlash(ref bun a)   // one slash hit on a building
        {
            var d = new HitData.DamageTypes { m_slash = 100f };
            var c = new Conversion.Converted();
            var s = Progress.Current.Stats;
            Conversion.Hit(ref d, s, HitContext.Building(a.profile, false, false, false, HitTag.None), c);
            DamageModel.Increase(ref d, s, 0f, c);
            return d;
        }

        static void Check(bool ok, string text, ref buo a)
        { if (!ok) a.bad++; Line("  " + text + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// Lists each bait with its chance to two decimals. A missing bait prints ?, and a null
        /// entry prints ? with chance 0.
        /// </summary>
        internal static string BaitList(Fish f) =>
            string.Join(AgComma, f.m_baits.Select(x => (x != null && x.m_bait != null ? x.m_bait.name : "?") + " " + (x?.m_chance ?? 0f).ToString("0.##")));

        /// <summary>
        /// Returns the first fishing float with a live networked record whose owner is this player,
        /// or null.
        /// </summary>
        static FishingFloat OwnFloat(ref buo a)
        {
            foreach (var f in FishingFloat.GetAllInstances())
                if (f != null && f.m_nview != null && f.m_nview.GetZDO() != null && f.GetOwner() == a.p) return f;
            return null;
        }

        static void Check(bool ok, string s, ref buq a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// Sums stack sizes of items whose drop prefab has that name. Items without a drop prefab
        /// are never counted.
        /// </summary>
        internal static int CountOf(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        static void Check(bool ok, string s, ref buu a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        internal static Mod HealthMod(float v)
        {
            return new global::PassiveTree.Mod(Stat.MaxHealthFlat, v) { Form = Form.Flat };
        }

        /// <summary>
        /// An increased reservation efficiency mod limited to minions.
        /// </summary>
        internal static Mod MinionReservationMod(float v) =>
            new global::PassiveTree.Mod(Stat.ReservationEfficiencyPct, v) { Form = Form.Inc, Overs = new[] { Subject.Minion } };

        /// <summary>
        /// Returns ZDOID.None for a null character or a missing or invalid net view.
        /// </summary>
        internal static ZDOID NetId(Character c)
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
        }

        static void Check(bool ok, string s, ref bvb a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        static void Check(bool ok, string s, ref bvi a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        internal static int SporeCount() => CreatedTargets.All.Count(c => c != null && c.Kind == CreatedKind.Spore);

        static void Check(bool ok, string s, ref bvj a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        static void Check(bool ok, string text, ref bvk a)
        { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

        /// <summary>
        /// Drops the item into the world just in front of and above the player, takes the item data
        /// back from the spawned drop, then destroys the drop. The caller compares what survived
        /// the trip.
        /// </summary>
        static ItemDrop.ItemData RoundTrip(ItemDrop.ItemData it, ref RunItemChecksScope a)
        {
            var drop = ItemDrop.DropItem(it, 1, a.p.transform.position + a.p.transform.forward + Vector3.up, Quaternion.identity);
            var got = drop.m_itemData;
            ZNetScene.instance.Destroy(drop.gameObject);
            return got;
        }

        /// <summary>
        /// Walks up from t and returns the first canvas that overrides sorting or is a root canvas,
        /// or null if none is found.
        /// </summary>
        internal static Canvas SortingCanvas(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                var c = p.GetComponent<Canvas>();
                if (c != null && (c.overrideSorting || c.isRootCanvas)) return c;
            }
            return null;
        }

        internal static double CraftXp() => Progress.Current.Craft.TotalXp;

        static void Check(bool ok, string s, ref bvr a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        static void Check(bool ok, string s, ref MastRecipe1021Tally a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        static void Check(bool ok, string text, ref bvv a)
        { if (!ok) a.bad++; Line("  " + text + (ok ? "" : "  ! FAIL")); }

        internal static Rect ScreenRect(RectTransform rt) => ScreenRectOf(rt);

        /// <summary>
        /// Boxes match when left edge, bottom edge and width each differ by under 2 units. Height
        /// isn't compared.
        /// </summary>
        internal static bool SameBox(Rect a, Rect b)
            => Mathf.Abs(a.xMin - b.xMin) < 2f && Mathf.Abs(a.yMin - b.yMin) < 2f && Mathf.Abs(a.width - b.width) < 2f;

        /// <summary>
        /// Same walk and result as SortingCanvas.
        /// </summary>
        internal static Canvas NearestSortingCanvas(Transform t)
        {
            Canvas best = null;
            for (Transform p = t; p != null; p = p.parent)
            {
                var c = p.GetComponent<Canvas>();
                if (c != null && (c.overrideSorting || c.isRootCanvas)) { best = c; break; }
            }
            return best;
        }

        static int RuneCount(ref bvz a) => a.p.GetInventory().CountItems(a.runeName, -1, true);

        /// <summary>
        /// Finds the first inventory item whose drop prefab is PT_GreatRuneOfAwakening, or null.
        /// </summary>
        static ItemDrop.ItemData GreatRune(ref bvz a) => a.p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_GreatRuneOfAwakening");

        /// <summary>
        /// Logs and returns null when the prefab isn't in ZNetScene. Otherwise the new object is
        /// recorded in made.
        /// </summary>
        static GameObject Place(string prefab, Vector3 at, ref bvz a)
        {
            var pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { Line("  ! no prefab " + prefab); return null; }
            var go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity); a.made.Add(go);
            return go;
        }

        /// <summary>
        /// Sets the creator on both the Piece and its networked record, so code reading either sees
        /// the player as owner.
        /// </summary>
        static void ClaimPiece(GameObject go, ref bvz a)
        {
            var pc = go != null ? go.GetComponent<Piece>() : null;
            if (pc != null) { pc.m_creator = a.p.GetPlayerID(); pc.m_nview.GetZDO().Set(ZDOVars.s_creator, a.p.GetPlayerID()); }
        }

        /// <summary>
        /// Returns ZDOID.None when the object is null or has no ZNetView.
        /// </summary>
        internal static ZDOID NetIdOf(GameObject go) => go != null && go.GetComponent<ZNetView>() != null ? go.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
    }
}
