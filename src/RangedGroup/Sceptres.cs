/*
 * Runs two sceptre skills for the local player and keeps the visuals that go with them. A
 * secondary swing or a direct trigger lays a hallow that the Player.Update postfix ticks once a
 * second, damaging enemies and healing allies until it expires. Hits with a sceptre on hostile
 * non-players bank Valour up to a cap; the skill key spends all of it on a single banner whose
 * pulses buff nearby allies. Both effects send RangedFx cues by id, and HallowLook and BannerLook
 * listen for those cues to build and remove ground discs and banner meshes. Game shutdown clears
 * every static list and dictionary.
 */
using PassiveTree.Gems;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PassiveTree.RangedGroup
{
    /// <summary>
    /// The Sceptre weapon set. Hallowed Ground turns a secondary (alt) attack into a
    /// consecration that hallows the ground ahead of its wielder. War Banner spends the valour
    /// built by sceptre hits on a banner that buffs the allies standing by it.
    /// </summary>
    public static class SceptreSkills
    {
        // Hallowed Ground: the secondary swing consecrates as well as it hits.
        /// <summary>Times hallowed ground went down.</summary>
        public static int Hallows;
        /// <summary>Ticks across every live hallow.</summary>
        public static int HallowTicks;
        /// <summary>Enemies damaged by hallowed ground.</summary>
        public static int HallowHits;
        /// <summary>Allies healed by hallowed ground.</summary>
        public static int HallowHeals;
        // War Banner builds Valour from sceptre hits; the button spends it as a group buff.
        /// <summary>Banners planted.</summary>
        public static int Banners;
        /// <summary>Banner pulses delivered.</summary>
        public static int BannerPulses;
        /// <summary>Damage buffs delivered by banners.</summary>
        public static int BannerBuffs;
        /// <summary>Current Valour stored for the next banner (capped by the "max" level).</summary>
        public static int Valour;

        /// <summary>Radius of the most recent hallow, for the menu.</summary>
        public static float LastHallowRadius;

        /// <summary>Damage bonus of the most recent banner, for the menu.</summary>
        public static float LastBannerStrength;

        /// <summary>Radius of the most recent banner, for the menu.</summary>
        public static float LastBannerRadius;

        /// <summary>Hallows laid down directly rather than by a landing swing.</summary>
        public static int HallowsTriggered;

        /// <summary>
        /// Shortcut to the StatSet held by RangedSkills.
        /// </summary>
        static StatSet S => RangedSkills.S;

        /// <summary>Registers both techniques.</summary>
        internal static void Register()
        {
            // Hallowed Ground: the secondary swing becomes a consecration that costs eitr
            // rather than stamina.
            RangedSkills.Make("tech-hallowed-ground",
                it => RangedSkills.IsSceptre(it), false,
                (it, own) =>
                {
                    // The eitr cost comes from the gem node when one is found, else from the base
                    // "eitr" value; stamina cost is zeroed so only eitr is spent.
                    var g = RangedSkills.NodeOf("tech-hallowed-ground");
                    var cast = AltAttacks.Cast(it.m_shared, g != null ? SpellGems.Cost(g) : RangedSkills.Base("tech-hallowed-ground", "eitr"));
                    cast.m_attackAnimation = "mace_secondary";
                    cast.m_attackStamina = 0f;
                    return cast;
                }, 1f);

            // War Banner is planted from the skill key.
            RangedSkills.keyPress["tech-war-banner"] = Plant;
        }

        // HALLOWED GROUND: the secondary swing lays a consecration on the ground ahead.

        /// <summary>Hallows currently on the ground.</summary>
        public static int LiveHallows { get { return hallows.Count; } }

        /// <summary>
        /// One live patch of hallowed ground: centre, radius, expiry time, next tick time, the
        /// weapon whose skill type it uses, the damage per tick, and the id shared with its visual
        /// cues.
        /// </summary>
        sealed class Hallow { public Vector3 At; public float Radius, Until, NextTick; public ItemDrop.ItemData Weapon; public HitData.DamageTypes Damage; public long Id; }

        /// <summary>
        /// Shared by Consecrate, Run and the shutdown and ClearAll paths; Run walks it backwards so
        /// RemoveAt does not skip entries.
        /// </summary>
        static readonly List<Hallow> hallows = new List<Hallow>();
        /// <summary>
        /// Marks Attack instances that have already consecrated, so one swing lays one hallow even
        /// if OnAttackTrigger runs more than once; weak keys let finished attacks be collected.
        /// </summary>
        static readonly ConditionalWeakTable<Attack, object> fired = new ConditionalWeakTable<Attack, object>();
        /// <summary>
        /// Reusable buffer for GetCharactersInRange, cleared before and after each use so it holds
        /// no characters between ticks.
        /// </summary>
        static readonly List<Character> near = new List<Character>();

        /// <summary>Lays hallowed ground straight away, without waiting for a swing to land.</summary>
        internal static void Triggered(Player p, ItemDrop.ItemData weapon)
        {
            // Falls back to the player's current weapon when none is given; the counter rises only
            // if Consecrate returns without throwing.
            try { Consecrate(p, weapon ?? p?.GetCurrentWeapon()); HallowsTriggered++; }
            catch (System.Exception e) { Guard.Report("hallowed ground: triggered", e); }
        }

        [HarmonyLib.HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        internal static class Smash
        {
            static void Postfix(Attack __instance)
            {
                // Only the local player's attacks flagged as Hallowed Ground go further.
                if (!RangedSkills.Local(__instance?.m_character) || !RangedSkills.Is(__instance, "tech-hallowed-ground")) return;
                if (fired.TryGetValue(__instance, out _)) return;
                // Recorded before Consecrate runs, so a throwing consecration is still not retried
                // by a later trigger of the same attack.
                fired.Add(__instance, null);
                try { Consecrate((Player)__instance.m_character, __instance.m_weapon); }
                catch (System.Exception e) { Guard.Report("hallowed ground", e); }
            }
        }

        static void Consecrate(Player p, ItemDrop.ItemData sceptre)
        {
            // Aims 2.2 units ahead along the flattened facing, starting half a unit up, and lets
            // Floor.Under settle the point onto the ground.
            var at = Floor.Under(p.transform.position + RangedSkills.Flat(p.transform.forward) * 2.2f + Vector3.up * 0.5f, 2f, 6f);
            float r = RangedSkills.Radius("tech-hallowed-ground", "radius", Subject.Area), s = RangedSkills.Seconds("tech-hallowed-ground", "seconds", Subject.GroundEffect);
            // Ticks deal the elemental part of the sceptre's damage, scaled by the share.
            var dmg = Sceptres.ElementalOf(sceptre != null ? sceptre.GetDamage() : new HitData.DamageTypes());
            // Modify multiplies every damage type, and a negative share is clamped to zero; with
            // 20 fire damage and a share of 0.5 each tick deals 10 fire. With no sceptre the
            // damage is empty and the hallow still goes down.
            dmg.Modify(Mathf.Max(0f, RangedSkills.Val("tech-hallowed-ground", "share")));
            // The first tick is one second after placement, not at once.
            hallows.Add(new Hallow { At = at, Radius = r, Until = Time.time + s, NextTick = Time.time + 1f, Weapon = sceptre, Damage = dmg, Id = RangedFx.NewId() });
            Hallows++;
            LastHallowRadius = r;
            // Passes radius and duration with the new hallow's id so HallowLook can draw and later
            // remove the matching disc.
            RangedFx.Area(RangedFx.Cue.HallowStart, at, r, s, hallows[hallows.Count - 1].Id);
        }

        // Each second a hallow damages the enemies standing on it and heals the allies.
        static void Run(Player me)
        {
            for (int i = hallows.Count - 1; i >= 0; i--)
            {
                var h = hallows[i];
                // Expiry is checked before the tick, so a 5 second hallow ticks at most four
                // times, at 1, 2, 3 and 4 seconds.
                if (Time.time >= h.Until)
                {
                    hallows.RemoveAt(i);
                    RangedFx.Play(RangedFx.Cue.HallowEnd, h.At, Vector3.up, 1f, 0f, h.Id);
                    continue;
                }
                if (Time.time < h.NextTick) continue;
                // Adds one second to the scheduled time rather than to now, so the one-second
                // cadence holds; after a long frame, the missed ticks run on the following frames.
                h.NextTick += 1f;
                HallowTicks++;
                RangedFx.Area(RangedFx.Cue.HallowTick, h.At, h.Radius, 0f, h.Id);
                // Hits use the weapon's own skill type, or Clubs when the weapon or its shared
                // data is missing.
                var skill = h.Weapon?.m_shared != null ? (Skills.SkillType)h.Weapon.m_shared.m_skillType : Skills.SkillType.Clubs;
                foreach (var e in RangedSkills.Enemies(me, h.At, h.Radius))
                {
                    // Targets more than 3 units above or below the hallow centre are skipped,
                    // whatever Enemies returned.
                    if (Mathf.Abs(e.transform.position.y - h.At.y) > 3f) continue;
                    // No push, no skill gain, cannot be blocked or dodged, and only a light
                    // stagger.
                    var hit = new HitData { m_damage = h.Damage, m_point = e.GetCenterPoint(), m_dir = Vector3.down, m_hitType = HitData.HitType.PlayerHit, m_pushForce = 0f, m_skill = skill, m_skillRaiseAmount = 0f, m_blockable = false, m_dodgeable = false, m_staggerMultiplier = 0.3f };
                    hit.SetAttacker(me);
                    // The Area and Gem tags are set around the hit and restored in finally, so a
                    // throwing Damage call does not leave them set for later hits.
                    var restore = HitContext.Push(HitTag.Area | HitTag.Gem);
                    // Status effects on the wielder get to modify the hit before it lands.
                    try { me.GetSEMan().ModifyAttack(skill, ref hit); e.Damage(hit); }
                    finally { HitContext.Pop(restore); }
                    HallowHits++;
                }
                // Read on every tick, so a regen change applies to hallows already on the ground;
                // zero or less skips the ally scan entirely.
                float regen = Mathf.Max(0f, RangedSkills.Val("tech-hallowed-ground", "regen"));
                if (regen <= 0f) continue;
                near.Clear();
                Character.GetCharactersInRange(h.At, h.Radius, near);
                foreach (var c in near)
                {
                    if (c == null || c.IsDead() || Mathf.Abs(c.transform.position.y - h.At.y) > 3f) continue;
                    // Counts as ally: the wielder, a player Auras calls allied, a tamed creature,
                    // or one of the wielder's minions.
                    bool ally = c == me || (c is Player q && Auras.Allied(me, q)) || c.IsTamed() || Minions.Is(c);
                    if (!ally) continue;
                    c.Heal(regen, true);
                    HallowHeals++;
                    RangedFx.Play(RangedFx.Cue.HallowHeal, c.GetCenterPoint());
                }
                near.Clear();
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            /// <summary>
            /// Runs every frame for the local player only, and returns at once when no hallow is
            /// live.
            /// </summary>
            static void Postfix(Player __instance)
            {
                // Hallows are local state, so only the local player's Update drives them.
                if (!RangedSkills.Local(__instance) || hallows.Count == 0) return;
                try { Run(__instance); } catch (System.Exception e) { Guard.Report("hallowed ground: tick", e); }
            }
        }

        // WAR BANNER: every hit with the sceptre banks valour; the skill button spends it as
        // a damage buff pulsed at the allies standing by the placed banner.

        /// <summary>Banners still standing.</summary>
        public static int LiveBanners { get { return banners.Count; } }

        /// <summary>
        /// One planted banner: position, radius, expiry, damage bonus, next pulse time and the id
        /// for its visual cues.
        /// </summary>
        sealed class Banner { public Vector3 At; public float Radius, Until, Strength, NextPulse; public long Id; }

        /// <summary>
        /// Holds at most one banner, because Plant clears it before adding.
        /// </summary>
        static readonly List<Banner> banners = new List<Banner>();

        /// <summary>War Banner's cast: spends the valour banked by sceptre hits on one ground banner that
        /// pulses a damage buff on the allies standing by it.</summary>
        static bool Plant(Player p, ItemDrop.ItemData item)
        {
            // Returns false only when the held item is not a sceptre; every other exit returns
            // true, including refusals for lacking valour, being mid-action or lacking stamina.
            if (!RangedSkills.IsSceptre(item)) return false;
            if (Valour <= 0) { p.Message(MessageHud.MessageType.Center, L.Id("rs.banner.no-valour", "No valour to plant a banner with"), 0, null); return true; }
            if (p.InAttack() || p.IsBlocking() || p.InDodge()) return true;
            float cost = RangedSkills.Val("tech-war-banner", "stamina");
            if (!p.HaveStamina(cost)) { Hud.instance?.StaminaBarEmptyFlash(); return true; }
            p.UseStamina(cost);
            // The whole bank is spent at once and its status icon hidden before the banner's
            // numbers are worked out.
            int valour = Valour;
            Valour = 0;
            TimedStatus.Hide(StatusKey);
            // Bonus is linear in valour; 5 valour at 0.04 per point gives 0.2.
            float strength = valour * Mathf.Max(0f, RangedSkills.Val("tech-war-banner", "per"));
            float r = RangedSkills.Radius("tech-war-banner", "radius", Subject.Aura), s = RangedSkills.Seconds("tech-war-banner", "seconds", Subject.Construct);
            var at = Floor.Under(p.transform.position + RangedSkills.Flat(p.transform.forward) * 1.5f + Vector3.up * 0.5f, 2f, 6f);
            // Any earlier banner gets its gone cue before the list is emptied, so its pole and
            // ring are taken down too.
            foreach (var old in banners) RangedFx.Play(RangedFx.Cue.BannerGone, old.At, Vector3.up, 1f, 0f, old.Id);
            banners.Clear();
            // NextPulse is set to now, so the first pulse comes on the next Pulse call.
            banners.Add(new Banner { At = at, Radius = r, Until = Time.time + s, Strength = strength, NextPulse = Time.time, Id = RangedFx.NewId() });
            Banners++;
            LastBannerStrength = strength;
            LastBannerRadius = r;
            p.m_zanim.SetTrigger("staff_summon");
            var banner = banners[banners.Count - 1];
            RangedFx.Area(RangedFx.Cue.BannerPlant, at, r, s, banner.Id);
            // Glow is this banner's share of the strongest possible banner; with max 10 and per
            // 0.04 the full bonus is 0.4, so 0.2 glows at 0.5. The 0.01 floor keeps a zero max or
            // per from dividing by zero.
            BannerLook.Strength(banner.Id, strength / Mathf.Max(0.01f, Mathf.RoundToInt(RangedSkills.Val("tech-war-banner", "max")) * RangedSkills.Val("tech-war-banner", "per")));
            return true;
        }

        static void Pulse(Player me)
        {
            // If the War Banner node cannot be found, every standing banner is removed on this
            // pass.
            var node = RangedSkills.NodeOf("tech-war-banner");
            for (int i = banners.Count - 1; i >= 0; i--)
            {
                var b = banners[i];
                if (Time.time >= b.Until || node == null)
                { banners.RemoveAt(i); RangedFx.Play(RangedFx.Cue.BannerGone, b.At, Vector3.up, 1f, 0f, b.Id); continue; }
                if (Time.time < b.NextPulse) continue;
                // The pulse interval never drops below half a second.
                float p = Mathf.Max(0.5f, RangedSkills.Val("tech-war-banner", "pulse"));
                b.NextPulse = Time.time + p;
                BannerPulses++;
                RangedFx.Area(RangedFx.Cue.BannerPulse, b.At + Vector3.up * 0.5f, b.Radius, 0f, b.Id);
                // A zero-strength banner still shows its pulse cue but buffs nobody.
                if (b.Strength <= 0f) continue;
                var mods = new[]
                {
                    new Mod(Stat.DamagePct, b.Strength) { Form = Form.Inc, Overs = new[] { Subject.Attack } }
                };
                // Each buff lasts one and a half pulse intervals, so a 2 second pulse gives a 3
                // second buff that the next pulse renews before it lapses; the return value counts
                // allies buffed.
                int n = GemAuras.BuffAround(me, node, b.At, b.Radius, p * 1.5f, mods);
                BannerBuffs += n;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
        static class ValourHit
        {
            /// <summary>
            /// Runs after every Character.Damage call, so it must first pick out the local player's
            /// own hits.
            /// </summary>
            static void Postfix(Character __instance, HitData hit)
            {
                var me = Player.m_localPlayer;
                // Players, the local player and calls while War Banner is off are ignored.
                if (me == null || hit == null || __instance == null || __instance == me || __instance.IsPlayer() || !RangedSkills.On("tech-war-banner")) return;
                // Hits carrying these tags are not the wielder's own sceptre swings and
                // build no valour.
                if (hit.GetAttacker() != me || ((HitContext.Current | CriticalHits.TagsOf(hit)) & NotOwnSwing) != HitTag.None || !RangedSkills.IsSceptre(me.GetCurrentWeapon())) return;
                // Only targets HitBuilder treats as hostile build valour.
                if (!HitBuilder.Hostile(me, __instance)) return;
                // The cap is rounded and at least 1; once Valour reaches it, further hits add
                // nothing.
                int max = Mathf.Max(1, Mathf.RoundToInt(RangedSkills.Val("tech-war-banner", "max")));
                if (Valour >= max) return;
                Valour++;
                // Shown again on every gain, so the status carries the current count.
                TimedStatus.Show(StatusKey, L.Id("rs.valour", "Valour"), L.Id("rs.valour.tip", "Hits with the sceptre fill valour; War Banner's skill button plants a war banner that spends it."),
                    "v2:auras", 60f, false, Valour.ToString(), true, false, null);
            }
        }

        const string StatusKey = "RS.Valour";

        /// <summary>
        /// Tag mask checked against both the active hit context and the hit's critical tags; any
        /// overlap means the hit builds no valour.
        /// </summary>
        const HitTag NotOwnSwing = (HitTag)672138210;

        /// <summary>Pulses every standing banner.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        static class BannerTick
        {
            static void Postfix(Player __instance)
            {
                // Same local-player gate as the hallow tick, with an early return when no banner
                // stands.
                if (!RangedSkills.Local(__instance) || banners.Count == 0) return;
                try { Pulse(__instance); } catch (System.Exception e) { Guard.Report("war banner", e); }
            }
        }

        /// <summary>Forgets hallows, banners and valour on the way out.</summary>
        [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            /// <summary>
            /// Empties lists and resets valour without sending end cues; the look classes clear
            /// their own state in their own shutdown prefixes.
            /// </summary>
            static void Prefix()
            {
                hallows.Clear();
                banners.Clear();
                Valour = 0;
            }
        }

        /// <summary>Ends every hallow and banner at once.</summary>
        internal static void ClearAll()
        {
            // Sends end cues before clearing so the ground discs and banner poles are taken down;
            // Valour is left as it is.
            foreach (var h in hallows) RangedFx.Play(RangedFx.Cue.HallowEnd, h.At, Vector3.up, 1f, 0f, h.Id);
            foreach (var b in banners) RangedFx.Play(RangedFx.Cue.BannerGone, b.At, Vector3.up, 1f, 0f, b.Id);
            hallows.Clear();
            banners.Clear();
        }
    }

    /// <summary>
    /// The Hallowed Ground look: a gold-tinted ground disc, sparks on each tick, and a status
    /// while the local player stands on an allied disc.
    /// </summary>
    public static class HallowLook
    {
        /// <summary>
        /// One drawn disc: its ground telegraph, expiry, radius, centre, and the owner id used by
        /// Check.
        /// </summary>
        class Disc { public GroundTelegraph Zone; public float Until, Radius; public Vector3 At; public long Owner; }

        /// <summary>
        /// Keyed by the RangedFx id, so start, tick and end cues for one hallow meet the same
        /// entry.
        /// </summary>
        static readonly Dictionary<long, Disc> discs = new Dictionary<long, Disc>();

        /// <summary>Consecrated discs standing on the ground.</summary>
        public static int Count { get { return discs.Count; } }

        /// <summary>
        /// Runs the first time a static member of HallowLook is touched, such as the Status postfix
        /// reading nextLook; from then on the three hallow cues reach this class. Each listener
        /// negates the size it receives and uses the result as the radius.
        /// </summary>
        static HallowLook()
        {
            RangedFx.Listeners[RangedFx.Cue.HallowStart] = (at, dir, size, seconds, id) => Begin(id, at, -size, seconds);
            RangedFx.Listeners[RangedFx.Cue.HallowTick] = (at, dir, size, value, id) => Spark(at, -size);
            RangedFx.Listeners[RangedFx.Cue.HallowEnd] = (at, dir, size, value, id) => End(id);
        }

        static void Begin(long id, Vector3 at, float r, float seconds)
        {
            // Nothing is drawn or stored on a headless instance.
            if (Env.Headless) return;
            // Releases any disc already stored under this id before making a new one.
            End(id);
            // The zone gets at least 0.5 for radius and duration, while Until and Radius keep the
            // unclamped values.
            var zone = GroundTelegraph.Zone(at, Mathf.Max(0.5f, r), Mathf.Max(0.5f, seconds), DangerTheme.Fire);
            if (zone != null) zone.Tint(new Color(1f, 0.85f, 0.3f));
            // Owner comes from RangedFx.From; Check treats 0 and the local player's id as the
            // local player's own disc.
            discs[id] = new Disc { Zone = zone, Until = Time.time + seconds, Radius = r, At = at, Owner = RangedFx.From };
        }

        // Every client checks whether its own player stands on one of the discs.
        static void Check(Player me)
        {
            // Ends as the longest time left among the discs the player stands in, and is used as
            // the status duration.
            float left = 0f;
            foreach (var d in discs.Values)
            {
                // Expired discs are skipped here; only End removes them.
                if (Time.time >= d.Until) continue;
                var gap = me.transform.position - d.At;
                float dy = gap.y;
                gap.y = 0f;
                // Inside means within the radius on the flat plane and no more than 3 units above
                // or below the centre, the same vertical limit Run uses.
                if (gap.magnitude > d.Radius || Mathf.Abs(dy) > 3f) continue;
                // Another player's hallow counts only for that owner's allies.
                if (d.Owner != 0L && d.Owner != me.GetPlayerID())
                {
                    Player owner = null;
                    foreach (var o in Player.GetAllPlayers()) if (o != null && o.GetPlayerID() == d.Owner) { owner = o; break; }
                    // The owner must be loaded and allied with the local player, else the disc
                    // does not count.
                    if (owner == null || !Auras.Allied(owner, me)) continue;
                }
                left = Mathf.Max(left, d.Until - Time.time);
            }
            if (left > 0f)
            {
                // Icon from the gem's art, else the healing icon.
                var g = GemCatalog.Find("tech-hallowed-ground");
                TimedStatus.Show(StatusKey, GemCatalog.Name(g), L.Id("rs.hallowed.tip", "You stand on hallowed ground: you regain health every second while inside."), g != null ? GemArt.StatusKey(g) : "v2:healing", left, false, null, false, false, null);
                // Inside records that the status is shown, so it is hidden once when the player
                // leaves rather than on every check.
                Inside = true;
                return;
            }
            if (Inside) { TimedStatus.Hide(StatusKey); Inside = false; }
        }

        /// <summary>Small burst so a disc visibly does something between the start flash and the end fade.</summary>
        static void Spark(Vector3 at, float r)
        {
            if (Env.Headless) return;
            // Picks a random spot within 80% of the radius, at least 0.3 units out; a radius of 4
            // gives a point up to 3.2 units from centre.
            var ring = Random.insideUnitCircle * Mathf.Max(0.3f, r * 0.8f);
            var p = Floor.Under(at + new Vector3(ring.x, 0.5f, ring.y), 1f, 3f);
            var prefab = WaveFx.Resolve("vfx_Burning");
            var fx = prefab != null
                ? Fx.Local(prefab, p + Vector3.up * 0.1f, Quaternion.identity)
                : null;
            if (fx != null)
            {
                foreach (var emitter in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = emitter.main;
                    // Hierarchy scaling lets the 0.3 scale set below shrink the particles too, not
                    // just the object.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                foreach (var light in fx.GetComponentsInChildren<Light>(true)) light.color = new Color(1f, 0.85f, 0.3f);
                fx.transform.localScale = Vector3.one * 0.3f;
                // Each spark removes itself after 1.2 seconds.
                Object.Destroy(fx, 1.2f);
            }
        }

        static void End(long id)
        {
            // Unknown ids are ignored, so a repeated end cue does nothing.
            if (discs.TryGetValue(id, out var d))
            {
                if (d.Zone != null) d.Zone.Release();
                discs.Remove(id);
            }
        }

        const string StatusKey = "RS.Hallowed";

        /// <summary>
        /// Set and cleared only by Check.
        /// </summary>
        public static bool Inside;

        /// <summary>
        /// Next time the status may be checked; shared by every Update call.
        /// </summary>
        static float nextLook;

        /// <summary>
        /// Refreshes the hallowed ground status four times a second.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        static class Status
        {
            static void Postfix(Player __instance)
            {
                // Throttled to one check per 0.25 seconds, for the local player only.
                if (__instance != Player.m_localPlayer || Time.time < nextLook) return;
                nextLook = Time.time + 0.25f;
                try { Check(__instance); }
                catch (System.Exception e) { Guard.Report("hallowed ground: status", e); }
            }
        }

        /// <summary>Frees the discs on the way out.</summary>
        [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            static void Prefix()
            {
                // Walks a copy of the keys because End removes entries from discs.
                foreach (var id in new List<long>(discs.Keys)) End(id);
            }
        }
    }

    /// <summary>
    /// The War Banner look: the meshes of the game's piece_banner01 planted where the banner
    /// stands, glowing with its strength, with a gold ground disc around it; it sinks away
    /// when it ends.
    /// </summary>
    public static class BannerLook
    {
        /// <summary>
        /// Entries can stay after their pole destroyed itself on expiry; Unity's null check on the
        /// destroyed component lets Count and the lookups skip them.
        /// </summary>
        static readonly Dictionary<long, Pole> poles = new Dictionary<long, Pole>();

        /// <summary>Strengths that arrived before their pole did.</summary>
        static readonly Dictionary<long, float> glow = new Dictionary<long, float>();

        /// <summary>Banner poles still planted.</summary>
        public static int Count { get { int n = 0; foreach (var p in poles.Values) if (p != null) n++; return n; } }

        /// <summary>Shows a banner's strength as the glow of its pole.</summary>
        public static void Strength(long id, float k)
        {
            // Stored even without a pole so Plant can apply it when the pole arrives.
            glow[id] = k;
            if (poles.TryGetValue(id, out var p) && p != null) p.Glow(k);
        }

        static BannerLook()
        {
            // Registered on first use of a static member of BannerLook; like the hallow listeners,
            // the size is negated to give the radius.
            RangedFx.Listeners[RangedFx.Cue.BannerPlant] = (at, dir, size, seconds, id) => Plant(id, at, -size, seconds);
            RangedFx.Listeners[RangedFx.Cue.BannerGone] = (at, dir, size, value, id) => Gone(id);
        }

        static void Plant(long id, Vector3 at, float r, float seconds)
        {
            if (Env.Headless) return;
            // Clears any pole under the same id so one id never owns two.
            Gone(id);
            // Without the game's banner prefab nothing is drawn.
            var prefab = ZNetScene.instance?.GetPrefab("piece_banner01");
            if (prefab == null) return;
            // Only the banner meshes are copied, not the build piece itself.
            var go = new GameObject("PT_WarBanner");
            go.transform.position = at;
            // A random yaw so successive banners do not all face the same way.
            go.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null) continue;
                var part = new GameObject(mf.name);
                part.transform.SetParent(go.transform, false);
                // Places each copied part relative to the prefab root, keeping its offset and turn
                // from the root, and uses its world scale as local scale, so the copy matches the
                // prefab's layout.
                part.transform.localPosition = prefab.transform.InverseTransformPoint(mf.transform.position);
                part.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * mf.transform.rotation;
                part.transform.localScale = mf.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var r2 = part.AddComponent<MeshRenderer>();
                r2.sharedMaterials = mr.sharedMaterials;
                r2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            var pole = go.AddComponent<Pole>();
            // The pole lives at least 0.5 seconds, then sinks by itself in Update.
            pole.Until = Time.time + Mathf.Max(0.5f, seconds);
            var ring = GroundTelegraph.Zone(at, Mathf.Max(0.5f, r), Mathf.Max(0.5f, seconds), DangerTheme.Fire);
            if (ring != null) ring.Tint(new Color(1f, 0.85f, 0.3f, 0.6f));
            pole.Set(ring, at);
            // Applies a strength that reached Strength before this pole was built.
            if (glow.TryGetValue(id, out var k)) pole.Glow(k);
            poles[id] = pole;
        }

        static void Gone(long id)
        {
            // The pole sinks instead of vanishing, and both dictionaries forget the id straight
            // away.
            if (poles.TryGetValue(id, out var p) && p != null) p.Sink();
            poles.Remove(id);
            glow.Remove(id);
        }

        class Pole : MonoBehaviour
        {
            public float Until, SinkFrom;
            GroundTelegraph ring;
            Vector3 at;
            bool sinking;
            readonly HashSet<Material> owned = new HashSet<Material>();

            public void Set(GroundTelegraph r, Vector3 p) { ring = r; at = p; }

            public void Glow(float k)
            {
                // Renderer.materials hands back per-renderer copies, so the emission change does
                // not touch the prefab's shared materials. Gold scaled by k clamped to 0 to 1,
                // times 1.5.
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    foreach (var mat in r.materials) { owned.Add(mat); if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", new Color(1f, 0.85f, 0.3f) * Mathf.Clamp01(k) * 1.5f); }
            }

            public void Sink()
            {
                // Only the first call takes effect; later calls from Gone or Update are ignored.
                if (sinking) return;
                sinking = true;
                SinkFrom = Time.time;
                if (ring != null) ring.Release();
                // Nulled after release so OnDestroy does not release the ring a second time.
                ring = null;
            }

            void Update()
            {
                // Expiry starts the sink even when no gone cue ever arrives.
                if (!sinking && Time.time > Until) Sink();
                if (!sinking) return;
                // Sinks half a unit into the ground over 0.3 seconds, then goes.
                float k = (Time.time - SinkFrom) / 0.3f;
                // At 0.15 seconds k is 0.5 and the pole stands a quarter unit down; at 0.3 seconds
                // it is half a unit down and destroyed.
                transform.position = at - Vector3.up * 0.5f * Mathf.Clamp01(k);
                if (k >= 1f) Object.Destroy(gameObject);
            }

            /// <summary>
            /// Releases the ring if the pole is destroyed before sinking, as on shutdown.
            /// </summary>
            void OnDestroy() { if (ring != null) ring.Release(); foreach (var m in owned) if (m != null) Object.Destroy(m); }
        }

        /// <summary>Takes the poles and their zones down on the way out.</summary>
        [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            static void Prefix()
            {
                // Poles already destroyed are skipped; each remaining one is destroyed without
                // sinking.
                foreach (var id in new List<long>(poles.Keys)) if (poles[id] != null) Object.Destroy(poles[id].gameObject);
                poles.Clear();
                glow.Clear();
            }
        }
    }
}
