/*
 * Places shrinking marks on ore rocks the local player mines with a pickaxe, and multiplies
 * pickaxe damage for hits that land inside one. Harmony prefixes on the three rock Damage methods
 * send every hit to Weak. A hit on a live mark of the same rock consumes the mark. Any other
 * qualifying swing queues one mark to appear 0.3 s later. The Player.Update postfix ages, repaints
 * and culls marks, and spawns the queued one. All state is static and shared: the spot list, the
 * cooldown, a single pending swing, and the shattering flag that makes the hit checks ignore the
 * hits Shatter sends out.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Слабая точка породы: удар киркой туда даёт бонус урона, каждое увеличение
    // количества даёт доп. слабую точку, точка видна.
    // Точка ставится с задержкой после взмаха киркой и не чаще, чем раз в weakspot.every секунд.
    public static class WeakSpots
    {
        /// <summary>
        /// One live mark, tied to the rock and the exact collider piece it sits on, and to its own
        /// GameObject.
        /// </summary>
        private sealed class Spot
        {
            public UnityEngine.Object Rock;
            public Collider Piece;   // кусок породы, на котором стоит точка
            public Vector3 Pos;
            public Vector3 Normal;
            public float Born;
            public float Life;
            public float R0;
            public float R1;
            public GameObject View;
            public SurfaceMarks.Ring Ring;
            public SurfaceMarks.Ring Core;
            /// <summary>
            /// Shrinks linearly from R0 at birth to R1 at the end of its life and then holds at R1;
            /// with R0 = 0.5, R1 = 0.15 and Life = 4, the radius at 2 s is 0.325.
            /// </summary>
            public float Radius(float now) { return Mathf.Lerp(R0, R1, Mathf.Clamp01((now - Born) / Life)); }
        }

        /// <summary>
        /// Live marks; removal always goes through Kill or Struck so the view object is destroyed
        /// with its entry.
        /// </summary>
        private static readonly List<Spot> spots = new List<Spot>();
        /// <summary>
        /// Time.time before which SpawnPending may not place another mark; Clear resets it to 0.
        /// </summary>
        private static float nextSpot;
        /// <summary>
        /// Shared result buffer for both overlap queries, so each query sees at most 48 colliders.
        /// </summary>
        private static readonly Collider[] near = new Collider[48];
        /// <summary>
        /// -1 means the layer mask is not built yet; Nearest and Pieces build it on first use.
        /// </summary>
        private static int mask = -1;
        /// <summary>
        /// True only inside Shatter's loop, so the Damage prefixes reached by its RPCs neither
        /// consume marks nor queue new ones.
        /// </summary>
        private static bool shattering;

        private const float PendingDelay = 0.3f;
        private static UnityEngine.Object pendingRock;   // чья жила была под киркой при взмахе
        private static Vector3 pendingHit;               // куда попал удар
        /// <summary>
        /// 0 means nothing is queued; OnSwing also refuses a new swing while this is set.
        /// </summary>
        private static float pendingAt;                  // когда после взмаха ставить точку

        /// <summary>
        /// Null when there is no current progress, and every caller then treats the stat bonuses as
        /// zero.
        /// </summary>
        private static StatSet S { get { return Progress.Current?.Stats; } }

        // Руда и её обломки
        private static bool IsOreName(string n)
        {
            // Substring match for the first two names, exact match for the rest.
            return n.Contains("Ore") || n.Contains("Scrap")
                || n == "Obsidian" || n == "BlackMarble" || n == "Softtissue";
        }
        private static bool HasOre(DropTable t)
        {
            if (t == null || t.m_drops == null) return false;
            foreach (DropTable.DropData d in t.m_drops)
                if (d.m_item != null && IsOreName(d.m_item.name)) return true;
            return false;
        }

        // Таблица добычи с рудой: своя DropOnDestroyed или та, что у породы,
        // появляющейся после разрушения; null — руды нет
        internal static DropTable OreTable(Destructible d)
        {
            if (d == null) return null;
            // A rock's own destroy drops count first; only if they hold no ore is the prefab it
            // leaves behind checked, MineRock5 before MineRock.
            DropTable t = d.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
            if (HasOre(t)) return t;
            GameObject s = d.m_spawnWhenDestroyed;
            t = s == null ? null : s.GetComponent<MineRock5>()?.m_dropItems ?? s.GetComponent<MineRock>()?.m_dropItems;
            return HasOre(t) ? t : null;
        }

        private static bool Usable(UnityEngine.Object rock, ItemDrop.ItemData tool)
        {
            // A rock qualifies only if it is networked and valid, drops ore, and the tool's tier
            // reaches the rock's minimum tier.
            if (rock is Destructible d)
                return d.m_nview != null && d.m_nview.IsValid() && HasOre(OreTable(d))
                    && tool.m_shared.m_toolTier >= d.m_minToolTier;
            if (rock is MineRock5 m5)
                return m5.m_nview != null && m5.m_nview.IsValid() && HasOre(m5.m_dropItems)
                    && tool.m_shared.m_toolTier >= m5.m_minToolTier;
            if (rock is MineRock mr)
                return mr.m_nview != null && mr.m_nview.IsValid() && HasOre(mr.m_dropItems)
                    && tool.m_shared.m_toolTier >= mr.m_minToolTier;
            return false;
        }

        // Живые куски породы и их здоровье: у MineRock5 — собственные зоны,
        // у Destructible — не-триггерные дочерние коллайдеры с общим здоровьем,
        // у MineRock — зоны со здоровьем из ZDO
        private static List<(Collider c, float health, int area)> Areas(UnityEngine.Object rock)
        {
            List<(Collider, float, int)> r = new List<(Collider, float, int)>();
            if (rock is MineRock5 m5 && m5.m_hitAreas != null)
            {
                // Health is loaded from the network state before the zone values are read, so
                // zones already mined out are skipped.
                m5.LoadHealth();
                for (int i = 0; i < m5.m_hitAreas.Count; i++)
                {
                    MineRock5.HitArea h = m5.m_hitAreas[i];
                    if (h != null && h.m_collider != null && h.m_health > 0f)
                        r.Add((h.m_collider, h.m_health, i));
                }
            }
            else if (rock is Destructible d && d.m_nview != null && d.m_nview.IsValid())
            {
                // Every enabled solid child collider is listed with the same shared health and
                // area -1, because a Destructible takes damage as one whole.
                float health = d.m_nview.GetZDO().GetFloat(ZDOVars.s_health, d.m_health);
                if (health > 0f)
                    foreach (Collider c in d.GetComponentsInChildren<Collider>())
                        if (c != null && !c.isTrigger && c.enabled) r.Add((c, health, -1));
            }
            else if (rock is MineRock mr && mr.m_hitAreas != null && mr.m_nview != null && mr.m_nview.GetZDO() != null)
            {
                for (int i = 0; i < mr.m_hitAreas.Length; i++)
                {
                    Collider c = mr.m_hitAreas[i];
                    if (c == null) continue;
                    // Per-zone health is read from the ZDO under "Health" plus the index,
                    // defaulting to the rock's full health.
                    float hp = mr.m_nview.GetZDO().GetFloat("Health" + i, mr.GetHealth());
                    if (hp > 0f) r.Add((c, hp, i));
                }
            }
            return r;
        }

        /// <summary>
        /// Order matters: Age runs first, so expired and broken marks are removed before a queued
        /// mark is spawned and before the distance cull.
        /// </summary>
        private static void Update(Player p)
        {
            float now = Time.time;
            Age(now);
            ItemDrop.ItemData tool = p.GetCurrentWeapon();
            // Dying, or switching to anything without pickaxe damage, wipes all marks, the
            // cooldown and the queued swing.
            if (p.IsDead() || tool == null || tool.m_shared.m_damages.m_pickaxe <= 0f)
            {
                Clear();
                pendingAt = 0f; pendingRock = null;
                return;
            }
            SpawnPending(p, tool, now);
            // Marks are culled 4 m beyond the spawn range, which leaves slack over the 1.5 m
            // allowance Spawn uses.
            float rng = Tunables.Of("weakspot.range") + 4f;
            for (int i = spots.Count - 1; i >= 0; i--)
                if (Vector3.Distance(spots[i].Pos, p.transform.position) > rng) Kill(i);
        }

        private static Transform Cam()
        {
            Camera c = Utils.GetMainCamera();
            return c != null ? c.transform : null;
        }

        // Только удар киркой локального игрока
        private static void OnSwing(UnityEngine.Object rock, HitData hit)
        {
            Player local = Player.m_localPlayer;
            // Ignores hits while Shatter runs, hits from anyone but the local player, and hits
            // without pickaxe damage.
            if (local == null || shattering || hit == null || hit.GetAttacker() != local
                || hit.m_damage.m_pickaxe <= 0f) return;
            ItemDrop.ItemData tool = local.GetCurrentWeapon();
            if (tool == null || !Usable(rock, tool)) return;
            StatSet s = S;
            float now = Time.time;
            // The cap is 1 plus the floored WeakSpotCount stat, clamped to at least 1 and to
            // weakspot.max; with the stat at 2.4 and weakspot.max at 2, the cap is min(3, 2) = 2.
            int max = Mathf.Clamp(1 + Mathf.FloorToInt(s != null ? s.Get(Stat.WeakSpotCount) : 0f),
                1, Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("weakspot.max"))));
            // Only one swing can be queued, and nothing is queued while at the cap or on cooldown.
            if (spots.Count >= max || now < nextSpot || pendingAt > 0f) return;
            pendingRock = rock;
            pendingHit = hit.m_point;
            pendingAt = now + PendingDelay;
        }

        private static void SpawnPending(Player p, ItemDrop.ItemData tool, float now)
        {
            // Runs once the delay has passed and clears the queue first, so a failed spawn never
            // retries the same swing.
            if (pendingAt <= 0f || now < pendingAt) return;
            pendingAt = 0f;
            UnityEngine.Object rock = pendingRock;
            pendingRock = null;
            StatSet s = S;
            // Falls back to the nearest usable rock around the remembered hit point when the
            // struck rock is gone or no longer qualifies.
            if (rock == null || !Usable(rock, tool)) rock = Nearest(p, tool, pendingHit);   // жила пропала или не годится — берём ближайшую
            if (rock == null) return;
            float speed = 1f + (s != null ? s.Get(Stat.WeakSpotRatePct) : 0f);
            // The cooldown starts only after a successful spawn and shrinks with WeakSpotRatePct;
            // with weakspot.every = 6 and a stat of 0.5, the next mark waits 6 / 1.5 = 4 s. The
            // divisor is floored at 0.1.
            if (Spawn(p, tool, rock, pendingHit, s)) nextSpot = now + Tunables.Of("weakspot.every") / Mathf.Max(0.1f, speed);
        }

        private static UnityEngine.Object Nearest(Player p, ItemDrop.ItemData tool, Vector3 at)
        {
            if (mask < 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            // Searches 2.5 m around the point and ranks rocks by their collider's closest point,
            // not by the rock's centre.
            int n = Physics.OverlapSphereNonAlloc(at, 2.5f, near, mask);
            UnityEngine.Object best = null;
            float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = near[i];
                if (c == null) continue;
                // Each collider resolves to the first rock type found among its parents, checked
                // in the order MineRock5, MineRock, Destructible.
                UnityEngine.Object r = c.GetComponentInParent<MineRock5>();
                if (r == null) r = c.GetComponentInParent<MineRock>();
                if (r == null) r = c.GetComponentInParent<Destructible>();
                if (r == null || !Usable(r, tool)) continue;
                float d = Vector3.Distance(c.ClosestPoint(at), at);
                if (d < bd) { bd = d; best = r; }
            }
            return best;
        }

        // Куски, на которых может встать точка: всегда куски ударенной породы;
        // без WeakSpotSameDeposit — ещё и куски годных пород вокруг игрока
        private static List<(UnityEngine.Object rock, Collider piece)> Pieces(
            Player p, ItemDrop.ItemData tool, UnityEngine.Object struck)
        {
            List<(UnityEngine.Object, Collider)> pieces = new List<(UnityEngine.Object, Collider)>();
            foreach ((Collider c, float health, int area) in Areas(struck)) pieces.Add((struck, c));
            StatSet s = S;
            // With WeakSpotSameDeposit the mark may only land on the rock that was struck.
            if (s != null && s.Has(Stat.WeakSpotSameDeposit)) return pieces;
            if (mask < 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            int n = Physics.OverlapSphereNonAlloc(p.transform.position + Vector3.up,
                Tunables.Of("weakspot.range") + 1f, near, mask);
            // Seeded with the struck rock so its pieces, already added, are not added twice; the
            // set also skips rocks seen through several colliders.
            HashSet<UnityEngine.Object> rocks = new HashSet<UnityEngine.Object> { struck };
            for (int i = 0; i < n; i++)
            {
                Collider c = near[i];
                if (c == null) continue;
                UnityEngine.Object r = c.GetComponentInParent<MineRock5>();
                if (r == null) r = c.GetComponentInParent<MineRock>();
                if (r == null) r = c.GetComponentInParent<Destructible>();
                if (r == null || !rocks.Add(r) || !Usable(r, tool)) continue;
                foreach ((Collider pc, float health, int area) in Areas(r)) pieces.Add((r, pc));
            }
            return pieces;
        }

        private static bool Spawn(Player p, ItemDrop.ItemData tool, UnityEngine.Object struck,
            Vector3 hitAt, StatSet s)
        {
            Transform cam = Cam();
            Camera main = Utils.GetMainCamera();
            if (cam == null || main == null) return false;
            List<(UnityEngine.Object rock, Collider piece)> pieces = Pieces(p, tool, struck);
            if (pieces.Count == 0) return false;
            Vector3 at = p.transform.position;
            float rng = Tunables.Of("weakspot.range") + 1.5f;
            // Up to 24 random attempts; if all of them fail, nothing is placed and the cooldown is
            // not started.
            for (int tries = 0; tries < 24; tries++)
            {
                (UnityEngine.Object rock, Collider c) = pieces[UnityEngine.Random.Range(0, pieces.Count)];
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                Bounds b = c.bounds;
                // Picks a random point inside the inner part of the piece's bounds, which
                // SurfaceMarks.Find then turns into a surface position and normal or rejects.
                Vector3 guess = b.center + Vector3.Scale(UnityEngine.Random.insideUnitSphere * 0.45f, b.extents);
                if (!SurfaceMarks.Find(c, guess, cam.position, mask, true, out Vector3 pos, out Vector3 nrm)) continue;
                if (Vector3.Distance(pos, at) > rng) continue;
                Vector3 vp = main.WorldToViewportPoint(pos);
                // The spot must be in front of the camera and inside the central 84% of the screen
                // on both axes.
                if (vp.z <= 0f || vp.x < 0.08f || vp.x > 0.92f || vp.y < 0.08f || vp.y > 0.92f) continue;
                bool busy = false;
                foreach (Spot other in spots)
                    if (Vector3.Distance(other.Pos, pos) < 0.7f) { busy = true; break; }
                if (busy) continue;
                float size = 1f + (s != null ? s.Get(Stat.WeakSpotSizePct) : 0f);
                float life = Tunables.Of("weakspot.life") * (1f + (s != null ? s.Get(Stat.WeakSpotTimePct) : 0f));
                Spot spot = new Spot
                {
                    Rock = rock, Piece = c, Pos = pos, Normal = nrm,
                    Born = Time.time, Life = Mathf.Max(0.4f, life),
                    R0 = Tunables.Of("weakspot.radius") * Mathf.Max(PendingDelay, size),
                    R1 = Tunables.Of("weakspot.radius.min")
                };
                // Drawn before being added, so the first frame already shows it at full start
                // size.
                Draw(spot);
                spots.Add(spot);
                return true;
            }
            return false;
        }

        private static void Draw(Spot s)
        {
            s.View = new GameObject("PT_WeakSpot");
            // Сжимающееся кольцо и светлое ядро
            s.Ring = new SurfaceMarks.Ring(s.View.transform, "ring");
            s.Core = new SurfaceMarks.Ring(s.View.transform, "core");
            Paint(s, Time.time);
        }

        private static void Paint(Spot s, float now)
        {
            // t runs 0 to 1 over the spot's life; it drives both the colour shift and the blinking
            // below.
            float t = Mathf.Clamp01((now - s.Born) / s.Life);
            float r = s.Radius(now);
            Transform cam = Cam();
            // The placement size never drops below the core radius, so the ring and core stay
            // inside the placed area.
            if (cam != null) SurfaceMarks.Place(s.View.transform, s.Pos, s.Normal, Mathf.Max(r, s.R1), cam.position);
            Color c = Color.Lerp(new Color(0.97f, 0.80f, 0.42f, 0.85f), new Color(0.95f, 0.42f, 0.25f, 0.85f), t);
            // In the last quarter of life the alpha pulses between 0.5 and 0.85.
            if (t > 0.75f) c.a = 0.5f + 0.35f * Mathf.Abs(Mathf.Sin(now * 12f));   // мигает перед тем, как погаснуть
            s.Ring.Set(r, 0.032f, c);
            s.Core.Set(s.R1, 0.018f, new Color(1f, 0.93f, 0.78f, 0.45f));
        }

        private static void Age(float now)
        {
            for (int i = spots.Count - 1; i >= 0; i--)
            {
                Spot s = spots[i];
                // A mark dies when it expires, its rock or view is destroyed, or its piece is
                // disabled or inactive, for example after that piece is mined away.
                if (s.Rock == null || now - s.Born >= s.Life
                    || s.View == null || s.Piece == null || !s.Piece.enabled
                    || !s.Piece.gameObject.activeInHierarchy) { Kill(i); continue; }
                Paint(s, now);
            }
        }

        private static void Kill(int i)
        {
            // Destroying the view also removes both rings, since they are children of it.
            if (spots[i].View != null) UnityEngine.Object.Destroy(spots[i].View);
            spots.RemoveAt(i);
        }

        private static void Clear()
        {
            for (int i = spots.Count - 1; i >= 0; i--) Kill(i);
            nextSpot = 0f;
        }

        // Попадание киркой в слабую точку той же породы; задетая точка снимается.
        // null — точка не задета
        private static Spot Struck(UnityEngine.Object rock, HitData hit)
        {
            // Same hit filter as OnSwing, so during Shatter's hits no mark is consumed.
            if (hit == null || shattering || hit.GetAttacker() != Player.m_localPlayer
                || hit.m_damage.m_pickaxe <= 0f) return null;
            float now = Time.time;
            for (int i = 0; i < spots.Count; i++)
            {
                Spot s = spots[i];
                if (s.Rock != rock) continue;
                Vector3 to = hit.m_point - s.Pos;
                float along = Vector3.Dot(to, s.Normal);
                // Adds 0.2 m of tolerance on top of the current shrinking radius.
                float r = s.Radius(now) + 0.2f;   // +0,2 м допуска
                // A hit counts either within radius of the centre, or inside a cylinder along the
                // normal, up to 1 m either side of the surface and within radius of the axis,
                // which catches hit points reported slightly off the surface.
                if (Vector3.Distance(hit.m_point, s.Pos) <= r
                    || (Mathf.Abs(along) <= 1f && (to - s.Normal * along).magnitude <= r))
                {
                    // Safe to remove while looping, because the method returns right after.
                    spots.RemoveAt(i);
                    if (s.View != null) UnityEngine.Object.Destroy(s.View);
                    return s;
                }
            }
            return null;
        }

        // Раскол: по каждому живому куску породы — удар с уроном больше его здоровья
        // (у Destructible — один удар). С WeakSpotDoubleOre — ещё полный дроп руды
        internal static void Shatter(UnityEngine.Object rock, HitData hit, ZNetView view, string rpc)
        {
            List<(Collider c, float health, int area)> areas = Areas(rock);
            StatSet s = S;
            // With WeakSpotDoubleOre, an extra full roll of the ore table is spawned per piece.
            bool twice = s != null && s.Has(Stat.WeakSpotDoubleOre);
            DropTable dtSrc = rock is MineRock5 m5 ? m5.m_dropItems
                : rock is Destructible ds ? OreTable(ds) : (rock as MineRock)?.m_dropItems;
            // The flag is reset in finally, so an exception in an RPC cannot leave mark hits
            // switched off.
            shattering = true;
            try
            {
                foreach ((Collider c, float health, int area) in areas)
                {
                    // Each piece gets its own copy of the hit, aimed at that piece's bounds centre
                    // with zero radius.
                    HitData area_hit = hit.Clone();
                    area_hit.m_hitCollider = c;
                    area_hit.m_point = c.bounds.center;
                    area_hit.m_radius = 0f;
                    // Pickaxe damage is raised to at least 4.01 times the piece's health, with
                    // health floored at 1; a piece with 200 health gets 802.
                    area_hit.m_damage.m_pickaxe = Mathf.Max(area_hit.m_damage.m_pickaxe, Mathf.Max(1f, health) * 4.01f);
                    if (rock is Destructible)
                    {
                        // A Destructible takes one hit without an area index, and the loop stops
                        // after it.
                        view.InvokeRPC(rpc, area_hit);
                        if (twice && dtSrc != null) Twice(dtSrc, c);
                        break;
                    }
                    // MineRock5 and MineRock hits carry the zone index, so each zone is damaged on
                    // its own.
                    view.InvokeRPC(rpc, area_hit, area);
                    if (twice && dtSrc != null)
                        foreach (GameObject g in dtSrc.GetDropList())
                            if (g != null) ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(g,
                                    c.bounds.center + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity), false);
                }
            }
            finally { shattering = false; }
            Vector3 textAt = hit.m_point + Vector3.up * 0.6f;
            // The text appears 0.6 m above the original hit point, not above each piece.
            DamageText.instance?.ShowText(DamageText.TextType.Bonus, textAt, L.Id("ui.weakspot.shatter", "Shatter!"), true);
            DebugBus.Emit(DebugBus.Channel.Gather,
                (Func<string>)(() => $"слабая точка: раскол {areas.Count} кусков" + (twice ? ", руда вдвое" : "")));
            CraftMiner.Shattered(rock, hit);
        }

        // Ещё один полный дроп руды у куска
        private static void Twice(DropTable table, Collider at)
        {
            foreach (GameObject g in table.GetDropList())
                if (g != null) ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(g,
                    at.bounds.center + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity), false);
        }

        /// <summary>
        /// Called from every Damage prefix: if the hit consumes a mark it is boosted, otherwise it
        /// is treated as a swing that may queue a new mark.
        /// </summary>
        private static void Weak(UnityEngine.Object rock, ref HitData hit)
        {
            Spot s = Struck(rock, hit);
            if (s == null) { OnSwing(rock, hit); return; }
            // Урон киркой умножается на weakspot.damage
            HitData h = hit.Clone();
            // The multiplier is floored at 1, so weakspot.damage can never lower a hit.
            h.m_damage.m_pickaxe *= Mathf.Max(1f, Tunables.Of("weakspot.damage"));
            // Written back through ref, so the patched Damage goes on with the boosted hit.
            hit = h;
            DamageText.instance?.ShowText(DamageText.TextType.Bonus, s.Pos + Vector3.up * 0.4f,
                L.Id("ui.weakspot.hit", "Weak spot!"), true);
            // С WeakSpotDoubleOre — ещё один дроп руды у точки
            StatSet st = S;
            // With WeakSpotDoubleOre, one extra roll of the ore table is spawned 0.3 m out from
            // the mark's surface.
            if (st != null && st.Has(Stat.WeakSpotDoubleOre))
            {
                DropTable d = rock is MineRock5 m5 ? m5.m_dropItems
                    : rock is Destructible ds ? OreTable(ds) : (rock as MineRock)?.m_dropItems;
                if (d != null)
                    foreach (GameObject g in d.GetDropList())
                        if (g != null) ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(g, s.Pos + s.Normal * 0.3f
                            + UnityEngine.Random.insideUnitSphere * 0.2f, Quaternion.identity), false);
            }
            DebugBus.Emit(DebugBus.Channel.Gather,
                (Func<string>)(() => "слабая точка: удар x" + Tunables.Of("weakspot.damage").ToString()));
            CraftMiner.Shattered(rock, hit);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's update drives the marks; the Player.Update postfix runs
                // for every Player instance.
                if (!(__instance == Player.m_localPlayer)) return;
                // Errors are logged as warnings instead of escaping into Player.Update.
                try { WeakSpots.Update(__instance); }
                catch (Exception e) { Plugin.Log?.LogWarning("[WeakSpots] " + e.Message); }
            }
        }

        /// <summary>
        /// Destructible.Damage prefix: the hit may be boosted or may queue a mark before the
        /// original runs.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "Damage")]
        private static class WholeHit { private static void Prefix(Destructible __instance, ref HitData hit) { WeakSpots.Weak(__instance, ref hit); } }
        /// <summary>
        /// MineRock5.Damage prefix, routed through Weak like the others.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), "Damage")]
        private static class Rock5Hit
        {
            /// <summary>
            /// Priority 800 asks Harmony to run this prefix before lower-priority prefixes on
            /// MineRock5.Damage.
            /// </summary>
            [HarmonyPriority(800)]
            private static void Prefix(MineRock5 __instance, ref HitData hit) { WeakSpots.Weak(__instance, ref hit); }
        }
        /// <summary>
        /// MineRock.Damage prefix, routed through Weak like the others.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), "Damage")]
        private static class RockHit
        {
            private static void Prefix(MineRock __instance, ref HitData hit) { WeakSpots.Weak(__instance, ref hit); }
        }
    }
}
