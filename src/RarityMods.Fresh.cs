/*
 * Handles three elite traits: creatures that fall and rise again, shield bearers, and banner
 * carriers. It also builds a stone material and a set of glow-rune materials, and declares the
 * tuning knobs. Fall marks a creature as fallen: it writes the fall spot, time and flag into the
 * creature's ZDO, clears some status effects and adds the creature to Downed. Carries, GuardUp,
 * AtFront and Heavy answer whether a shield creature blocks a blow, and Return builds the share of
 * a blocked shot that flies back. BannerPost runs on each banner object: it finds its bearer twice
 * a second and mends allies once a second, and a Harmony prefix screens the damage dealt to
 * banners.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace PassiveTree;

public static partial class RarityMods4 {


/* ===========  REFRESHED (refresh4)  ========================================== */

public static partial class Fresh {

/* ===============  WAVE 2 — THE FORTY-NINTH BATCH  ====================== */

      private static float Fall(Character c) {
            // Returns the gravestone's health. For example, with a maximum health of 400 and
            // revenant.stone at 0.25 it returns 100, and it never returns less than 1, so a
            // 2-health creature still gets a 1-health stone.
            var zdo = c.m_nview.GetZDO();
            var spot = c.transform.position;
            // The ray starts one metre above the body and reaches 30 m down through solid layers,
            // ignoring triggers; when nothing is hit, the body's own position is kept.
            if (Physics.Raycast(spot + Vector3.up, Vector3.down, out var hit, 30f, RarityMods3.SolidMask,
                  QueryTriggerInteraction.Ignore)) spot = hit.point;    // down on the ground, not where it fell across it
            RarityMods3.Unshield(c);
            // The ground spot, the network time in milliseconds and the flag are all stored on the
            // ZDO, so every peer that reads these keys sees the same fall.
            zdo.Set(RevAtKey, spot);
            zdo.Set(RevSinceKey, NetMs());
            zdo.Set(RevKey, 1);
            var ses = c.GetSEMan(); if (ses != null)
                  foreach (var se in washedOff) if (ses.HaveStatusEffect(se)) ses.RemoveStatusEffect(se, true);
            Downed.Add(c);
            var ai = c.GetBaseAI(); if (ai != null) ai.StopMoving();
            // Zeroing both velocities keeps a body that was thrown or sliding from drifting away
            // from the recorded spot.
            if (c.m_body != null) { c.m_body.linearVelocity = Vector3.zero; c.m_body.angularVelocity = Vector3.zero; }
            Falls++; RarityMods.Refresh(c);
            // The cue's size is twice the creature's radius, held to 1–4: a radius of 0.3 gives 1,
            // and a radius of 1.5 gives 3.
            Cue(3, spot, Mathf.Clamp(c.GetRadius() * 2f, 1f, 4f), 0.5f, c.GetZDOID());
            return Mathf.Max(1f, c.GetMaxHealth() * Mathf.Clamp(Tunables.Of("revenant.stone"), 0.01f, 1f));
      }

      /// <summary>
      /// ZDO keys are stable hashes of fixed strings, so every peer derives the same integer for
      /// the same key.
      /// </summary>
      private static readonly int RevKey = "pt.m4.rev".GetStableHashCode();
      private static readonly int RevSinceKey = "pt.m4.rev.since".GetStableHashCode();
      private static readonly int RevAtKey = "pt.m4.rev.at".GetStableHashCode();
      /// <summary>
      /// Holds the Characters that Fall has put down; Fall adds to it, and it is internal so other
      /// code can read and change it.
      /// </summary>
      internal static readonly HashSet<Character> Downed = new();
      /// <summary>
      /// Status effects stripped from a creature the moment it falls.
      /// </summary>
      private static readonly int[] washedOff = { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison,
            SEMan.s_statusEffectFrost, SEMan.s_statusEffectLightning, SEMan.s_statusEffectSpirit,
            SEMan.s_statusEffectTared, SEMan.s_statusEffectSmoked };
      /// <summary>
      /// Builds the stone material once, by copying the first material Borrow finds among the
      /// listed prefab names. The cached copy is returned only while it exists, so a failed borrow
      /// is tried again on the next call and can return null.
      /// </summary>
      private static UnityEngine.Material StoneLook() {
            if (stoneAsked && stoneMaterial != null) return stoneMaterial;
            stoneAsked = true;
            if (Borrow(out _, out var mat, new[] { "stone_wall_1x1", "stone_floor_2x2", "stone_pillar",
                  "Player_tombstone", "Rock_3" }))
                  stoneMaterial = new UnityEngine.Material(mat) { name = "PT_Gravestone" };
            else LogOnce.Say("[Rarity]", "the game has no stone to borrow a look from", true);
            return stoneMaterial;
      }

