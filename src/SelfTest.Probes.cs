/*
 * Supplies the helpers that the self-test checks call. Reporters print an indented line and add to
 * a failure tally passed by ref. Setup helpers spawn prefabs, move or turn the player and build
 * HitData for blocks, strikes, fire and mining. Probes read back damage, rock health, loot rolls,
 * HUD bars and interface rects. A check usually sets up a scenario, measures it with a probe, then
 * passes the boolean outcome to a reporter, which counts a failure before printing. A few helpers
 * set a tunable or player fields and reset them before returning, and the coroutines yield so
 * callers can wait on lookups or screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// <c>povselftest</c>. Live sanity test suite.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Polls every 0.25 s for up to 10 s, at most 40 lookups, until a cache for the record
        /// appears. The result comes back through into[0] because an iterator cannot take out
        /// parameters. It stays null if nothing is found, and a non-null slot returns at once.
        /// </summary>
        internal static IEnumerator Lift(TreasureMaps.Record r, TreasureMapCache[] into)
        {
            float t = 0f;
            while (t < 10f && into[0] == null)
            {
                into[0] = TreasureMapCache.Of(r.Id);
                yield return W(0.25f);
                t += 0.25f;
            }
        }
        /// <summary>
        /// Counts every ItemDrop in the scene within 6 units of the cache's LidTop, so nearby drops
        /// from any other source count as well.
        /// </summary>
        internal static int Unearthed(TreasureMapCache ch) =>
            UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(d => Vector3.Distance(d.transform.position, ch.LidTop) < 6f);
        /// <summary>
        /// Adds one to the caller's tally on failure and prints the text indented by two spaces,
        /// with the FAIL marker appended only when ok is false.
        /// </summary>
        private static void Put(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
        private static void Post(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
        private static string WornPrefab(PassiveTree.Gear.Slot s, Player p)
        {
            return PassiveTree.Gear.State.Prefab(PassiveTree.Gear.EquipRows.At(p, s));
        }
        /// <summary>
        /// A teleport rather than a walk. The target is lifted 0.1 above the solid height when that
        /// query succeeds, or keeps its given y otherwise. Both rigidbody and transform are set so
        /// they agree, and velocity is zeroed so no earlier motion carries on.
        /// </summary>
        private static void WalkTo(Vector3 to, Player p)
        {
            if (ZoneSystem.instance.GetSolidHeight(to, out float gy, 1000))
                to.y = gy + 0.1f;
            p.m_body.position = to;
            p.transform.position = to;
            p.m_body.linearVelocity = Vector3.zero;
        }
        /// <summary>
        /// Builds a share entry as though another player held the map, with a fixed id and name.
        /// The custom data goes into a new dictionary, so later edits to the entry do not reach the
        /// item.
        /// </summary>
        internal static TreasureMapShare.Held HeldAs(TreasureMaps.Record rec)
        {
            ItemDrop.ItemData it = TreasureMaps.ItemFor(rec);
            return new TreasureMapShare.Held
            {
                Player = 2119633305L,
                Name = "Bjorn",
                Prefab = it.m_dropPrefab.name,
                Data = new Dictionary<string, string>(it.m_customData)
            };
        }
        /// <summary>
        /// Sets the bounty tunable, rolls 20 caches with a distinct key and number per roll, and
        /// sums the drops. A stackable item counts its m_stack, while an unstackable one
        /// counts 1. The tunable is set back to null before returning.
        /// </summary>
        private static int SampleBounty(float? bounty, Player p)
        {
            Tunables.TestSet("tmap.bounty", bounty);
            int total = 0;
            for (int i = 0; i < 20; i++)
            {
                total += TreasureMapCache.Roll(p, "bounty" + i, p.transform.position, 60, 1000 + i,
                        out string body).Sum(x => x.m_shared.m_maxStackSize > 1 ? x.m_stack : 1);
            }
            Tunables.TestSet("tmap.bounty", null);
            return total;
        }

        private static void Demand(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Rounds to whole numbers. For example, xMin 10.4, xMax 200.6, yMin 0 and yMax 50 give
        /// [10..201 x 0..50].
        /// </summary>
        internal static string Span(Rect r)
        {
            return string.Format("[{0:0}..{1:0} x {2:0}..{3:0}]", r.xMin, r.xMax, r.yMin, r.yMax);
        }

        /// <summary>
        /// What a weapon deals once the player's status effects have modified the attack.
        /// </summary>
        private static float Dealt(ItemDrop.ItemData w, bool ranged, Player p)
        {
            // The hit carries only skill, ranged flag and the weapon's base damage, so the total
            // differs from base damage only by what ModifyAttack changes.
            var hit = new HitData { m_skill = w.m_shared.m_skillType, m_ranged = ranged, m_damage = w.GetDamage() };
            hit.SetAttacker(p);
            p.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
            return hit.GetTotalDamage();
        }

        /// <summary>
        /// The preview's figure for the same weapon, taken from the current Progress stats with
        /// null as the third argument, so it can be set against Dealt.
        /// </summary>
        private static float Previewed(ItemDrop.ItemData w)
        {
            return Preview.Typed(w, Progress.Current.Stats, null).GetTotalDamage();
        }

        /// <summary>
        /// The allowance is the larger of LumClipMax and 1% of |b|, so it scales with b alone. With
        /// b = 500, a gap of up to at least 5 passes.
        /// </summary>
        internal static bool Roughly(float a, float b) =>
            Mathf.Abs(a - b) <= Mathf.Max(LumClipMax, 0.01f * Mathf.Abs(b));

        private static void Score(bool ok, string t, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + t + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Damage taken off a 2000 blunt hit by a block, -1 when the block fails.
        /// </summary>
        private static float Blocked(Player p, Character mob, float stagger)
        {
            // Forces a ready block: stagger factor 0, blocking on with a timer of 1, and a large
            // stamina top-up so stamina never limits the block.
            p.m_staggerDamageFactor = 0f;
            p.m_blocking = true;
            p.m_blockTimer = 1f;
            p.AddStamina(9999f);
            var hit = new HitData { m_point = p.GetCenterPoint(), m_dir = -p.transform.forward, m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = false };
            hit.m_damage.m_blunt = 2000f;
            if (mob != null) hit.SetAttacker(mob);
            bool blocked = p.BlockAttack(hit, mob);
            // Blocking is switched off, and the stagger factor is left at the caller's stagger
            // argument rather than at what it was before.
            p.m_blocking = false;
            p.m_staggerDamageFactor = stagger;
            if (!blocked) return -1f;
            // BlockAttack works on the same hit object, so what is left blockable is compared with
            // 2000. For example, 1400 left gives 600 taken off.
            return 2000f - hit.GetTotalBlockableDamage();
        }

        /// <summary>
        /// Walks up at most six levels and inserts each at the front, so the path reads root-most
        /// first, e.g. Canvas#0/Panel#2/Icon#1. Deeper transforms lose their upper ancestors.
        /// </summary>
        internal static string PathOf(Transform t)
        {
            var parts = new List<string>();
            for (Transform c = t; c != null && parts.Count < 6; c = c.parent)
                parts.Insert(0, c.name + "#" + c.GetSiblingIndex());
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Only the segment before the first " &gt; " is checked, or the whole string when there is
        /// no separator. A null string throws.
        /// </summary>
        internal static bool Starred(string hits) =>
            hits.Split(new[] { " > " }, StringSplitOptions.None)[0].EndsWith("*");

        /// <summary>
        /// Removes every &lt;...&gt; run, so rich text such as &lt;color=red&gt;x&lt;/color&gt;
        /// becomes x. Null becomes an empty string.
        /// </summary>
        internal static string Clip(string l)
        {
            return System.Text.RegularExpressions.Regex.Replace(l ?? "", "<[^>]+>", "");
        }

        /// <summary>
        /// (flat minions in effect, splinters in effect, median return, all used, resolutions) for this run so far.
        /// </summary>
        internal static (int flat, int splinters, float ret, bool all, int n) u24Midden()
        {
            // For an even count the median is the upper middle: scales 1, 2, 3, 4 give index 2 and
            // value 3. With no hits the median is 0, and all is true because All over nothing is
            // true.
            var r = u24Hits.Select(x => x.dmg).OrderBy(x => x).ToList();
            return (u24Born.Count(n => !n.Contains("splinter")), u24Born.Count(n => n.Contains("splinter")),
                    r.Count > 0 ? r[r.Count / 2] : 0f, u24Hits.All(x => x.proj), u24Hits.Count);
        }

        /// <summary>
        /// The total and signed bonus a probe line reads, (-1, 0) when neither form matches.
        /// </summary>
        internal static (int total, int bonus) Rule(string probe)
        {
            // Tries a leading "total N" first, then "| word N" anywhere. The sign may be an ASCII
            // plus or U+2212, and anything other than "+" negates. For example, "total 12 −3"
            // gives (12, -3) and "total 12" gives (12, 0). Digit runs too long for int throw.
            var m = System.Text.RegularExpressions.Regex.Match(probe ?? "", @"^total (\d+)(?: ([+\u2212])(\d+))?");
            if (!m.Success)
                m = System.Text.RegularExpressions.Regex.Match(probe ?? "", @"\| \w+ (\d+)(?: ([+\u2212])(\d+))?");
            if (!m.Success) return (-1, 0);
            int bonus = m.Groups[3].Success
                ? int.Parse(m.Groups[3].Value) * (m.Groups[2].Value == "+" ? 1 : -1) : 0;
            return (int.Parse(m.Groups[1].Value), bonus);
        }

        private static void PhaseCheck(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// The rect behind a node name, null unless it is active in the hierarchy.
        /// </summary>
        private static RectTransform Target(string name, InventoryGui gui, RectTransform weight, RectTransform panel)
        {
            // Armour maps to the parent of the inventory's armor element, or null when that is
            // missing. Weight maps to the passed rect, and any other name to a direct child of the
            // panel.
            RectTransform t = name == "Armour" ? (gui.m_armor ? gui.m_armor.transform.parent as RectTransform : null)
                : name == "Weight" ? weight
                : panel.Find(name) as RectTransform;
            return t && t.gameObject.activeInHierarchy ? t : null;
        }
        /// <summary>
        /// The bag's local rect, measured from its corners.
        /// </summary>
        private static Rect BagRect(RectTransform bag, RectTransform panel)
        {
            // Corners 0 and 2 are bottom-left and top-right. Both are brought into the panel's
            // local space, so the rect is in panel coordinates.
            var corners = new Vector3[4];
            bag.GetWorldCorners(corners);
            var lo = panel.InverseTransformPoint(corners[0]);
            var hi = panel.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
        }
        /// <summary>
        /// Active minion bars on the HUD.
        /// </summary>
        private static int Cues(Component bar)
        {
            // Counts the children of PT_MinionHud/bars that are themselves active. The result is 0
            // when the bar, the hud or the rows are missing.
            var hud = bar ? bar.transform.Find("PT_MinionHud") : null;
            var rows = hud ? hud.Find("bars") : null;
            int n = 0;
            if (rows) foreach (Transform c in rows) if (c.gameObject.activeSelf) n++;
            return n;
        }
        /// <summary>
        /// A single copy of the prefab put into the bag, worn down to the given share of its max durability.
        /// </summary>
        private static ItemDrop.ItemData Drop(GameObject go, float share, Inventory bag)
        {
            // Clones the prefab's data so the prefab stays untouched. The bag is then searched for
            // the first item with that prefab, which may be an older copy, and the method throws
            // if none is found. For example, share 0.5 of a 200 maximum leaves 100.
            ItemDrop.ItemData it = go.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = go;
            it.m_stack = 1;
            bag.AddItem(it);
            ItemDrop.ItemData d = bag.GetAllItems().First(x => x.m_dropPrefab == go);
            d.m_durability = d.GetMaxDurability() * share;
            return d;
        }
        /// <summary>
        /// The rolled value behind a copy's affix, 0 when the affix or its mod is missing.
        /// </summary>
        internal static float Rolled(ItemDrop.ItemData it, string def)
        {
            // Takes the first affix with that def and only its first mod; later mods are ignored.
            var g = PassiveTree.Loot.GearEnvelope.Of(it);
            var a = g?.Affixes.FirstOrDefault(x => x.Def == def);
            return a != null && a.Mods.Count > 0 ? a.Mods[0].Rolled : 0f;
        }

        /// <summary>
        /// Whether the set touches the stat at all: a mention, a rule on it or its flat pair, or a nonzero value.
        /// </summary>
        internal static bool Weighs(StatSet st, Stat x)
        {
            // The pair is the stat normalized to its flat form, so a rule keyed on either the stat
            // or that flat stat counts.
            var pair = Attrs.Normalize(x, Form.Flat).Item1;
            return st.Mentions(x) || st.Rules.Any(r => r.Key == x || r.Key == pair) || st.Get(x) != 0f || st.Flat(x) != 0f;
        }

        /// <summary>
        /// Sets pt_minion_life to 9999 on the character's ZDO. The character must carry a ZNetView
        /// with a ZDO.
        /// </summary>
        internal static void Timeproof(Character c)
        {
            c.GetComponent<ZNetView>().GetZDO().Set("pt_minion_life", 9999f);
        }
        /// <summary>
        /// Puts the minion 1.5 units ahead of the player, lands five 100-slash hits on foe, and
        /// returns the smallest slash read back from them after Damage. If nothing changes the
        /// hits, the result is 100.
        /// </summary>
        private static float Strike(Character m, Player p, Vector3 fwd, Character foe)
        {
            m.transform.position = p.transform.position + fwd * 1.5f;
            float lowest = float.MaxValue;
            for (int i = 0; i < 5; i++)
            {
                var hit = new HitData { m_point = foe.GetCenterPoint(), m_dir = fwd };
                hit.m_damage.m_slash = 100f;
                hit.SetAttacker(m);
                foe.Damage(hit);
                lowest = Mathf.Min(lowest, hit.m_damage.m_slash);
            }
            return lowest;
        }
        /// <summary>
        /// One million slash that can be neither dodged nor blocked, credited to foe.
        /// </summary>
        private static void Finish(Character target, Vector3 fwd, Character foe)
        {
            var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = fwd, m_hitType = HitData.HitType.EnemyHit, m_dodgeable = false, m_blockable = false };
            hit.m_damage.m_slash = 1_000_000f;
            hit.SetAttacker(foe);
            target.Damage(hit);
        }
        private static Beacon Hunt(SE_Finder se)
        {
            // Clearing m_beacon first means a null result comes from this update and not from an
            // earlier beacon.
            se.m_updateBeaconTimer = 2f; se.m_beacon = null;
            se.UpdateStatusEffect(0.01f);
            return se.m_beacon;
        }
        /// <summary>
        /// Three screenshots at staged delays, then a wait of ArenaFlat seconds.
        /// </summary>
        internal static IEnumerator Tiers(string tag)
        {
            // The waits 0.15, 0.35 and 0.6 are the gaps between the labels, so shots fall about
            // 0.15, 0.5 and 1.1 s in and are named by those totals. Exact float comparison works
            // because t comes from the same literals.
            foreach (float t in new[] { 0.15f, 0.5f, 1.1f })
            {
                float t0 = Time.time;
                while (Time.time - t0 < (t == 0.15f ? 0.15f : t == 0.5f ? 0.35f : 0.6f)) yield return null;
                ScreenCapture.CaptureScreenshot(ntBase + "-vl-" + tag + "-" + t.ToString("0.00") + ".png");
            }
            float t1 = Time.time;
            while (Time.time - t1 < ArenaFlat) yield return null;
        }

        /// <summary>
        /// Whole percent in invariant culture, e.g. 0.256 gives 26%.
        /// </summary>
        internal static string Pct(float v) => (v * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// The index of an elemental damage type; -1 for a type that is not an element.
        /// </summary>
        internal static int ElementNumber(HitData.DamageType t)
        {
            // Fire through Spirit map to 0 through 4; physical and other types give -1.
            switch (t)
            {
                case HitData.DamageType.Spirit:    return 4;
                case HitData.DamageType.Poison:    return 3;
                case HitData.DamageType.Lightning: return 2;
                case HitData.DamageType.Frost:     return 1;
                case HitData.DamageType.Fire:      return 0;
                default:                           return -1;
            }
        }

        private static void GuardCheck(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Health left across a rock's hit areas, -1 for anything else.
        /// </summary>
        internal static float Kill(Component c)
        {
            // Areas below zero count as zero, so overkill does not lower the sum. A missing areas
            // list gives -1.
            if (c is MineRock5 mr)
            {
                if (mr.m_hitAreas == null) return -1f;
                return mr.m_hitAreas.Sum(a => Mathf.Max(0f, a.m_health));
            }
            return -1f;
        }
        /// <summary>
        /// A pierce hit at the first live hit area of the rock, or at the rock itself when there is none.
        /// </summary>
        private static HitData Aim(MineRock5 r, Vector3 fwd, Player p)
        {
            // A live area is non-null, has health above 0 and has a collider. The hit aims at that
            // collider's bounds centre, names it as the hit collider and carries 40 pierce.
            var area = r.m_hitAreas.FirstOrDefault(x => x != null && x.m_health > 0f && x.m_collider != null);
            var hit = new HitData
            {
                m_point = area != null ? area.m_collider.bounds.center : r.transform.position,
                m_dir = fwd,
                m_hitCollider = area?.m_collider
            };
            hit.m_damage.m_pierce = 40f;
            hit.SetAttacker(p);
            return hit;
        }
        private static HitData Blow(MineRock5 r, Vector3 fwd, Player p)
        {
            // Keeps Aim's point and collider. When a weapon is held, its damage replaces the 40
            // pierce; tool tier comes from the weapon, or 0 without one.
            HitData hit = Aim(r, fwd, p);
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w != null) hit.m_damage = w.GetDamage();
            hit.m_toolTier = (short)(w?.m_shared?.m_toolTier ?? 0);
            return hit;
        }
        private static void Show(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Runs the supplied wet check by reflection and then reads m_wet through Traverse. A null
        /// fireplace gives false.
        /// </summary>
        private static bool Flame(Fireplace fp, System.Reflection.MethodInfo checkWet)
        {
            if (fp == null)
                return false;
            checkWet.Invoke(fp, null);
            return HarmonyLib.Traverse.Create(fp).Field("m_wet").GetValue<bool>();
        }

        private static bool OffGround(Collider ground, RaycastHit gh)
        {
            // True only with a ground collider that Cinder.CanBurn accepts at the hit point with 1
            // as its last argument; the out flag is discarded.
            return ground != null && Cinder.CanBurn(ground, gh.point, out bool flag, 1f);
        }

        private static void Expect(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// A fresh iron sword with the given number of phantom sockets; zero or a negative number
        /// adds none.
        /// </summary>
        internal static ItemDrop.ItemData Wand(int phantoms)
        {
            var wand = RcFresh("SwordIron");
            for (int i = 0; i < phantoms; i++)
                PassiveTree.Loot.ItemSockets.AddPhantom(wand);
            return wand;
        }
        /// <summary>
        /// Sits beside the parsing Rule as an overload by signature, and puts one space rather than
        /// two before FAIL.
        /// </summary>
        private static void Rule(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }
        /// <summary>
        /// Rolls n fresh copies with empty custom data. It counts those whose mirror-gift refs are
        /// not exactly two distinct values.
        /// </summary>
        private static int Foreign(int n, GameObject pf)
        {
            int foreign = 0;
            for (int i = 0; i < n; i++)
            {
                var it = pf.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_dropPrefab = pf;
                it.m_customData = new Dictionary<string, string>();
                LootAffixes.EnsureRolled(it, false);
                var gifts = LootAffixes.Of(it).Where(r => r.Id == LootAffixes.MirrorGift.Id).Select(r => r.Ref).ToList();
                if (gifts.Count != 2 || gifts.Distinct().Count() != 2) foreign++;
            }
            return foreign;
        }

        /// <summary>
        /// Instantiated at the position rather than moved there after.
        /// </summary>
        internal static GameObject SpawnAt(string id, Vector3 pos)
        {
            // Returns null when the scene has no prefab by that id.
            var pf = ZNetScene.instance.GetPrefab(id);
            return pf == null ? null : UnityEngine.Object.Instantiate(pf, pos, Quaternion.identity);
        }
        private static bool Safe(GameObject go, Player p)
        {
            if (go == null) return false;
            // Compares only the first non-trigger collider on each side. The player must have one,
            // or First throws.
            var mine = p.GetComponentsInChildren<Collider>().First(c => !c.isTrigger);
            var theirs = go.GetComponentsInChildren<Collider>().FirstOrDefault(c => !c.isTrigger);
            return theirs != null && Physics.GetIgnoreCollision(mine, theirs);
        }

        private static void Say(bool ok, string text, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }
        /// <summary>
        /// Back where the wave stood, with the body and the look both turned to face along the given direction.
        /// </summary>
        private static void Face(Player p, Vector3 look)
        {
            // Sets body rotation, look yaw, zero pitch and the look direction together, so aim and
            // body point the same way from waveFrom.
            Move(p, waveFrom);
            p.transform.rotation = Quaternion.LookRotation(look);
            p.m_lookYaw = Quaternion.LookRotation(look);
            p.m_lookPitch = 0f;
            p.SetLookDir(look, 0f);
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped, e.g. 1.50 gives 1.5.
        /// </summary>
        private static string Num(float v, IFormatProvider inv) => v.ToString("0.##", inv);
        private static void Isee(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
        /// <summary>
        /// A crop's seed prefab, named for the choice line.
        /// </summary>
        internal static string Seed(string crop)
        {
            // "-" when no seed is known for the crop.
            return CraftItems.SeedFor(crop)?.name ?? "-";
        }
        private static float Health(TreeBase tb, ZNetView nv)
        {
            // Falls back to the tree's configured m_health when the ZDO holds no stored value.
            return nv.GetZDO().GetFloat(ZDOVars.s_health, tb.m_health);
        }
        /// <summary>
        /// One fire hit on the tree from the player, typed by ranged flag and skill.
        /// </summary>
        private static HitData Hit(bool ranged, global::Skills.SkillType skill, Player p, TreeBase tb)
        {
            // 40 fire aimed one unit above the tree's base, with tool tier 0.
            var h = new HitData { m_point = tb.transform.position + Vector3.up, m_dir = p.transform.forward, m_ranged = ranged, m_skill = skill, m_toolTier = 0 };
            h.m_damage.m_fire = 40f;
            h.SetAttacker(p);
            return h;
        }
        private static void She(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
        /// <summary>
        /// Strict tolerance of 0.001, with equality at the limit failing.
        /// </summary>
        internal static bool Rate(float a, float b) => Mathf.Abs(a - b) < 0.001f;

        private static void Require(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            // Puts PASS or FAIL in front of the text instead of appending a marker.
            Line("  " + (ok ? "PASS " : "FAIL ") + s);
        }

        /// <summary>
        /// A prefab placed on the ground at the point, kept for cleanup and credited to the player when it is a piece.
        /// </summary>
        private static GameObject Prefab(string id, Vector3 at, List<GameObject> made, Player p)
        {
            var pf = ZNetScene.instance.GetPrefab(id);
            // A missing prefab prints a note and returns null without adding to made.
            if (pf == null) { Line("  ! no prefab " + id); return null; }
            // The ground height replaces y only when the zone system exists and knows it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float gy)) at.y = gy;
            var go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
            made.Add(go);
            // Only objects with a Piece are credited to the player.
            go.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(),
                Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            return go;
        }

        private static void Report(bool ok, string text, Action<bool> result, string label)
        {
            // Calls the callback before printing and keeps no tally of its own.
            result(ok);
            Line("  " + (ok ? "OK   " : "FAIL ") + label + ": " + text);
        }

        /// <summary>
        /// Ground height at the point, or the point's own height when none is known.
        /// </summary>
        internal static float GroundAt(Vector3 at)
        {
            if (!ZoneSystem.instance.GetGroundHeight(at, out float gy)) return at.y;
            return gy;
        }

        internal static bool Live(ZDO z)
        {
            // A ZDO counts only if the manager still returns this same instance for its id and it
            // is valid, so a reference to a removed or replaced ZDO reads false.
            return z != null && ZDOMan.instance.GetZDO(z.m_uid) == z && z.IsValid();
        }

        private static void Stamp(ZDOID bad)
        {
            // Rewrites the record with position, serial and state unchanged and bad in the last
            // field.
            var w = WandererDirector.Read();
            WandererDirector.Write(w.Pos, w.Serial, w.State, bad);
        }

        private static void StampVisit(ZDOID bad)
        {
            // Rewrites the visit with position and serial unchanged, bad, and "0" as the last
            // argument.
            var v = SigridDirector.Read();
            SigridDirector.WriteVisit(v.Pos, v.Serial, bad, "0");
        }

        private static void Verify(bool ok, string s, ref int bad)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal static Mod Extra(float n)
        {
            // A flat ExtraProjectiles mod of n, with false as its third argument.
            return new Mod(Stat.ExtraProjectiles, n, false) { Form = Form.Flat };
        }

        private static int Bolts(Player p, ItemDrop.ItemData bolts)
        {
            // Counts the inventory's items by the bolts' shared name, passing -1 and true to
            // CountItems.
            return p.GetInventory().CountItems(bolts != null ? bolts.m_shared.m_name : "", -1, true);
        }
    }
}