      /// <summary>
      /// Each row is one glyph, given as a flat run of line segments: every four numbers are ax,
      /// ay, bx, by inside the glyph's unit box, and any leftover numbers short of four are ignored
      /// by the drawing loop.
      /// </summary>
      private static readonly float[][] glyphs = {
            new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 0.55f, 0.75f, 0.95f, 0.3f, 0.28f, 0.75f, 0.68f },
            new[] { 0.25f, 0f, 0.25f, 1f, 0.25f, 1f, 0.75f, 0.6f, 0.75f, 0.6f, 0.75f, 0f },
            new[] { 0.32f, 0f, 0.32f, 1f, 0.32f, 0.78f, 0.72f, 0.52f, 0.72f, 0.52f, 0.32f, 0.26f },
            new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 1f, 0.75f, 0.7f, 0.3f, 0.66f, 0.75f, 0.36f },
            new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 1f, 0.7f, 0.75f, 0.7f, 0.75f, 0.3f, 0.5f, 0.3f, 0.5f, 0.72f, 0f },
            new[] { 0.2f, 0f, 0.8f, 1f, 0.8f, 0f, 0.2f, 1f },
            new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 0.52f, 0.16f, 1f, 0.5f, 0.52f, 0.84f, 1f },
            new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 1f, 0.16f, 0.62f, 0.5f, 1f, 0.84f, 0.62f },
            new[] { 0.5f, 1f, 0.2f, 0.62f, 0.2f, 0.62f, 0.5f, 0.3f, 0.5f, 0.3f, 0.8f, 0.62f, 0.8f, 0.62f, 0.5f, 1f,
                  0.5f, 0.3f, 0.2f, 0f, 0.5f, 0.3f, 0.8f, 0f } };

      /// <summary>
      /// Returns the cached set only when it is non-empty and its first entry still exists. While
      /// Lines.Material is missing it returns null without caching anything, so a caller gets the
      /// materials on a later call.
      /// </summary>
      private static UnityEngine.Material[] RuneMaterials() {
            if (runeMaterials != null && runeMaterials.Length != 0 && runeMaterials[0] != null)
                  return runeMaterials;
            var line = Lines.Material;
            if (line == null) return null;
            runeMaterials = new UnityEngine.Material[glyphs.Length];
            for (int g = 0; g < glyphs.Length; g++) {           // one glyph of stroke segments each
                  var seg = glyphs[g];
                  // Each glyph becomes a 64×64 RGBA32 texture with no mipmaps, clamped at the
                  // edges so strokes do not bleed around to the opposite side.
                  var tex = new UnityEngine.Texture2D(64, 64, TextureFormat.RGBA32, false) {
                        wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                        name = "PT_Rune" + g.ToString() };
                  var px = new UnityEngine.Color32[64 * 64];
                  for (int y = 0; y < 64; y++)
                        for (int x = 0; x < 64; x++) {
                              // u and v are pixel centres in 0–1. The glyph's x comes from the
                              // texture row (v) and its y from the column (u), so the glyph lies
                              // transposed in the texture.
                              float u = (x + 0.5f) / 64f, v = (y + 0.5f) / 64f;
                              // The glyph box covers v 0.15–0.85 and u 0.12–0.88. Pixels outside
                              // it get coordinates below 0 or above 1 and simply lie further from
                              // every stroke.
                              float gx = (v - 0.15f) / 0.7f, gy = (u - 0.12f) / 0.76f;  // into the glyph's own box
                              float dist = 10f;                 // how far this pixel sits off the stroke
                              // The stroke distance is the smallest distance from this pixel to
                              // any segment of the glyph.
                              for (int k = 0; k + 3 < seg.Length; k += 4)
                                    dist = Mathf.Min(dist, ToSegment(gx, gy, seg[k], seg[k + 1],
                                          seg[k + 2], seg[k + 3]));
                              // The solid core is fully opaque up to 0.05 from a stroke and fades
                              // to nothing at 0.085, and a soft halo of 0.4·exp(−d²/0.02) is
                              // added. For example, at d = 0.0675 the core gives 0.5 and the halo
                              // about 0.32, so a ≈ 0.82 and b = 208.
                              float a = Mathf.Clamp01(Mathf.Clamp01(1f - (dist - 0.05f) / 0.035f)
                                    + 0.4f * Mathf.Exp(-dist * dist / 0.02f));
                              // All four channels carry the same byte, so colour and alpha fade
                              // together. The row index comes first, matching the layout
                              // SetPixels32 expects.
                              byte b = (byte)(a * 255f); px[y * 64 + x] = new UnityEngine.Color32(b, b, b, b);
                        }
                  tex.SetPixels32(px); tex.Apply();
                  var mat = new UnityEngine.Material(line) { name = "PT_Rune" + g.ToString(), mainTexture = tex };
                  // The texture is also set by name for shaders that expose _MainTex, in addition
                  // to mainTexture.
                  if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
                  runeMaterials[g] = mat;
            }
            return runeMaterials;
      }

      /// <summary>
      /// Returns the distance from point p to the segment a–b by projecting p onto the segment and
      /// clamping the projection to its ends. A segment with length near zero is treated as the
      /// single point a. For example, p (0.5, 0.5) against the segment (0,0)–(1,0) gives t = 0.5
      /// and a distance of 0.5.
      /// </summary>
      private static float ToSegment(float px, float py, float ax, float ay, float bx, float by) {
            float vx = bx - ax, vy = by - ay; float wx = px - ax, wy = py - ay;
            float len = vx * vx + vy * vy;
            float t = len > 1e-6f ? Mathf.Clamp01((wx * vx + wy * vy) / len) : 0f;
            float dx = px - (ax + vx * t), dy = py - (ay + vy * t);
            return Mathf.Sqrt(dx * dx + dy * dy);
      }



      private static readonly Dictionary<RuntimeAnimatorController, bool> blockPose = new();
      /// <summary>
      /// Caches the shield test by object instance ID, including negative answers; a null item is
      /// never cached.
      /// </summary>
      private static readonly Dictionary<int, bool> shieldKinds = new();

      /// <summary>
      /// Returns true only when the object carries an ItemDrop whose shared data has the Shield
      /// item type.
      /// </summary>
      private static bool IsShield(GameObject item) {
            if (item == null) return false;
            int id = item.GetInstanceID();
            if (shieldKinds.TryGetValue(id, out var known)) return known;
            var type = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            bool shield = type != null && type.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            shieldKinds[id] = shield; return shield;
      }



      /// <summary>
      /// A humanoid that already holds items is judged by its current left-hand item. One with an
      /// empty inventory is judged by what its setup would give it. A non-humanoid never carries a
      /// shield.
      /// </summary>
      public static bool Carries(Character c) {
            if (c is not Humanoid h) return false;
            var inv = h.GetInventory();
            if (inv != null && inv.NrOfItems() > 0) {
                  var left = h.m_leftItem;
                  return left != null && left.m_shared != null
                        && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            }
            return WillCarry(h);
      }

      /// <summary>
      /// Predicts shield gear without handing out any items: default items are checked first, then
      /// the seeded random draws are replayed.
      /// </summary>
      private static bool WillCarry(Humanoid h) {
            if (h.m_defaultItems != null)
                  foreach (var it in h.m_defaultItems) if (IsShield(it)) return true;
            int arm = h.m_randomShield != null ? h.m_randomShield.Length : 0;
            int sets = h.m_randomSets != null ? h.m_randomSets.Length : 0;
            // Nothing is drawn when there are neither random shields nor random sets.
            if (arm == 0 && sets == 0) return false;
            bool found = false;
            // The global Random state is saved here and restored in finally, so seeding with
            // m_seed leaves no trace on the game's random sequence, even if a check throws.
            var original = UnityEngine.Random.state;
            UnityEngine.Random.InitState(h.m_seed);
            try {
                  if (arm != 0 && IsShield(h.m_randomShield[UnityEngine.Random.Range(0, arm)])) found = true;
                  // The weapon and armour draws are made and thrown away so that the set draw
                  // takes its place in the seeded sequence after them, in this order.
                  if (h.m_randomWeapon != null && h.m_randomWeapon.Length > 0)
                        UnityEngine.Random.Range(0, h.m_randomWeapon.Length);
                  if (h.m_randomArmor != null && h.m_randomArmor.Length > 0)
                        UnityEngine.Random.Range(0, h.m_randomArmor.Length);
                  if (sets != 0) {
                        // For example, with three random sets, Range(0, 3) picks one set, and any
                        // shield among its items counts.
                        var set = h.m_randomSets[UnityEngine.Random.Range(0, sets)];
                        if (set != null && set.m_items != null)
                              foreach (var it in set.m_items) if (IsShield(it)) found = true;
                  }
            } finally { UnityEngine.Random.state = original; }
            return found;
      }

      /// <summary>
      /// The guard is down for a missing or invalid view, a dead or staggering creature, or one
      /// without the Shieldwall mod. Otherwise it is up once network time reaches the stamp under
      /// OpenKey; a stamp that was never set reads 0, so the guard starts up.
      /// </summary>
      public static bool GuardUp(Character c) {
            var view = c != null ? c.m_nview : null;
            if (view == null || !view.IsValid() || c.IsDead() || c.IsStaggering()) return false;
            if (!RarityMods.Has(c, RarityMods.Mod.Shieldwall)) return false;
            return NetMs() >= view.GetZDO().GetLong(OpenKey, 0L);
      }

      /// <summary>
      /// Decides on the flat plane whether a blow came from the front. When the hit direction is
      /// shorter than 0.1, the line from attacker to victim is used instead, and a blow with no
      /// usable direction never counts as frontal.
      /// </summary>
      internal static bool AtFront(Character victim, HitData hit, Character attacker) {
            var dir = hit.m_dir; dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f && attacker != null) {
                  dir = victim.transform.position - attacker.transform.position; dir.y = 0f;
            }
            if (dir.sqrMagnitude < 0.01f) return false;
            var face = victim.transform.forward; face.y = 0f;
            float cone = Mathf.Clamp(Tunables.Of("shieldwall.cone"), 10f, 170f);
            // The blow's source lies along −dir, and the cone is half-width, held to 10–170°. At
            // 65°, a blow from straight ahead is at 0° and is covered, while one from the side is
            // at 90° and is not.
            return Vector3.Angle(face, -dir) <= cone;
      }

      /// <summary>
      /// A blow is heavy when its stagger multiplier is 100 or more, or when the local player lands
      /// a secondary attack, or when its force reaches a share of maximum health. For example, with
      /// 500 maximum health and 0.12, the threshold is 60, so a 40-damage blow with a stagger
      /// multiplier of 1.5 reaches it.
      /// </summary>
      internal static bool Heavy(Character victim, HitData hit, Character attacker) {
            if (hit.m_staggerMultiplier >= 100f) return true;
            if (attacker is Player p && p == Player.m_localPlayer
                  && p.m_currentAttack != null && p.m_currentAttackIsSecondary) return true;
            return RarityMods.Combat(hit) * Mathf.Max(1f, hit.m_staggerMultiplier)
                  >= victim.GetMaxHealth() * Mathf.Max(0.01f, Tunables.Of("shieldwall.heavy"));
      }

      /// <summary>
      /// ZDO key for the network time in milliseconds at which a broken guard comes back up;
      /// GuardUp compares it with NetMs.
      /// </summary>
      private static readonly int OpenKey = "pt.m4.sw.open".GetStableHashCode();


    /* =============== EXPANSION (points 1–9) ================================ */

      internal static readonly RarityFusion.Fuse[] BuiltHere = {
            RarityFusion.Fuse.Pitchfire, RarityFusion.Fuse.Bulwark,
            RarityFusion.Fuse.Bloodhound, RarityFusion.Fuse.Glidefoot };

      /// <summary>
      /// Each entry gives a key, a description, a default and a unit. The fourth argument is true
      /// exactly for the values described as shares.
      /// </summary>
      internal static readonly Tunables.Knob[] Knobs = {
            K("tarred.every", "Tarred: seconds between two puddles of its trail", 2f, false, "s"),
            K("tarred.radius", "Tarred: radius of a tar puddle (the creature's own girth is added)", 2.2f, false, "m"),
            K("tarred.lasts", "Tarred: how long a puddle lies", 20f, false, "s"),
            K("tarred.most", "Tarred: most puddles of one creature at a time (the oldest goes)", 6f, false, null),
            K("tarred.slow", "Tarred: share of your speed kept in tar (and no running)", 0.6f, true, null),
            K("tarred.fuse", "Tarred: seconds from the tar catching fire to the fire hurting", 0.6f, false, "s"),
            K("tarred.burns", "Tarred: how long lit tar burns before it is gone", 6f, false, "s"),
            K("tarred.burn", "Tarred: burning tar deals this share of the creature's blow each second, as fire", 0.3f, true, null),
            K("tarred.burn.self", "Tarred: burning tar takes this share of a creature's maximum health each second, as fire", 0.04f, true, null),
            K("rimewalker.every", "Rimewalker: seconds between two looks for bare ground under it", 0.8f, false, "s"),
            K("rimewalker.radius", "Rimewalker: radius of an ice sheet (the creature's own girth is added)", 3.2f, false, "m"),
            K("rimewalker.lasts", "Rimewalker: how long a sheet lies", 14f, false, "s"),
            K("rimewalker.most", "Rimewalker: most sheets of one creature at a time (the oldest goes)", 5f, false, null),
            K("rimewalker.grip", "Rimewalker: share of your steering that takes hold each step on the ice", 0.04f, true, null),
            K("rimewalker.dodge", "Rimewalker: share of a dodge's distance kept on the ice", 0.6f, true, null),
            K("shieldwall.open", "Shieldwall: seconds without the shield after its guard is broken", 3f, false, "s"),
            K("shieldwall.heavy", "Shieldwall: a blow is heavy when its force reaches this share of the creature's maximum health", 0.12f, true, null),
            K("shieldwall.cone", "Shieldwall: the shield covers this many degrees to each side of its front", 65f, false, "°"),
            K("revenant.charge", "Revenant: seconds its gravestone charges before it rises", 3f, false, "s"),
            K("revenant.health", "Revenant: share of its health it rises with", 0.5f, true, null),
            K("revenant.stone", "Revenant: health of the gravestone, as a share of the creature's maximum health", 0.25f, true, null),
            K("huntsman.more", "Huntsman: it and its allies strike the marked one this much harder", 0.2f, true, null),
            K("huntsman.every", "Huntsman: seconds from a mark shaken off to the next mark", 8f, false, "s"),
            K("huntsman.reach", "Huntsman: how far it marks, and how far around it its allies answer", 30f, false, "m"),
            K("warbanner.reach", "Warbanner: radius of the banner", 12f, false, "m"),
            K("warbanner.heal", "Warbanner: allies near the banner regain this share of maximum health each second", 0.02f, true, null),
            K("warbanner.health", "Warbanner: health of the banner, as a share of the creature's maximum health", 0.25f, true, null),
            K("warbanner.every", "Warbanner: seconds from a banner broken to the next one planted", 20f, false, "s"),
            K("warbanner.calls", "Warbanner: plants its banner when its foe is this near", 18f, false, "m"),
            K("pitchfire.spread", "Pitchfire: seconds for fire to cross from one tar puddle to the next", 0.35f, false, "s"),
            K("bulwark.back", "Bulwark: share of a blocked shot's damage that flies back", 0.3f, true, null),
            K("bulwark.cap", "Bulwark: a returned shot never takes more than this share of the shooter's maximum health", 0.35f, true, null),
            K("bloodhound.reach", "Bloodhound: how far the pack answers the mark, through walls", 40f, false, "m"),
            K("bloodhound.haste", "Bloodhound: run speed of the pack going for the marked one", 1.5f, false, "×"),
            K("glidefoot.speed", "Glidefoot: its speed on its own ice", 2f, false, "×"),
            K("glidefoot.turn", "Glidefoot: share of its turning kept on the ice", 0.35f, true, null),
            K("glidefoot.arc", "Glidefoot: how far aside of you it aims while it glides in", 35f, false, "°") };

      internal static readonly int[] Drawn = new int[16];


      /// <summary>
      /// Sends back part of a blocked shot toward the shooter's centre. The new hit keeps the
      /// shot's damage types but drops chop and pickaxe, and is scaled by bulwark.back. LastBlocked
      /// records the unscaled total.
      /// </summary>
      private static void Return(Character bearer, HitData hit, Character shooter, Vector3 from) {
            var spot = shooter.GetCenterPoint();
            var dir = spot - from; float dist = dir.magnitude;
            LastBlocked = RarityMods.Combat(hit);
            var ret = new HitData {
                  m_damage = hit.m_damage,
                  m_point = spot, m_dir = dist > 0.01f ? dir / dist : Vector3.up,
                  m_dodgeable = true, m_blockable = true, m_ranged = true };
            ret.m_damage.m_chop = 0f; ret.m_damage.m_pickaxe = 0f;
            ret.m_damage.Modify(Mathf.Clamp01(Tunables.Of("bulwark.back")));   // a turned blow, not the whole of it
            float cap = shooter.GetMaxHealth() * Mathf.Clamp01(Tunables.Of("bulwark.cap"));
            float total = RarityMods.Combat(ret);
            if (total <= 0f) return;                                // nothing left to send back
            // Example: a blocked 80-damage shot at 0.3 becomes 24. If the shooter has 50 maximum
            // health and the cap is 0.35, the limit is 17.5, so the shot is scaled by 17.5/24 down
            // to 17.5.
            if (total > cap) ret.m_damage.Modify(cap / total);      // and never more than its share of the shooter's health
            // Flight time is the distance divided by 45, held to 0.12–0.6 s: 9 m takes 0.2 s, and
            // 60 m is capped at 0.6 s. The cue and the delayed hit both use this same time.
            float flight = Mathf.Clamp(dist / 45f, 0.12f, 0.6f);
            Returns++; LastReturn = ret;
            Cue(9, from, 1f, flight, shooter.GetZDOID());           // the arrow coming back along its own path
            Returner.After(flight, shooter, ret);
      }



      private static readonly Dictionary<Character, Fears> Steadied = new();

      private static readonly List<Character> unsteady = new();

      private static readonly List<Character> stale = new();

    public static readonly Color SteelHue = new(0.72f, 0.82f, 0.95f, 1f);

    public static readonly Color HuntHue = new(1f, 0.26f, 0.14f, 1f);

    public static readonly Color BannerHue = new(1f, 0.62f, 0.2f, 1f);

    public static readonly Color SoulHue = new(0.45f, 1f, 0.82f, 1f);

    public static readonly Color TarHue = new(0.78f, 0.52f, 0.2f, 1f);

    public static readonly Color FrostHue = new(0.72f, 0.9f, 1f, 1f);

      internal static readonly Dictionary<Character, float> Gliding = new();

      internal static readonly Dictionary<Character, float> Hounds = new();

      internal static readonly int MarkNextKey = "pt.m4.hunt.next".GetStableHashCode();

    /// <summary>
    /// A networked banner object that mends its bearer's allies and draws its beam, its reach ring
    /// and threads to the allies being healed. The static list All holds every enabled banner.
    /// </summary>
    public sealed class BannerPost : MonoBehaviour, Hoverable {
            public static readonly List<BannerPost> All = new();
            private ZNetView view;
            private Character bearer;
            private float nextLook, nextWork, lost;
            private float born;
            private Transform hang;
            internal float Height = 3.5f;
            private LineRenderer beam;
            private GroundTelegraph ring;
            private readonly List<Character> mending = new();
            private float reachShown;
            /// <summary>
            /// The bearer's ZDOID is read from the banner's own ZDO under BannerOf, and is None
            /// while the view is invalid.
            /// </summary>
            public ZDOID Of => view != null && view.IsValid() ? view.GetZDO().GetZDOID(BannerOf) : ZDOID.None;
            /// <summary>
            /// Both lookups scan All linearly and skip entries that have been destroyed.
            /// </summary>
            public static bool Standing(ZDOID bearer) {
                  foreach (var b in All) if (b != null && b.Of == bearer) return true;
                  return false;
            }
            public static BannerPost StandingOf(ZDOID bearer) {
                  foreach (var b in All) if (b != null && b.Of == bearer) return b;
                  return null;
            }

            public string GetHoverName() { return L.Id("mod.tag.banner", "War Banner"); }
            public string GetHoverText() { return GetHoverName(); }
            public float GetHoverOffset() { return 0f; }

            private void Awake() {
                  view = GetComponent<ZNetView>(); born = Time.time;
                  hang = transform.Find("hang");
                  // The flag's height follows the hanging child's local height when that child
                  // exists; otherwise it stays 3.5.
                  if (hang != null) Height = hang.localPosition.y;
                  var d = GetComponent<Destructible>();
                  if (d != null) d.m_onDestroyed += () => Cue(8, transform.position,
                        Tunables.Of("warbanner.reach"), 0.8f);
            }
            private void OnEnable() { All.Add(this); }
            private void OnDisable() {
                  // Leaving the registry also undoes the steadying of allies right away, without
                  // waiting for the next tick.
                  All.Remove(this); Unsteady(true);
                  if (ring != null) { ring.FadeOut(); ring = null; }
            }
            private void OnDestroy() {
                  if (beam != null) Destroy(beam.gameObject);
                  if (ring != null) { ring.FadeOut(); ring = null; }
            }

            private void Update() {
                  if (view == null || !view.IsValid()) return;
                  float now = Time.time;
                  // Every 0.5 s the bearer is looked up again. Only the owner counts how long the
                  // bearer has been missing or dead: six looks in a row, or 3 s, destroy the
                  // banner over the network, and any look that finds the bearer alive resets the
                  // count.
                  if (now >= nextLook) {
                        nextLook = now + 0.5f; bearer = Find(Of);
                        if (view.IsOwner()) {
                              if (bearer == null || bearer.IsDead()) { lost += 0.5f;
                                    if (lost >= 3f) { ZNetScene.instance.Destroy(gameObject); return; } }
                              else lost = 0f;
                        }
                  }
                  // Mending and unsteadying run once a second, so warbanner.heal is a share of
                  // maximum health per tick.
                  if (now >= nextWork) { nextWork = now + 1f; Work(); Unsteady(false); }
                  // Headless peers skip the sway and visuals but still run Work.
                  if (Env.Headless) return;
                  Sway(now); Look(now);
            }

            private void Work() {
                  // The list is rebuilt every tick, so Look draws threads only to the current
                  // targets, and it is emptied when the bearer is gone.
                  mending.Clear();
                  if (bearer == null || bearer.IsDead() || !CreatureRarity.Working) return;
                  float reach = Tunables.Of("warbanner.reach");
                  float heal = Mathf.Max(0f, Tunables.Of("warbanner.heal"));
                  foreach (var c in RarityMods2.Around(transform.position, reach)) {
                        // Players, dead and downed creatures are skipped, and others must be the
                        // bearer itself or its ally.
                        if (c == null || c is Player || c.IsDead() || Down(c)) continue;
                        if (c != bearer && !RarityMods3.Ally(bearer, c)) continue;
                        // The 0.5 margin keeps a creature within rounding of full health from
                        // counting as hurt.
                        bool hurt = c.GetHealth() < c.GetMaxHealth() - 0.5f;
                        // At most five hurt creatures get a drawn thread, but healing is not
                        // limited to five.
                        if (hurt && mending.Count < 5) mending.Add(c);
                        // Steadying and healing happen only for creatures that RarityMods2.Owner
                        // accepts. The thread list above is filled on every peer. With a heal
                        // share of 0.02, a creature with 300 maximum health regains 6 per tick.
                        if (RarityMods2.Owner(c)) {
                              Steady(c);
                              if (hurt && heal > 0f) { c.Heal(c.GetMaxHealth() * heal, false); Mended++; }
                        }
                  }
            }

            private void Sway(float now) {
                  if (hang == null) return;
                  float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.3f;
                  // Over the first half second the flag grows in height from 20% to full, eased by
                  // SmoothStep.
                  float rose = Mathf.Clamp01((now - born) / 0.5f);      // a banner is not carried in on the instant
                  // Sway amplitudes grow with wind: at wind 0 they are 1.5°, 4° and 1°, and at
                  // wind 1 they are 5.5°, 14° and 4°. Without an EnvMan, wind is taken as 0.3.
                  hang.localRotation = Quaternion.Euler(
                        Mathf.Sin(now * 1.9f) * (1.5f + 4f * wind),
                        Mathf.Sin(now * 0.7f + 1.3f) * (4f + 10f * wind),
                        Mathf.Sin(now * 1.3f + 0.4f) * (1f + 3f * wind));
                  transform.localScale = new Vector3(1f, Mathf.Lerp(0.2f, 1f,
                        Mathf.SmoothStep(0f, 1f, rose)), 1f);
            }

            private void Look(float now) {
                  var top = transform.position + Vector3.up * (Height + 0.2f);
                  // The beam is created only once SoftMaterial exists, so until then the beam and
                  // everything after it in Look are skipped.
                  if (beam == null) {
                        var ls = BondFx.SoftMaterial;
                        if (ls == null) return;
                        beam = Line(transform, "beam", ls, 2, 0.5f);
                        beam.startWidth = 0.55f; beam.endWidth = 0.1f; beam.numCapVertices = 0;
                  }
                  // The beam's alpha pulses between 0.16 and 0.36, scaled by ModGlow, and fades to
                  // clear 24 m above the top of the banner.
                  var lit = BannerHue; lit.a = (0.26f + 0.1f * Mathf.Sin(now * 2.1f)) * ModGlow.Of(transform.position, GlowKind.Beacon, 0.5f);
                  var fade = lit; fade.a = 0f;
                  beam.startColor = lit; beam.endColor = fade;
                  beam.SetPosition(0, top); beam.SetPosition(1, top + Vector3.up * 24f);
                  float reach = Tunables.Of("warbanner.reach");
                  // The ring is rebuilt only when it is missing or the reach knob has changed by
                  // more than 0.01. The old ring fades out instead of vanishing, and the long
                  // duration keeps the new ring up for as long as the banner lives.
                  if (ring == null || Mathf.Abs(reachShown - reach) > 0.01f) {
                        if (ring != null) ring.FadeOut();
                        ring = GroundTelegraph.Zone(transform.position, reach, 100000f,
                              DangerTheme.Physical, 0f, GlowKind.Effect);
                        if (ring != null) { ring.Dim = 0.4f; ring.Tint(BannerHue); }
                        reachShown = reach;
                  }
                  for (int i = 0; i < mending.Count; i++) {
                        var c = mending[i];
                        if (c == null || c.IsDead()) continue;
                        // Adding i·7919 to the banner's instance ID gives each of the five thread
                        // slots its own key.
                        Thread(GetInstanceID() + i * 7919, top, c.GetCenterPoint(), BannerHue, 0.3f);
                  }
            }
      }

      /// <summary>
      /// Filters damage reaching a banner's Destructible. Returning false skips the game's own
      /// damage handling.
      /// </summary>
      [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
      private static class Destructible_RPC_Damage_Banner {
            private static bool Prefix(Destructible __instance, HitData hit) {
                  // The first two checks return early for damage to anything that is not a banner,
                  // before any further work.
                  if (BannerPost.All.Count == 0) return true;
                  if (__instance.GetComponent<BannerPost>() == null) return true;
                  if (hit == null) return true;
                  return KillCredit.Of(hit) != null;        // a swing does not fell a banner
            }
      }



/* ----------------------------- bearer ----------------------------- */

    public sealed partial class Bearer : MonoBehaviour {
            /// <summary>
            /// Per-creature state for the traits, mostly the times at which each periodic action is
            /// next due.
            /// </summary>
            private float nextPlant;
            private float nextBanner;
            private bool hadBanner;
            private Character me;
            private RarityMods.Mod worn;
            private float nextLook, nextTar, nextIce, nextGlide, turnWas, runTurnWas;
            private bool gliding;
            private float nextHunt, nextRally, nextHuntRow;
            private float nextMarkGlow;
            private ZDOID markedId;
            private bool hound;
            private GameObject markRoot;
            private LineRenderer markRing, markArrow;
            /// <summary>
            /// Number of points in the mark ring's line.
            /// </summary>
            private const int RingPoints = 20;
            private Gravestone stone;
            private bool hidden, posed;
            private float nextPose;

            private GameObject arcRoot;
            private LineRenderer arc;
            private float nextArcGlow;
            /// <summary>
            /// Number of points in the arc's line.
            /// </summary>
            private const int ArcPoints = 13;
      }
}
}
