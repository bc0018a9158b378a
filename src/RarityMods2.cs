/*
 * Gives rare creatures a second set of modifier behaviours and draws their cues on every client. A
 * Habits component on each modded creature runs the living habits (Reeking, Blink, Charger,
 * Mirror, Runecarver, Leader, Bound) each frame, but only on the creature's network owner. Harmony
 * patches on damage and death apply Headsman, Mirror and Bound to incoming hits, and set off
 * Blast, Rotten, Splitting, Heir and Leader effects when the creature dies. Delayed and lingering
 * effects live in small MonoBehaviours (Carve, Pool, Led) that deal damage or change speed on
 * their own timers. Every visible effect goes through Visual, which packs a cue into a text RPC;
 * each receiver rate-limits and validates the cue, then draws it with Vfx prefabs and Mark ground
 * rings. Damage amounts come from AttackPower: the creature's last landed hit if known, otherwise
 * its weapons, scaled by level and difficulty.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree
{
    // The second wave of rarity modifiers: habits a rare monster keeps while
    // it lives, what it leaves behind when it dies, and the cues every client
    // draws for both.
    public static class RarityMods2
    {
        // The last hit Mirror sent back at an attacker.
        internal static HitData LastMirror;

        /// <summary>
        /// Each cue pairs a first choice with a fallback effect name. Vfx.Get tries them left to
        /// right and caches the result under the first name.
        /// </summary>
        const string BlastFx = "fx_dynamite_explosion";
        const string BlastFx2 = "fx_lavabomb_explosion";
        const string PoisonFx = "vfx_blob_attack";
        const string PoisonFx2 = "vfx_Poison";
        const string SplatFx = "vfx_blob_death";
        const string SplatFx2 = "vfx_blob_attack";
        const string BlinkFx = "fx_DvergerMage_Nova_ring";
        const string BlinkFx2 = "fx_DvergerMage_Nova_start";
        const string GatherFx = "fx_DvergerMage_Support_start";
        const string GatherFx2 = "fx_DvergerMage_Nova_start";
        const string ChargeFx = "vfx_sledge_hit";
        const string ChargeFx2 = "fx_eikthyr_stomp";
        const string ShieldFx = "vfx_StaffShield";
        const string ShieldFx2 = "fx_guardstone_shield";
        const string RuneFx = "fx_guardstone_activate";
        const string RuneFx2 = "vfx_guardstone_connection";
        const string ThreadFx = "vfx_guardstone_connection";
        const string ThreadFx2 = "fx_guardstone_activate";

        // A hit passed along a Bound thread is marked so it is never passed on again.
        private static bool threading;
        /// <summary>
        /// Marker hit type stamped on a hit passed along a Bound thread. The damage prefix never
        /// passes on a hit carrying it, which still holds when the passed hit reaches the partner
        /// later rather than inside the threading window.
        /// </summary>
        private const HitData.HitType Threaded = (HitData.HitType)200;

        // --- Split ---------------------------------------------------------
        // Halves carry this flag: they never split again and drop nothing.
        internal const string HalfKey = "pt.split.half";
        // Our own spawns pass this check, or a split splits itself.
        internal static bool Spawning;

        // Headsman
        public static float HeadsmanBelow { get { return ModifierTuning.HeadsmanBelow.Value; } }
        /// <summary>
        /// Headsman: once the victim's health fraction is at or below HeadsmanBelow, the incoming
        /// damage is multiplied by HeadsmanBlow. Every tuning property reads its config entry on
        /// each access, so a changed entry is seen on the next read.
        /// </summary>
        public static float HeadsmanBlow { get { return ModifierTuning.HeadsmanBlow.Value; } }

        // Bursting
        public static float BlastDelay { get { return ModifierTuning.BlastDelay.Value; } }
        /// <summary>
        /// Bursting: after death a Carve blast waits BlastDelay seconds, then hits players within
        /// BlastReach for BlastShare of AttackPower.
        /// </summary>
        public static float BlastReach { get { return ModifierTuning.BlastReach.Value; } }
        public static float BlastShare { get { return ModifierTuning.BlastShare.Value; } }

        // Rotten
        public static float PoolLife { get { return ModifierTuning.PoolLife.Value; } }
        /// <summary>
        /// Rotten: the death pool lasts PoolLife seconds over PoolReach metres and bites once a
        /// second for PoolShare of AttackPower, dealt as poison.
        /// </summary>
        public static float PoolReach { get { return ModifierTuning.PoolReach.Value; } }
        public static float PoolShare { get { return ModifierTuning.PoolShare.Value; } }

        // Reeking
        public static float ReekReach { get { return ModifierTuning.ReekReach.Value; } }
        /// <summary>
        /// Reeking: players within ReekReach take ReekShare of AttackPower as poison once a second
        /// while the creature lives.
        /// </summary>
        public static float ReekShare { get { return ModifierTuning.ReekShare.Value; } }

        // Blink
        public static float BlinkEvery { get { return ModifierTuning.BlinkEvery.Value; } }
        /// <summary>
        /// Blink fires only when the target's distance lies strictly between BlinkNear and
        /// BlinkFar. BlinkCast is the gather time before the jump; a value at or below 0.01 makes
        /// the jump instant.
        /// </summary>
        public static float BlinkNear { get { return ModifierTuning.BlinkNear.Value; } }
        public static float BlinkFar { get { return ModifierTuning.BlinkFar.Value; } }
        public static float BlinkCast { get { return ModifierTuning.BlinkCast.Value; } }

        // Mirror
        public static float MirrorEvery { get { return ModifierTuning.MirrorEvery.Value; } }
        /// <summary>
        /// Mirror opens a window of MirrorHolds seconds once per MirrorEvery seconds, as adjusted
        /// by RarityMods3.Cd. During that window, ranged hits send MirrorShare of their damage back
        /// at the attacker.
        /// </summary>
        public static float MirrorHolds { get { return ModifierTuning.MirrorHolds.Value; } }
        public static float MirrorShare { get { return ModifierTuning.MirrorShare.Value; } }

        // Runecarver
        public static float CarveEvery { get { return ModifierTuning.CarveEvery.Value; } }
        /// <summary>
        /// Runecarver marks the player's position once per CarveEvery seconds. The rune bursts
        /// CarveDelay seconds later over CarveReach, for CarveShare of AttackPower.
        /// </summary>
        public static float CarveDelay { get { return ModifierTuning.CarveDelay.Value; } }
        public static float CarveReach { get { return ModifierTuning.CarveReach.Value; } }
        public static float CarveShare { get { return ModifierTuning.CarveShare.Value; } }

        // Thread
        public static float BoundReach { get { return ModifierTuning.BoundReach.Value; } }
        /// <summary>
        /// Bound links to the nearest ally within BoundReach. BoundShare is the fraction of each
        /// hit moved onto that partner.
        /// </summary>
        public static float BoundShare { get { return ModifierTuning.BoundShare.Value; } }

        // Leader
        public static float LeadReach { get { return ModifierTuning.LeadReach.Value; } }
        /// <summary>
        /// Leader speeds up allies within LeadReach by the LeadHaste factor.
        /// </summary>
        public static float LeadHaste { get { return ModifierTuning.LeadHaste.Value; } }
        public static float LeadFearFor { get { return ModifierTuning.LeadFearFor.Value; } }

        // --- Energy kind ---------------------------------------------------

        public enum Element { Physical, Fire, Frost, Lightning, Poison, Spirit }

        /// <summary>
        /// Sums every physical damage kind into one Physical score. Each elemental kind then takes
        /// over only if it is strictly larger than the best so far. Ties keep the earlier kind:
        /// blunt 10 with fire 10 stays Physical, fire 12 with frost 12 gives Fire, and an all-zero
        /// hit is Physical.
        /// </summary>
        public static Element ElementOf(HitData.DamageTypes d)
        {
            Element best = Element.Physical;
            float max = d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe + d.m_damage;
            if (d.m_fire > max)       { max = d.m_fire;      best = Element.Fire; }
            if (d.m_frost > max)      { max = d.m_frost;     best = Element.Frost; }
            if (d.m_lightning > max)  { max = d.m_lightning; best = Element.Lightning; }
            if (d.m_poison > max)     { max = d.m_poison;    best = Element.Poison; }
            if (d.m_spirit > max)     { max = d.m_spirit;    best = Element.Spirit; }
            return best;
        }

        /// <summary>
        /// One colour per element for burst flashes; Physical falls through to the default warm
        /// tone.
        /// </summary>
        public static Color Tint(Element e)
        {
            switch (e)
            {
                case Element.Fire:      return new Color(1.00f, 0.50f, 0.16f);
                case Element.Frost:     return new Color(0.52f, 0.84f, 1.00f);
                case Element.Lightning: return new Color(0.74f, 0.66f, 1.00f);
                case Element.Poison:    return new Color(0.56f, 0.90f, 0.30f);
                case Element.Spirit:    return new Color(1.00f, 0.96f, 0.72f);
                default:                return new Color(1.00f, 0.86f, 0.62f);
            }
        }

        // --- what the client carries, in the order tried -----------------

        internal static string[] BurstFx(Element e)
        {
            // Effect names for a burst of this element, in fallback order. Vfx.Get plays the first
            // one that exists and caches it under the first name.
            switch (e)
            {
                case Element.Fire:      return new[] { "vfx_BombBlob_explode_lava", "fx_fireball_staff_explosion", BlastFx2 };
                case Element.Frost:     return new[] { "vfx_BombBlob_explode_frost", "fx_fenring_icenova", "bomb_lastboss_ice_explosion" };
                case Element.Lightning: return new[] { "fx_JotunWitch_LightningBolt_Explosion", "fx_redlightning_burst", "fx_chainlightning_hit" };
                case Element.Poison:    return new[] { "vfx_BombBlob_explode_poison", "vfx_BombBlob_explode_poisonelite", "oozebomb_explosion" };
                case Element.Spirit:    return new[] { "fx_goblinking_nova", "vfx_GodExplosion", BlinkFx };
                default:                return new[] { BlastFx, "fx_siegebomb_explosion", BlastFx2 };
            }
        }

        /// <summary>
        /// Burst sound prefabs in the same fallback order, played through Vfx.Sound.
        /// </summary>
        internal static string[] BurstSound(Element e)
        {
            switch (e)
            {
                case Element.Fire:      return new[] { "sfx_blobLava_explosion", "sfx_imp_fireball_explode", "sfx_bombdynamite_explosion" };
                case Element.Frost:     return new[] { "sfx_dragon_coldball_explode", "sfx_hatchling_coldball_explode", "sfx_ice_destroyed" };
                case Element.Lightning: return new[] { "sfx_StaffLightning_fire", "sfx_bombdynamite_explosion" };
                case Element.Poison:    return new[] { "sfx_GuckSackDestroyed", "sfx_MudDestroyed", "sfx_bombdynamite_explosion" };
                case Element.Spirit:    return new[] { "sfx_ghost_death", "sfx_bombdynamite_explosion" };
                default:                return new[] { "sfx_bombdynamite_explosion", "sfx_bombsiege_explosion" };
            }
        }

        // --- shared helpers -------------------------------------------------

        // Only the owner of a creature decides what it does.
        internal static bool Owner(Character c)
        {
            // Requires a valid network view. Creatures not yet registered, or already torn down,
            // count as not owned, so no habit or death effect runs for them.
            return c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner();
        }

        // One shared list; copy it before anything that may hit or spawn.
        internal static List<Character> Around(Vector3 at, float reach)
        {
            // Reuses one static list, so a second call overwrites what the first returned. Callers
            // that damage or spawn inside their loop copy the list first with ToArray.
            near.Clear();
            Character.GetCharactersInRange(at, reach, near);
            return near;
        }

        private static Color Hue(Character c)
        {
            // Maps the creature's rarity to its rarity colour.
            return CreatureRarity.Hue(CreatureRarity.Of(c));
        }

        private static void Splash(Vector3 at, float reach, HitData.DamageTypes damage, Side side)
        {
            // Iterates a copy because Damage may lead into code that calls Around again and
            // refills the shared list.
            foreach (Character c in Around(at, reach).ToArray())
            {
                // Only players are struck, and only those the captured Side may hurt. The hit has
                // no attacker and points straight up.
                if (c == null || c.IsDead() || !(c is Player) || !side.Hurts(c)) continue;
                HitData hit = new HitData { m_damage = damage, m_point = c.transform.position, m_dir = Vector3.up };
                c.Damage(hit);
            }
        }

        // How hard this creature hits: its last landed attack, else its weapons,
        // scaled by level, difficulty and a guard's own strength.
        internal static float AttackPower(Character c)
        {
            // A damage total the creature has actually landed, recorded by the damage prefix, wins
            // over any weapon estimate.
            Habits habits = Habits.Of(c);
            if (habits != null && habits.LastAttack > 0f) return habits.LastAttack;
            float power = 0f;
            Humanoid humanoid = c as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            // Next comes the total damage of the weapon the creature currently holds.
            if (weapon != null) power = weapon.GetDamage().GetTotalDamage();
            // With no usable held weapon, the strongest of its default and random weapon prefabs
            // is taken instead.
            if (humanoid != null && power <= 0f)
            {
                if (humanoid.m_defaultItems != null)
                {
                    foreach (GameObject item in humanoid.m_defaultItems)
                    {
                        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                        if (drop != null && drop.m_itemData != null)
                            power = Mathf.Max(power, drop.m_itemData.GetDamage().GetTotalDamage());
                    }
                }
                if (humanoid.m_randomWeapon != null)
                {
                    foreach (GameObject item in humanoid.m_randomWeapon)
                    {
                        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                        if (drop != null && drop.m_itemData != null)
                            power = Mathf.Max(power, drop.m_itemData.GetDamage().GetTotalDamage());
                    }
                }
            }
            // Floor of 8, so a creature with no weapon record still hits for something.
            power = Mathf.Max(8f, power);
            // Each level above 1 adds half the base. A level 3 creature with a 20-damage weapon
            // gives 20 × 2 = 40 before the difficulty factor.
            float levels = 1f + 0.5f * Mathf.Max(0, c != null ? c.GetLevel() - 1 : 0);
            float factor = c != null ? EnemyDifficulty.DamageFactor(c) : 1f;
            MonolithGuard guard = c != null ? c.GetComponent<MonolithGuard>() : null;
            // A MonolithGuard scales the factor by its Hit value, floored at 0.05 so the product
            // never reaches zero.
            if (guard != null) factor *= Mathf.Max(0.05f, guard.Hit);
            return power * levels * factor;
        }

        internal static HitData.DamageTypes Share(Character c, float share)
        {
            // Target total for the effect: with AttackPower 40 and share 0.5, the effect deals 20.
            float amount = AttackPower(c) * share;
            HitData.DamageTypes mix = Mix(c);
            float total = mix.GetTotalDamage();
            // Without a known damage mix, the whole amount becomes blunt damage.
            if (total <= 0.001f) return new HitData.DamageTypes { m_blunt = amount };
            // Scales the mix so its total equals the amount while keeping its proportions. Slash
            // 10 plus fire 30 (total 40), scaled by 20/40, becomes slash 5 plus fire 15, which
            // ElementOf then reads as Fire.
            mix.Modify(amount / total);
            return mix;
        }

        /// <summary>
        /// Returns the damage kinds behind this creature's hits. The last landed mix comes first,
        /// then the held weapon's damage, then an all-zero value that Share treats as blunt.
        /// </summary>
        private static HitData.DamageTypes Mix(Character c)
        {
            Habits habits = Habits.Of(c);
            if (habits != null && habits.LastMix.GetTotalDamage() > 0f) return habits.LastMix;
            Humanoid humanoid = c as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            if (weapon != null)
            {
                HitData.DamageTypes damage = weapon.GetDamage();
                if (damage.GetTotalDamage() > 0f) return damage;
            }
            return default(HitData.DamageTypes);
        }

        /// <summary>
        /// Places a rune at a given spot at once, skipping the cooldown, range and sight checks the
        /// Runecarver habit applies, and returns the rune's element.
        /// </summary>
        internal static Element TestCarve(Character owner, Vector3 at)
        {
            Element element = Carve.After(owner, at, CarveDelay, CarveShare, CarveReach);
            Visual.RuneAt(owner, at, CarveReach, CarveDelay, element);
            return element;
        }

        internal static bool IsHalf(Character c)
        {
            ZNetView view = c != null ? c.m_nview : null;
            // Reads the half flag from the creature's ZDO, so every client agrees on which
            // creatures are halves.
            return view != null && view.IsValid() && view.GetZDO().GetBool(HalfKey, false);
        }

        // Spawns smaller, weaker copies that carry no rarity, no mods and no loot.
        private static void Split(Character c, Vector3 at)
        {
            // Spawns from the scene prefab registered under the dead creature's prefab name. With
            // no scene or no such prefab, there is no split.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            GameObject prefab = scene.GetPrefab(Utils.GetPrefabName(c.gameObject));
            if (prefab == null) return;
            // The count and the health share come from config, clamped to 2–5 halves and a 10–100%
            // share.
            int halves = Mathf.Clamp(Mathf.RoundToInt(ModifierTuning.SplitHalves.Value), 2, 5);
            float share = Mathf.Clamp(ModifierTuning.SplitShare.Value, 0.1f, 1f);
            for (int n = 0; n < halves; n++)
            {
                // Scatters each half up to 1.2 m along either horizontal axis and 0.2 m up from
                // the death spot.
                Vector3 spot = at + new Vector3(Random.Range(-1.2f, 1.2f), 0.2f, Random.Range(-1.2f, 1.2f));
                GameObject born;
                // Spawning is raised only around the Instantiate call and lowered in finally.
                // Hooks that run while the half is created can recognise it, and the flag is still
                // lowered if Instantiate throws.
                Spawning = true;
                try
                {
                    born = Object.Instantiate(prefab, spot, Quaternion.identity);
                }
                finally
                {
                    Spawning = false;
                }
                Character half = born != null ? born.GetComponent<Character>() : null;
                if (half == null) continue;
                ZNetView view = half.m_nview;
                if (view != null && view.IsValid())
                {
                    // Uses the parent's kill-experience health per level, times share. A level 2
                    // parent worth 400 with share 0.5 gives each half 100.
                    view.GetZDO().Set("PT_KillBaseHealth", EnemyDifficulty.KillXpHealth(c) / Mathf.Max(1, c.GetLevel()) * share);
                    // Sets pt.crar.done, zeroes pt.crar and pt.crmod, and then sets HalfKey, so
                    // the half is marked as carrying no rarity or mods.
                    view.GetZDO().Set("pt.crar.done", true);
                    view.GetZDO().Set("pt.crar", 0);
                    view.GetZDO().Set("pt.crmod", 0);
                    view.GetZDO().Set(HalfKey, true);
                }
                // Lets BlightMist and MonolithGuards carry the parent's state over to the half
                // before the half's health is set.
                BlightMist.CarryToHalf(c, half);
                MonolithGuards.AdoptHalf(c, half);
                // Each half's max health is the parent's max times share, at least 1. A 300-health
                // parent at share 0.5 yields halves of 150, each starting at full health.
                EnemyDifficulty.SetScaledMaxHealth(half, Mathf.Max(1f, c.GetMaxHealth() * share));
                half.SetHealth(half.GetMaxHealth());
                // Removing CharacterDrop is one of two loot guards; the GenerateDropList patch
                // below also clears the drop list for halves.
                CharacterDrop drops = born.GetComponent<CharacterDrop>();
                if (drops != null) Object.Destroy(drops);
                Visual.SplitAt(spot);
            }
        }

        // Hands one of the dead creature's mods to the nearest eligible ally.
        private static void Inherit(Character c, Vector3 at)
        {
            // Searches 12 m around the death spot. Because best starts at 12, only allies strictly
            // closer than that are chosen.
            Character heir = null;
            float best = 12f;
            foreach (Character other in Around(at, 12f))
            {
                // An heir must be a living, non-player ally of the dead creature that
                // CreatureRarity.Eligible accepts, and neither a half nor a RarityMods3 minion.
                if (other == null || other == c || other.IsDead() || other is Player) continue;
                if (BaseAI.IsEnemy(c, other) || !CreatureRarity.Eligible(other) || IsHalf(other) || RarityMods3.IsMinion(other)) continue;
                float distance = Vector3.Distance(at, other.transform.position);
                if (distance < best)
                {
                    best = distance;
                    heir = other;
                }
            }
            if (heir == null) return;
            // Heir itself is removed from what can pass, so this gift never hands on the power to
            // pass mods again.
            RarityMods.Mod passable = RarityMods.On(c) & ~RarityMods.Mod.Heir;
            if (passable == RarityMods.Mod.None) return;
            RarityMods.Mod gift = RarityMods.Mod.None;
            // Takes only the first mod that Each yields.
            foreach (RarityMods.Mod mod in RarityMods.Each(passable))
            {
                gift = mod;
                break;
            }
            if (gift == RarityMods.Mod.None) return;
            // Adds the gift to the heir's existing mods through StarWithModifier. The heir's new
            // tier is then read back to colour the arrival cue.
            RarityRoll.StarWithModifier(heir, RarityMods.On(heir) | gift);
            ItemRarity tier = CreatureStars.Tier(CreatureStars.Of(heir));
            Visual.InheritFrom(c, at);
            Visual.InheritTo(tier, heir.transform.position);
        }

        // A leader's death calms and frightens its followers.
        private static void Scatter(Character c, Vector3 at)
        {
            // Around is iterated directly here because nothing in this loop damages or spawns.
            foreach (Character other in Around(at, LeadReach))
            {
                if (other == null || other == c || other.IsDead() || other is Player || BaseAI.IsEnemy(c, other)) continue;
                MonsterAI ai = other.GetBaseAI() as MonsterAI;
                // Allies drop out of alert and receive the Fear status, looked up by the stable
                // hash of its name.
                if (ai != null) ai.SetAlerted(false);
                other.m_seman?.AddStatusEffect("Fear".GetStableHashCode(), true, 0, 0f, -1);
            }
        }

        private static readonly List<Character> near = new List<Character>();

        public static class Vfx
        {
            /// <summary>
            /// Resolves a list of prefab names to the first one the scene knows.
            /// </summary>
            public static GameObject Get(params string[] names)
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return null;
                // The cache key is the first name only; with no names at all it is the empty
                // string.
                string key = names.Length > 0 ? names[0] : "";
                GameObject cached;
                // A cached null also returns here, so a missing effect is not searched for again
                // until the cache is cleared.
                if (found.TryGetValue(key, out cached)) return cached;
                GameObject prefab = null;
                foreach (string name in names)
                {
                    prefab = scene.GetPrefab(name);
                    if (prefab != null) break;
                }
                // The missing-effect warning goes through LogOnce.
                if (prefab == null)
                    LogOnce.Say("[Редкость]", "в игре нет эффекта " + key, true);
                // Misses are cached too, so a missing effect is looked up once.
                found[key] = prefab;
                return prefab;
            }

            public static GameObject Play(Vector3 at, params string[] names)
            {
                GameObject prefab = Vfx.Get(names);
                if (prefab == null) return null;
                // Spawned locally through Fx.Local, not over the network; each client draws its
                // own copy from the cue it receives.
                GameObject born = Fx.Local(prefab, at, Quaternion.identity, null);
                // Every local effect is destroyed after 8 seconds, whatever the prefab's own
                // length.
                if (born != null) Object.Destroy(born, 8f);
                // ModGlow.Tone adjusts the spawned effect's glow as an ordinary effect about 1.5 m
                // across.
                ModGlow.Tone(born, at, GlowKind.Effect, 1.5f);
                return born;
            }

            // Scaled so its natural reach matches the requested one, within limits.
            public static GameObject Sized(Vector3 at, float reach, params string[] names)
            {
                GameObject prefab = Vfx.Get(names);
                if (prefab == null) return null;
                GameObject born = Fx.Local(prefab, at, Quaternion.identity, null);
                if (born == null) return null;
                Object.Destroy(born, 8f);
                // Scale is the requested reach divided by the effect's natural reach, kept between
                // 0.25 and 1.6. Reach 10 on a 7 m explosion gives about 1.43; reach 14 would give
                // 2 and is held at 1.6.
                Fit(born, Mathf.Clamp(reach / Natural(prefab), 0.25f, 1.6f));
                ModGlow.Tone(born, at, GlowKind.Area, reach);
                return born;
            }

            public static void Sound(Vector3 at, params string[] names)
            {
                // Sound prefabs are spawned like any other effect and cleaned up after 8 seconds.
                GameObject prefab = Vfx.Get(names);
                if (prefab == null) return;
                GameObject born = Fx.Local(prefab, at, Quaternion.identity, null);
                if (born != null) Object.Destroy(born, 8f);
            }

            // Parts that would wash over the screen when scaled up.
            internal static bool Floods(string name)
            {
                // Matches by case-insensitive substring, so any part name containing glow, flare,
                // flash, shockwave, distortion or sphere counts. A null name is treated as empty
                // and matches none.
                string lower = (name ?? "").ToLowerInvariant();
                foreach (string word in flooding)
                    if (lower.Contains(word)) return true;
                return false;
            }

            internal static float Natural(GameObject prefab)
            {
                float reach;
                // Looks up the name of the prefab actually found, which may be a fallback rather
                // than the first name asked for. Names outside the table go to AreaLook, or
                // default to 5 m.
                if (!natural.TryGetValue(prefab.name, out reach))
                    return AreaLook.Known(prefab.name)
                        ? AreaLook.Natural(prefab)
                        : 5f;
                return reach;
            }

            private static void Fit(GameObject born, float scale)
            {
                foreach (Light light in born.GetComponentsInChildren<Light>(true))
                    light.enabled = false;
                foreach (ParticleSystem system in born.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Flooding particle children are deactivated. The rest switch to Hierarchy
                    // scaling, so the root's localScale set below actually resizes them.
                    if (Floods(system.gameObject.name)) { system.gameObject.SetActive(false); continue; }
                    ParticleSystem.MainModule main = system.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // Flooding meshes are hidden rather than deactivated.
                foreach (MeshRenderer mesh in born.GetComponentsInChildren<MeshRenderer>(true))
                    if (Floods(mesh.gameObject.name)) mesh.enabled = false;
                // Applied last, after every child has been set to follow the hierarchy.
                born.transform.localScale = Vector3.one * scale;
            }

            public static GameObject Ride(Transform on, params string[] names)
            {
                GameObject prefab = Vfx.Get(names);
                if (prefab == null || on == null) return null;
                // Parented to the given transform so the effect follows it; a null transform
                // yields no effect.
                GameObject born = Fx.Local(prefab, on.position, Quaternion.identity, on);
                if (born != null) Object.Destroy(born, 8f);
                ModGlow.Tone(born, on.position, GlowKind.Effect, 1.5f);
                return born;
            }

            /// <summary>
            /// Prefab cache keyed by the first requested name, with misses stored as null. It is
            /// emptied when the scene is destroyed.
            /// </summary>
            private static readonly Dictionary<string, GameObject> found = new Dictionary<string, GameObject>();

            private static readonly string[] flooding = { "glow", "flare", "flash", "shockwave", "distortion", "sphere" };

            // Each effect's own reach in metres at scale 1.
            private static readonly Dictionary<string, float> natural = new Dictionary<string, float>
            {
                { "fx_dynamite_explosion", 7f },
                { "fx_siegebomb_explosion", 9f },
                { "fx_lavabomb_explosion", 6f },
                { "fx_fireball_staff_explosion", 4f },
                { "vfx_BombBlob_explode_lava", 4f },
                { "vfx_BombBlob_explode_frost", 4f },
                { "vfx_BombBlob_explode_poison", 4f },
                { "vfx_BombBlob_explode_poisonelite", 4f },
                { "oozebomb_explosion", 4f },
                { "fx_fenring_icenova", 5f },
                { "bomb_lastboss_ice_explosion", 6f },
                { "fx_goblinking_nova", 8f },
                { "vfx_GodExplosion", 10f },
                { "fx_DvergerMage_Nova_ring", 5f },
                { "fx_JotunWitch_LightningBolt_Explosion", 4f },
                { "fx_redlightning_burst", 4f },
                { "fx_chainlightning_hit", 1.5f },
                { "vfx_HitSparks", 1f },
                { "vfx_ghost_death", 1.5f },
                { "vfx_spawn_small", 1.5f },
                { "vfx_troll_groundslam", 4f },
                { "vfx_lox_groundslam", 5f },
                { "fx_eikthyr_stomp", 5f },
                { "fx_footstep_stone_land", 1f },
                { "fx_land", 1f }
            };

            // The lookup cache lives as long as the scene.
            [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
            private static class SceneEnd
            {
                /// <summary>
                /// Clears the cache when ZNetScene is destroyed, because the cached prefabs belong
                /// to that scene and a new scene must be searched afresh.
                /// </summary>
                private static void Postfix()
                {
                    found.Clear();
                }
            }
        }

        // Cues sent to every client over one routed RPC and drawn locally.
        internal static class Visual
        {
            /// <summary>
            /// Every cue is one string parameter on this single routed RPC. The payload holds kind,
            /// position, reach, life, rarity index, element index and send time, separated by
            /// semicolons.
            /// </summary>
            private const string Rpc = "PT_RarityVisual_v1";
            /// <summary>
            /// Kinds 1–12 are drawn here; any other kind up to Last is passed to RarityMods3.Draw.
            /// </summary>
            private const int Reek = 1;
            private const int Blink = 2;
            private const int Mirror = 3;
            private const int Rune = 4;
            private const int Warning = 5;
            private const int Burst = 6;
            private const int Pool = 7;
            private const int Split = 8;
            private const int ThreadFrom = 9;
            private const int ThreadTo = 10;
            private const int Gather = 11;
            private const int Charge = 12;
            /// <summary>
            /// Highest kind a receiver accepts.
            /// </summary>
            private const int Last = 30;
            /// <summary>
            /// Cues farther from the local player than this distance plus their reach are not
            /// drawn.
            /// </summary>
            private const float VisibleRange = 180f;

            /// <summary>
            /// The ZRoutedRpc the handler was registered on. A new instance, as in a new session,
            /// gets a fresh registration.
            /// </summary>
            private static ZRoutedRpc registeredOn;

            public static void Register()
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                // Cheap enough to call every frame, since it returns at once while the instance is
                // unchanged.
                if (rpc == null || rpc == registeredOn) return;
                rpc.Register<string>(Rpc, Receive);
                registeredOn = rpc;
                // Quotas belong to the previous instance's senders and are dropped along with it.
                quotas.Clear();
            }

            // At most 64 cues per sender per second.
            private static bool Allowed(long sender)
            {
                // Uses unscaled time, so pausing or time scaling does not stretch the window.
                float now = Time.unscaledTime;
                Quota quota;
                // A sender's window restarts one second after it opened. The 65th cue inside that
                // second is refused, and the first cue after the second is up opens a new window.
                if (!quotas.TryGetValue(sender, out quota) || now - quota.Since >= 1f)
                    quota = new Quota { Since = now, Count = 0 };
                if (quota.Count >= 64)
                {
                    quotas[sender] = quota;
                    return false;
                }
                quota.Count++;
                quotas[sender] = quota;
                return true;
            }

            private static string F(float value)
            {
                // Round-trip format in the invariant culture, so a decimal comma never breaks the
                // semicolon payload and the receiver parses back the same float.
                return value.ToString("R", CultureInfo.InvariantCulture);
            }

            private static void Send(int kind, Vector3 at, float reach, float life, ItemRarity rarity, Element element = Element.Physical)
            {
                // Makes sure the handler exists before the first send.
                Register();
                // Network time of sending, or 0 without a ZNet. Receivers use it to skip the part
                // of a timed telegraph that has already elapsed.
                double sent = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
                string payload = string.Join(";", new[]
                {
                    kind.ToString(CultureInfo.InvariantCulture), F(at.x), F(at.y), F(at.z), F(reach), F(life),
                    ((int)rarity).ToString(CultureInfo.InvariantCulture),
                    ((int)element).ToString(CultureInfo.InvariantCulture),
                    sent.ToString("R", CultureInfo.InvariantCulture)
                });
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc != null)
                {
                    // Sent with the routed RPC to target 0; parsing and drawing happen in Receive.
                    rpc.InvokeRoutedRPC(0L, Rpc, payload);
                    return;
                }
                // With no routed RPC instance, the cue is drawn only locally, starting from zero
                // elapsed time.
                Draw(kind, at, reach, life, rarity, element, 0f);
            }

            private static void Receive(long sender, string payload)
            {
                // The quota check comes first, so even malformed payloads count against their
                // sender.
                if (!Allowed(sender) || string.IsNullOrEmpty(payload)) return;
                string[] parts = payload.Split(';');
                int kind, rarityIndex;
                float x, y, z, reach, life;
                // Seven to nine fields are accepted, since element and send time are optional. Any
                // required field that fails to parse drops the cue.
                if (parts.Length < 7 || parts.Length > 9
                    || !int.TryParse(parts[0], out kind)
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                    || !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out reach)
                    || !float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out life)
                    || !int.TryParse(parts[6], out rarityIndex))
                    return;
                // Kind must lie in 1..Last, and the position must be finite, before anything is
                // spawned.
                if (kind < 1 || kind > Last || float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)
                    || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
                    return;
                Vector3 at = new Vector3(x, y, z);
                // Reach is held to 0.1–24 m and life to 0.1–30 s, whatever the sender asked for.
                reach = Mathf.Clamp(reach, 0.1f, 24f);
                life = Mathf.Clamp(life, 0.1f, 30f);
                Player local = Player.m_localPlayer;
                float range = VisibleRange + reach;
                // Compares squared distances to avoid a square root. Without a local player, the
                // distance check is skipped.
                if (local != null && (local.transform.position - at).sqrMagnitude > range * range) return;
                // An out-of-range rarity index falls back to 1.
                ItemRarity rarity = (ItemRarity)(rarityIndex >= 0 && rarityIndex < Rarity.All.Length ? rarityIndex : 1);
                Element element = Element.Physical;
                int elementIndex;
                // The element index must name one of the six Element values; otherwise the element
                // stays Physical.
                if (parts.Length >= 8 && int.TryParse(parts[7], out elementIndex) && elementIndex >= 0 && elementIndex <= 5)
                    element = (Element)elementIndex;
                float elapsed = 0f;
                double sent;
                // Elapsed time is now minus send time, held between 0 and life. A cue sent at
                // 100.0, received at 100.4, with life 1.5 gives 0.4, so the telegraph starts 0.4 s
                // in. A zero or missing send time means 0.
                if (parts.Length == 9 && ZNet.instance != null
                    && double.TryParse(parts[8], NumberStyles.Float, CultureInfo.InvariantCulture, out sent) && sent > 0d)
                    elapsed = Mathf.Clamp((float)(ZNet.instance.GetTimeSeconds() - sent), 0f, life);
                Draw(kind, at, reach, life, rarity, element, elapsed);
            }

            private static void Draw(int kind, Vector3 at, float reach, float life, ItemRarity rarity, Element element, float elapsed)
            {
                // Nothing is drawn while CreatureRarity is not working, or in a headless process.
                if (!CreatureRarity.Working || Env.Headless) return;
                // Most marks use the rarity colour; Burst uses the element tint instead.
                Color hue = CreatureRarity.Hue(rarity);
                switch (kind)
                {
                    case Reek:
                    {
                        GameObject cloud = Vfx.Play(at, PoisonFx, PoisonFx2);
                        // The reek cloud is shrunk to 65% of the prefab's size.
                        if (cloud != null) cloud.transform.localScale *= 0.65f;
                        break;
                    }
                    case Blink:
                        Mark.Put(at, reach, life, hue, GlowKind.Effect);
                        Vfx.Play(at, BlinkFx, BlinkFx2);
                        break;
                    case Mirror:
                    {
                        Mark.Put(at, reach, life, hue, GlowKind.Effect);
                        GameObject shield = Vfx.Play(at, ShieldFx, ShieldFx2);
                        // The shield is cut to the cue's life instead of the default 8 s.
                        if (shield != null) Object.Destroy(shield, life);
                        break;
                    }
                    case Rune:
                        // A GroundTelegraph windup is tried first, themed by casting Element to
                        // DangerTheme. Only when it returns null does a plain Mark ring stand in.
                        if (GroundTelegraph.Windup(at, reach, life, (DangerTheme)element, elapsed, GlowKind.Warn) == null)
                            Mark.Put(at, reach, life, hue, GlowKind.Warn);
                        Vfx.Play(at, RuneFx, RuneFx2);
                        break;
                    case Warning:
                        if (GroundTelegraph.Windup(at, reach, life, (DangerTheme)element, elapsed, GlowKind.Warn) == null)
                            Mark.Put(at, reach, life, hue, GlowKind.Warn);
                        break;
                    case Burst:
                        // The effect is scaled to the blast's reach, and the sound is chosen by
                        // element.
                        Vfx.Sized(at, reach, BurstFx(element));
                        Vfx.Sound(at, BurstSound(element));
                        // The short 0.35 s ring flash appears only when there is no shared
                        // GroundTelegraph.
                        if (GroundTelegraph.Shared == null)
                            Mark.Put(at, reach, 0.35f, Tint(element), GlowKind.Warn);
                        break;
                    case Pool:
                        // A pool shows a poison-themed zone for its whole life, or a ring if no
                        // zone is made.
                        if (GroundTelegraph.Zone(at, reach, life, DangerTheme.Poison, elapsed, GlowKind.Area) == null)
                            Mark.Put(at, reach, life, hue, GlowKind.Area);
                        Vfx.Play(at, PoisonFx, PoisonFx2);
                        break;
                    case Split:
                        Mark.Put(at, reach, life, hue, GlowKind.Effect);
                        Vfx.Play(at, SplatFx, SplatFx2);
                        break;
                    case ThreadFrom:
                        Vfx.Play(at, ThreadFx, ThreadFx2);
                        break;
                    case ThreadTo:
                        Mark.Put(at, reach, life, hue, GlowKind.Effect);
                        // ThreadTo plays the same effect pair as ThreadFrom, in swapped order.
                        Vfx.Play(at, ThreadFx2, ThreadFx);
                        break;
                    case Gather:
                    {
                        Mark.Put(at, reach, life, hue, GlowKind.Warn);
                        // Lifted 0.8 m and kept for the gather time plus 0.4 s, with a minimum of
                        // 1 s in all.
                        GameObject gathering = Vfx.Play(at + Vector3.up * 0.8f, GatherFx, GatherFx2);
                        if (gathering != null) Object.Destroy(gathering, Mathf.Max(life, 0.6f) + 0.4f);
                        break;
                    }
                    case Charge:
                        Mark.Put(at, reach, life, hue, GlowKind.Warn);
                        Vfx.Play(at, ChargeFx, ChargeFx2);
                        break;
                    default:
                        RarityMods3.Draw(kind, at, reach, life, element, elapsed);
                        break;
                }
            }

            public static void Cue(int kind, Vector3 at, float reach, float life, Element element = Element.Physical)
            {
                // General entry point for any cue kind, coloured as Magic rarity.
                Send(kind, at, reach, life, ItemRarity.Magic, element);
            }

            public static void Reeking(Character c)
            {
                // Placed half a metre above the creature's feet.
                Send(Reek, c.transform.position + Vector3.up * 0.5f, ReekReach, 1.5f, CreatureRarity.Of(c));
            }

            public static void BlinkAt(Character c, Vector3 at)
            {
                Send(Blink, at, 1.2f, 0.6f, CreatureRarity.Of(c));
            }

            public static void Gathering(Character c, float life)
            {
                Send(Gather, c.transform.position, 1.4f, life, CreatureRarity.Of(c));
            }

            public static void Charging(Character c)
            {
                Send(Charge, c.transform.position, 1.6f, 0.5f, CreatureRarity.Of(c));
            }

            public static void Mirrored(Character c, float life)
            {
                // Mirrored marks the whole reflect window; MirrorHit below is the short flash for
                // a single reflected hit.
                Send(Mirror, c.transform.position, 2f, life, CreatureRarity.Of(c));
            }

            public static void MirrorHit(Character c)
            {
                Send(Mirror, c.transform.position, 1.6f, 0.4f, CreatureRarity.Of(c));
            }

            public static void RuneAt(Character c, Vector3 at, float reach, float life, Element element)
            {
                Send(Rune, at, reach, life, CreatureRarity.Of(c), element);
            }

            public static void Warn(Character c, Vector3 at, float reach, float life, Element element)
            {
                Send(Warning, at, reach, life, CreatureRarity.Of(c), element);
            }

            public static void Explode(Vector3 at, float reach, Element element)
            {
                // Bursts always send Magic rarity, because their colour comes from the element.
                Send(Burst, at, reach, 0.8f, ItemRarity.Magic, element);
            }

            public static void PoisonPool(Character c, Vector3 at, float reach, float life)
            {
                Send(Pool, at, reach, life, CreatureRarity.Of(c));
            }

            public static void SplitAt(Vector3 at)
            {
                Send(Split, at, 1.2f, 0.8f, ItemRarity.Magic);
            }

            public static void InheritFrom(Character c, Vector3 at)
            {
                // InheritFrom marks the dead creature's spot in its own rarity; InheritTo marks
                // the heir in the tier it holds after the gift.
                Send(ThreadFrom, at, 1f, 1.2f, CreatureRarity.Of(c));
            }

            public static void InheritTo(ItemRarity rarity, Vector3 at)
            {
                Send(ThreadTo, at, 1.6f, 1.2f, rarity);
            }

            /// <summary>
            /// Per-sender cue counts for the one-second rate limit, reset on each new registration.
            /// </summary>
            private static readonly Dictionary<long, Quota> quotas = new Dictionary<long, Quota>();

            [HarmonyPatch(typeof(Game), "Start")]
            private static class WorldStart
            {
                private static void Postfix()
                {
                    // Registers the handler as soon as the game starts, so it exists before any
                    // habit sends a cue.
                    Register();
                }
            }

            private struct Quota
            {
                /// <summary>
                /// Start of the sender's current one-second window, and the number of cues counted
                /// in it.
                /// </summary>
                public float Since;
                public int Count;
            }
        }

        // A pulsing ring laid over the ground under a cue.
        public class Mark : MonoBehaviour
        {
            /// <summary>
            /// Each vertex sits this far above the sampled ground.
            /// </summary>
            private const float Lift = 0.08f;
            /// <summary>
            /// Band sets the edge band's width in metres in Profile and the pulse amplitude in
            /// Update.
            /// </summary>
            private const float Band = 0.35f;
            /// <summary>
            /// Smallest ring spacing, in metres.
            /// </summary>
            private const float Step = 0.75f;
            /// <summary>
            /// A vertex may rise or fall at most this far from the mark's own height.
            /// </summary>
            private const float Drop = 6f;

            /// <summary>
            /// Shader looked up once and shared by every mark.
            /// </summary>
            private static Shader shader;

            private float born;
            private float life;
            private float reach;
            private Color hue;
            private GlowKind glow;
            private MeshRenderer skin;
            private Material mine;
            private Mesh mesh;
            private GroundSurface surface;
            private bool surfaced;

            /// <summary>
            /// Creates a mark at a position; the mark destroys itself 0.1 s after its life ends.
            /// </summary>
            public static Mark Put(Vector3 at, float reach, float life, Color hue, GlowKind glow = GlowKind.Effect)
            {
                GameObject go = new GameObject("PT_RarityMark");
                go.transform.position = at;
                Mark mark = go.AddComponent<Mark>();
                mark.life = life;
                mark.reach = reach;
                mark.hue = hue;
                mark.born = Time.time;
                mark.glow = glow;
                mark.Build();
                Object.Destroy(go, life + 0.1f);
                return mark;
            }

            private float Under(Vector3 world)
            {
                if (!surfaced)
                {
                    // The ground is sampled once, lazily, around the mark's centre, and reused for
                    // every vertex.
                    surface = GroundSurface.At(transform.position);
                    surfaced = true;
                }
                float height = surface.Height(world);
                // A NaN height means no ground was found there, so the vertex stays at the mark's
                // own height.
                if (!float.IsNaN(height)) return height;
                return transform.position.y;
            }

            private Vector3 Sit(Vector3 flat)
            {
                // Rise is measured from the mark's centre. Ground 1 m below the centre gives a
                // local y of −1 + 0.08 = −0.92, and a 10 m drop is held at −6 before the lift.
                float rise = Under(transform.position + flat) - transform.position.y;
                return new Vector3(flat.x, Mathf.Clamp(rise, -Drop, Drop) + Lift, flat.z);
            }

            private void Build()
            {
                // Ring spacing is an eighth of the reach, kept within 0.75–2 m, and rings and
                // segments follow from it. For reach 4: spacing 0.75, rings ceil(5.33) = 6,
                // segments ceil(33.5) = 34, giving 1 + 6 × 34 = 205 vertices.
                float spacing = Mathf.Clamp(reach / 8f, Step, 2f);
                int rings = Mathf.Clamp(Mathf.CeilToInt(reach / spacing), 4, 16);
                int segments = Mathf.Clamp(Mathf.CeilToInt(6.2831855f * reach / spacing), 24, 96);
                Vector3[] vertices = new Vector3[1 + rings * segments];
                Vector2[] uv = new Vector2[vertices.Length];
                vertices[0] = Sit(Vector3.zero);
                // U runs from 0 at the centre to 1 at the outer ring, which is how the Profile
                // texture places its bright edge; V is fixed at 0.5.
                uv[0] = new Vector2(0f, 0.5f);
                for (int ring = 1; ring <= rings; ring++)
                {
                    float radius = reach * ring / rings;
                    for (int s = 0; s < segments; s++)
                    {
                        float angle = 6.2831855f * s / segments;
                        int index = 1 + (ring - 1) * segments + s;
                        vertices[index] = Sit(new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
                        uv[index] = new Vector2((float)ring / rings, 0.5f);
                    }
                }
                // A fan of one triangle per segment around the centre, then two triangles per
                // segment between each pair of neighbouring rings. For reach 4 that is 34 × 3 + 5
                // × 34 × 6 = 1122 indices.
                int[] triangles = new int[segments * 3 + (rings - 1) * segments * 6];
                int t = 0;
                for (int s = 0; s < segments; s++)
                {
                    triangles[t++] = 0;
                    triangles[t++] = 1 + s;
                    // The modulo closes each ring by joining its last segment back to its first.
                    triangles[t++] = 1 + (s + 1) % segments;
                }
                for (int ring = 1; ring < rings; ring++)
                {
                    for (int s = 0; s < segments; s++)
                    {
                        int inner = 1 + (ring - 1) * segments + s;
                        int innerNext = 1 + (ring - 1) * segments + (s + 1) % segments;
                        int outer = 1 + ring * segments + s;
                        int outerNext = 1 + ring * segments + (s + 1) % segments;
                        triangles[t++] = inner;
                        triangles[t++] = outer;
                        triangles[t++] = outerNext;
                        triangles[t++] = inner;
                        triangles[t++] = outerNext;
                        triangles[t++] = innerNext;
                    }
                }
                mesh = new Mesh { name = "PT_RarityMark" };
                mesh.vertices = vertices;
                mesh.uv = uv;
                mesh.triangles = triangles;
                mesh.RecalculateBounds();
                // Tries the listed shaders in order through GameShaders.Find.
                if (shader == null)
                    shader = GameShaders.Find(new[] { "Sprites/Default", "Legacy Shaders/Particles/Additive" });
                // Without any shader, the mark removes itself; Update then finds no material and
                // does nothing.
                if (shader == null)
                {
                    Object.Destroy(gameObject);
                    return;
                }
                GameObject ringObject = new GameObject("Ring");
                ringObject.transform.SetParent(transform, false);
                ringObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                skin = ringObject.AddComponent<MeshRenderer>();
                // Each mark owns its material, so its colour can pulse on its own. The texture is
                // shared from the profile cache.
                mine = new Material(shader) { name = "PT_RarityMark", renderQueue = 3005, mainTexture = Profile(reach) };
                skin.sharedMaterial = mine;
                skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                skin.receiveShadows = false;
            }

            // A bright band at the edge over a faint fill, one texture per quarter metre of reach.
            private static Texture2D Profile(float reach)
            {
                // Reach is rounded to the nearest quarter metre, within 1–200 quarters, so marks
                // of similar size share one texture; reach 2 gives key 8.
                int key = Mathf.Clamp(Mathf.RoundToInt(reach * 4f), 1, 200);
                Texture2D cached;
                // A cached texture that Unity has destroyed compares equal to null and is rebuilt.
                if (profiles.TryGetValue(key, out cached) && cached != null) return cached;
                float radius = key / 4f;
                // Band width as a fraction of the radius, kept within 0.03–0.45. At radius 2 it is
                // 0.35 / 2 = 0.175, so the band centres at u = 0.9125, spans ±0.0875, and ends
                // exactly at u = 1.
                float width = Mathf.Clamp(Band / Mathf.Max(radius, 0.2f), 0.03f, 0.45f);
                float centre = 1f - width * 0.5f;
                float half = width * 0.5f;
                Texture2D texture = new Texture2D(256, 1, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                texture.name = "PT_RarityRing";
                Color32[] pixels = new Color32[256];
                for (int i = 0; i < 256; i++)
                {
                    float u = (i + 0.5f) / 256f;
                    // Edge alpha peaks at the band centre and, divided by 0.45, is clipped to full
                    // over much of the band. Inside the band's inner edge, a faint fill of 0.14
                    // covers the disc.
                    float edge = Mathf.Clamp01((1f - Mathf.Abs(u - centre) / half) / 0.45f);
                    float fill = u < centre - half ? 0.14f : 0f;
                    pixels[i] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(edge + fill) * 255f));
                }
                texture.SetPixels32(pixels);
                texture.Apply(false);
                profiles[key] = texture;
                return texture;
            }

            private void Update()
            {
                // A mark vanishes as soon as the rarity system stops working.
                if (!CreatureRarity.Working)
                {
                    Object.Destroy(gameObject);
                    return;
                }
                if (mine == null) return;
                // Age runs from 0 to 1 over the life. Alpha fades from full to 30% while pulsing
                // at 9 rad/s between 0.3 and 1 of that level.
                float age = Mathf.Clamp01((Time.time - born) / Mathf.Max(0.01f, life));
                Color color = hue;
                color.a = (1f - age * 0.7f) * (0.65f + Band * Mathf.Sin(Time.time * 9f));
                mine.color = ModGlow.Blend(color, ModGlow.Of(transform.position, glow, reach, Band));
            }

            private void OnDestroy()
            {
                // Only the mark's own material and mesh are destroyed; profile textures and the
                // shader stay cached.
                if (mine != null) Object.Destroy(mine);
                if (mesh != null) Object.Destroy(mesh);
            }

            private static readonly Dictionary<int, Texture2D> profiles = new Dictionary<int, Texture2D>();
        }

        // Whom a creature's area effects may hurt.
        public struct Side
        {
            /// <summary>
            /// The creature the effect comes from; Unity compares it equal to null once that
            /// creature is destroyed.
            /// </summary>
            private Character from;
            /// <summary>
            /// Captured at creation, so Hurts still knows them after the source is gone.
            /// </summary>
            private bool tame;
            private bool peace;

            public static Side Of(Character c)
            {
                return new Side
                {
                    from = c,
                    tame = c != null && c.IsTamed(),
                    peace = c != null && (c.GetFaction() == Character.Faction.Dverger || c.GetFaction() == Character.Faction.Players)
                };
            }

            public bool Hurts(Character victim)
            {
                if (victim == null) return false;
                // While the source exists, hostility follows BaseAI.IsEnemy.
                if (from != null) return BaseAI.IsEnemy(from, victim);
                // Once the source is gone, non-players are always hurt. Players are hurt only if
                // the source was neither tamed nor of the Dverger or Players faction.
                return !(victim is Player) || (!tame && !peace);
            }
        }

        // Rotten: a poison pool that bites players once a second.
        public class Pool : MonoBehaviour
        {
            /// <summary>
            /// until is the absolute time the pool ends; next is when it may bite again. next
            /// starts at 0, so the first bite lands on the first Update.
            /// </summary>
            private float until;
            private float reach;
            private float bite;
            private float next;
            private Side side;

            public static void Leave(Character from, Vector3 at, float reach, float life, float share, Color hue)
            {
                GameObject go = new GameObject("PT_RarityPool");
                go.transform.position = at;
                Pool pool = go.AddComponent<Pool>();
                pool.reach = reach;
                // The bite is fixed when the pool is left, from the dying creature's AttackPower.
                pool.bite = AttackPower(from) * share;
                pool.until = Time.time + life;
                pool.side = Side.Of(from);
                Visual.PoisonPool(from, at, reach, life);
                // Destroyed slightly after its life, as a backstop to the time check in Update.
                Object.Destroy(go, life + 0.2f);
            }

            private void Update()
            {
                if (!CreatureRarity.Working || Time.time > until)
                {
                    Object.Destroy(gameObject);
                    return;
                }
                // Once a second, every player in reach that the side may hurt takes the bite as
                // poison, with no attacker.
                if (Time.time < next) return;
                next = Time.time + 1f;
                foreach (Character c in Around(transform.position, reach))
                {
                    if (c == null || c.IsDead() || !(c is Player) || !side.Hurts(c)) continue;
                    HitData hit = new HitData
                    {
                        m_damage = new HitData.DamageTypes { m_poison = bite },
                        m_point = c.transform.position,
                        m_dir = Vector3.up
                    };
                    c.Damage(hit);
                }
            }
        }

        // What a rare creature does while it lives.
        public class Habits : MonoBehaviour
        {
            /// <summary>
            /// The Character this habit drives, set by Ensure or found in Awake.
            /// </summary>
            private Character owner;
            /// <summary>
            /// Mods as last read, refreshed every half second or by RefreshNow.
            /// </summary>
            private RarityMods.Mod worn;
            private float nextLook;
            private float nextBlink;
            private float nextMirror;
            private float nextCarve;
            private float nextReek;
            private float nextReekFx;
            private float nextLead;
            private float nextCharge;
            /// <summary>
            /// Public so the damage prefix can tell whether a reflect window is open.
            /// </summary>
            public float MirrorUntil;
            /// <summary>
            /// When a gathering blink jumps; 0 means not gathering.
            /// </summary>
            private float blinkAt;
            private Character blinkTarget;
            /// <summary>
            /// End of the current rush; 0 means not rushing.
            /// </summary>
            private float chargeUntil;
            private Character partner;
            /// <summary>
            /// Cached layer mask for Solid; 0 means not yet built.
            /// </summary>
            private static int solid;

            /// <summary>
            /// Total and damage kinds of the last nonzero hit this creature landed, set by
            /// SawAttack.
            /// </summary>
            public float LastAttack { get; private set; }
            public HitData.DamageTypes LastMix { get; private set; }

            /// <summary>
            /// Static sets read by the MonsterAI and speed patches. A creature leaves them whenever
            /// its habit stops gathering or rushing, and when it is disabled or destroyed.
            /// </summary>
            internal static readonly HashSet<Character> Gathering = new HashSet<Character>();
            internal static readonly HashSet<Character> Rushing = new HashSet<Character>();
            /// <summary>
            /// Trigger names tried in this order when a blinker begins to gather.
            /// </summary>
            private static readonly string[] castTriggers = { "cast", "taunt", "attack_taunt" };
            /// <summary>
            /// For each animator controller, the first trigger found, or null when it has none;
            /// misses are cached too.
            /// </summary>
            private static readonly Dictionary<RuntimeAnimatorController, string> castOf = new Dictionary<RuntimeAnimatorController, string>();

            public static Habits Ensure(Character c)
            {
                if (c == null) return null;
                Habits habits = c.gameObject.GetComponent<Habits>();
                if (habits == null)
                {
                    // On an active object, AddComponent runs Awake at once, before owner is
                    // assigned, so Awake finds the Character itself; this assignment keeps the
                    // same creature.
                    habits = c.gameObject.AddComponent<Habits>();
                    habits.owner = c;
                }
                return habits;
            }

            public static Habits Of(Character c)
            {
                return c != null ? c.GetComponent<Habits>() : null;
            }

            private void Awake()
            {
                if (owner == null) owner = GetComponent<Character>();
            }

            public void SawAttack(HitData.DamageTypes damage)
            {
                float total = damage.GetTotalDamage();
                // Zero-damage hits are ignored, so the last real attack is kept.
                if (total <= 0f) return;
                LastAttack = total;
                LastMix = damage;
            }

            public void RefreshNow()
            {
                worn = RarityMods.On(owner);
                // Rereads mods immediately and postpones the periodic reread by half a second.
                nextLook = Time.time + 0.5f;
                // Losing every mod drops the Bound partner and closes any Mirror window. Losing
                // only Blink or Charger ends just that action.
                if (worn == RarityMods.Mod.None)
                {
                    partner = null;
                    MirrorUntil = 0f;
                }
                if ((worn & RarityMods.Mod.Blink) == 0) StopGathering();
                if ((worn & RarityMods.Mod.Charger) == 0) StopRush();
            }

            private void StopGathering()
            {
                blinkAt = 0f;
                blinkTarget = null;
                if (owner != null) Gathering.Remove(owner);
            }

            private void StopRush()
            {
                chargeUntil = 0f;
                if (owner != null) Rushing.Remove(owner);
            }

            private void OnDisable()
            {
                // Removing the creature from the static sets here keeps the AI and speed patches
                // from acting on a disabled creature.
                StopGathering();
                StopRush();
            }

            private void OnDestroy()
            {
                StopGathering();
                StopRush();
            }

            /// <summary>
            /// Read by the UpdateAI prefix so a gathering blinker keeps facing its target.
            /// </summary>
            internal Character GatherTarget { get { return blinkTarget; } }

            private void Update()
            {
                // Re-registers the cue handler if the session has changed.
                Visual.Register();
                if (owner == null || owner.IsDead())
                {
                    StopGathering();
                    StopRush();
                    return;
                }
                // Mods are polled every half second rather than every frame.
                if (Time.time >= nextLook)
                {
                    nextLook = Time.time + 0.5f;
                    worn = RarityMods.On(owner);
                }
                // Only the creature's owner runs its habits; other clients see only the cues.
                if (worn == RarityMods.Mod.None || !RarityMods2.Owner(owner))
                {
                    StopGathering();
                    StopRush();
                    return;
                }
                // The AI's current target, or null when the AI is not a MonsterAI.
                Character target = (owner.GetBaseAI() as MonsterAI)?.GetTargetCreature();
                Side side = Side.Of(owner);

                if ((worn & RarityMods.Mod.Reeking) != 0 && Time.time >= nextReek)
                {
                    nextReek = Time.time + 1f;
                    bool tamed = owner.IsTamed();
                    int bitten = 0;
                    // Iterates a copy, since each Damage call may re-enter code that uses the
                    // shared list.
                    foreach (Character c in Around(owner.transform.position, ReekReach).ToArray())
                    {
                        if (c == null || c == owner || c.IsDead() || !side.Hurts(c)) continue;
                        // A wild reeker hurts only players. A tamed one also hurts non-player
                        // creatures that its side may hurt, and is set as their attacker.
                        if (!(c is Player) && !tamed) continue;
                        HitData hit = new HitData
                        {
                            m_damage = new HitData.DamageTypes { m_poison = AttackPower(owner) * ReekShare },
                            m_point = c.transform.position,
                            m_dir = Vector3.up
                        };
                        if (tamed) hit.SetAttacker(owner);
                        c.Damage(hit);
                        bitten++;
                    }
                    // The cloud cue plays at most every 4 s, and for a tamed reeker only after it
                    // has bitten something.
                    if (Time.time >= nextReekFx && (!tamed || bitten > 0))
                    {
                        nextReekFx = Time.time + 4f;
                        Visual.Reeking(owner);
                    }
                }

                // Blink and Charger each run their own small state machine every frame.
                if ((worn & RarityMods.Mod.Blink) != 0) Blink(target);
                if ((worn & RarityMods.Mod.Charger) != 0) Rush(target);

                if ((worn & RarityMods.Mod.Mirror) != 0 && Time.time >= nextMirror)
                {
                    // RarityMods3.Cd turns the base interval into this creature's cooldown.
                    nextMirror = Time.time + RarityMods3.Cd(owner, MirrorEvery);
                    MirrorUntil = Time.time + MirrorHolds;
                    Visual.Mirrored(owner, MirrorHolds);
                }

                // Runecarver needs a visible player target within CarveRange that the creature's
                // side may hurt.
                if ((worn & RarityMods.Mod.Runecarver) != 0 && Time.time >= nextCarve && target is Player && side.Hurts(target)
                    && Vector3.Distance(owner.transform.position, target.transform.position) <= ModifierTuning.CarveRange.Value
                    && owner.GetBaseAI() != null && owner.GetBaseAI().CanSeeTarget(target))
                {
                    nextCarve = Time.time + RarityMods3.Cd(owner, CarveEvery);
                    // The rune is set where the player stands now, so moving away during
                    // CarveDelay avoids it.
                    Vector3 at = target.transform.position;
                    Element element = Carve.After(owner, at, CarveDelay, CarveShare, CarveReach);
                    Visual.RuneAt(owner, at, CarveReach, CarveDelay, element);
                }

                if ((worn & RarityMods.Mod.Leader) != 0 && Time.time >= nextLead)
                {
                    // Allies are blessed every 2 s and Led lasts 3 s, so haste holds while they
                    // stay near. It ends about 3 s after they leave or the leader stops renewing
                    // it.
                    nextLead = Time.time + 2f;
                    foreach (Character c in Around(owner.transform.position, LeadReach))
                    {
                        if (c == null || c == owner || c.IsDead() || c is Player || BaseAI.IsEnemy(owner, c)) continue;
                        Led.Bless(c);
                    }
                }

                // A partner is searched for only when there is none or it has died. The nearest
                // non-enemy, non-player within BoundReach wins, and starting best at BoundReach
                // excludes anything at exactly that distance.
                if ((worn & RarityMods.Mod.Bound) != 0 && (partner == null || partner.IsDead()))
                {
                    partner = null;
                    float best = BoundReach;
                    foreach (Character c in Around(owner.transform.position, BoundReach))
                    {
                        if (c == null || c == owner || c.IsDead() || c is Player || BaseAI.IsEnemy(owner, c)) continue;
                        float distance = Vector3.Distance(owner.transform.position, c.transform.position);
                        if (distance < best)
                        {
                            best = distance;
                            partner = c;
                        }
                    }
                }
            }

            // The living partner within reach, or null.
            public Character Thread()
            {
                // A partner that wanders out of reach is kept but not used until it comes back.
                if (partner == null || partner.IsDead()) return null;
                if (Vector3.Distance(owner.transform.position, partner.transform.position) > BoundReach) return null;
                return partner;
            }

            private void Blink(Character target)
            {
                // Gathering phase: a stagger, or a lost or dead target, cancels the blink, and the
                // cooldown already set still runs.
                if (blinkAt > 0f)
                {
                    if (owner.IsStaggering() || blinkTarget == null || blinkTarget.IsDead())
                    {
                        StopGathering();
                        return;
                    }
                    if (Time.time < blinkAt) return;
                    Character victim = blinkTarget;
                    // The gather ends before landing, so a failed landing still leaves the
                    // creature free to act.
                    StopGathering();
                    Vector3 landing;
                    // Landing is checked again at the moment of the jump, because the target can
                    // move during the cast; if there is no spot, there is no jump.
                    if (Landing(owner, victim, out landing)) Step(victim, landing);
                    return;
                }
                // Starting a blink needs the cooldown to be over and an enemy target.
                if (Time.time < nextBlink || target == null || !BaseAI.IsEnemy(owner, target)) return;
                float distance = Vector3.Distance(owner.transform.position, target.transform.position);
                if (distance <= BlinkNear || distance >= BlinkFar) return;
                Vector3 at;
                if (!Landing(owner, target, out at))
                {
                    // When no valid spot is found, the blink retries in 2 s instead of spending
                    // the full cooldown.
                    nextBlink = Time.time + 2f;
                    return;
                }
                nextBlink = Time.time + RarityMods3.Cd(owner, BlinkEvery);
                if (BlinkCast <= 0.01f)
                {
                    Step(target, at);
                    return;
                }
                // Otherwise the creature gathers: the UpdateAI prefix holds it still, while a cast
                // animation and the gather cue play.
                blinkAt = Time.time + BlinkCast;
                blinkTarget = target;
                Gathering.Add(owner);
                owner.GetBaseAI()?.StopMoving();
                Visual.Gathering(owner, BlinkCast);
                Animate(owner);
            }

            private void Step(Character target, Vector3 at)
            {
                // Cues at the old spot and at the new one bracket the jump.
                Visual.BlinkAt(owner, owner.transform.position);
                owner.transform.position = at;
                Vector3 facing = target.transform.position - at;
                facing.y = 0f;
                // Faces the target on the horizontal plane, unless the two positions nearly
                // coincide.
                if (facing.sqrMagnitude > 0.01f) owner.transform.rotation = Quaternion.LookRotation(facing);
                Rigidbody body = owner.GetComponent<Rigidbody>();
                if (body != null)
                {
                    // The Rigidbody's position and velocity are set too, so physics does not carry
                    // the old motion on.
                    body.position = at;
                    body.linearVelocity = Vector3.zero;
                }
                Visual.BlinkAt(owner, at);
            }

            // Plays the first cast-like trigger the creature's animator knows.
            internal static void Animate(Character c)
            {
                Animator animator = c.m_animator;
                ZSyncAnimation zanim = c.m_zanim;
                // Needs an animator with a controller, plus a ZSyncAnimation through which the
                // trigger is set.
                if (animator == null || zanim == null || animator.runtimeAnimatorController == null) return;
                RuntimeAnimatorController controller = animator.runtimeAnimatorController;
                string trigger;
                if (!castOf.TryGetValue(controller, out trigger))
                {
                    trigger = null;
                    // The outer loop runs over the candidates, so the first name in castTriggers
                    // that the animator has wins, whatever order its parameters are in.
                    foreach (string candidate in castTriggers)
                    {
                        foreach (AnimatorControllerParameter parameter in animator.parameters)
                        {
                            if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == candidate)
                            {
                                trigger = candidate;
                                break;
                            }
                        }
                        if (trigger != null) break;
                    }
                    castOf[controller] = trigger;
                }
                if (trigger != null) zanim.SetTrigger(trigger);
            }

            // A reachable spot behind or beside the target with a clear line to it.
            internal static bool Landing(Character c, Character target, out Vector3 at)
            {
                at = Vector3.zero;
                if (c == null || target == null) return false;
                Vector3 aim = target.transform.position;
                // No blinking into or out of interiors.
                if (Character.InInterior(c.transform.position) || Character.InInterior(aim)) return false;
                BaseAI ai = c.GetBaseAI();
                Pathfinding paths = Pathfinding.instance;
                if (ai == null || paths == null) return false;
                // Prefers the spot behind the target. If the target's facing flattens to nothing,
                // it uses the side toward the blinker, and failing that, world forward.
                Vector3 back = -target.transform.forward;
                back.y = 0f;
                if (back.sqrMagnitude < 0.01f) back = c.transform.position - aim;
                back.y = 0f;
                back = back.sqrMagnitude > 0.01f ? back.normalized : Vector3.forward;
                // side is perpendicular to back on the ground plane, giving five tries in order:
                // behind, the two rear diagonals, then both flanks.
                Vector3 side = Vector3.Cross(Vector3.up, back);
                Vector3[] directions = { back, (back + side * 0.7f).normalized, (back - side * 0.7f).normalized, side, -side };
                foreach (Vector3 direction in directions)
                {
                    // Each candidate spot is 1.6 m from the target.
                    Vector3 spot = aim + direction * 1.6f;
                    // A walker needs a navmesh point within 1.2 m, no more than 2 m above or below
                    // the target, and a path from there to the target; the point found replaces
                    // the spot.
                    if (c.IsFlying())
                    {
                        // A flyer only needs a clear 0.4 m sphere at 0.9 m up.
                        if (Physics.CheckSphere(spot + Vector3.up * 0.9f, 0.4f, Solid)) continue;
                    }
                    else if (!paths.FindValidPoint(out spot, spot, 1.2f, ai.m_pathAgentType)
                        || Mathf.Abs(spot.y - aim.y) > 2f
                        || !paths.HavePath(spot, aim, ai.m_pathAgentType))
                    {
                        continue;
                    }
                    // The line from the target's centre to the spot at 0.9 m up must be clear, so
                    // the blinker cannot land behind a wall.
                    if (!Physics.Linecast(target.GetCenterPoint(), spot + Vector3.up * 0.9f, Solid))
                    {
                        // The result is lifted 5 cm above the point found.
                        at = spot + Vector3.up * 0.05f;
                        return true;
                    }
                }
                return false;
            }

            private static int Solid
            {
                get
                {
                    // Built on first use and reused afterwards.
                    if (solid == 0)
                        solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker");
                    return solid;
                }
            }

            private void Rush(Character target)
            {
                if (chargeUntil > 0f)
                {
                    // A rush ends when the target is lost or dead, the creature begins an attack,
                    // the time runs out, or it is within 2 m. The cooldown counts from that end.
                    if (target == null || target.IsDead() || owner.InAttack() || Time.time >= chargeUntil
                        || Vector3.Distance(owner.transform.position, target.transform.position) <= 2f)
                    {
                        StopRush();
                        nextCharge = Time.time + RarityMods3.Cd(owner, ModifierTuning.ChargeEvery.Value);
                    }
                    return;
                }
                if (Time.time < nextCharge || target == null || target.IsDead() || owner.InAttack() || !BaseAI.IsEnemy(owner, target)) return;
                // A rush never starts while a blink is gathering.
                if (Gathering.Contains(owner)) return;
                // Only charges at targets at least ChargeFrom metres away.
                if (Vector3.Distance(owner.transform.position, target.transform.position) < ModifierTuning.ChargeFrom.Value) return;
                BaseAI ai = owner.GetBaseAI();
                if (ai == null || !ai.CanSeeTarget(target))
                {
                    // Without a sight line, the charge retries in 0.25 s.
                    nextCharge = Time.time + 0.25f;
                    return;
                }
                chargeUntil = Time.time + ModifierTuning.ChargeLongest.Value;
                // Membership in Rushing is what raises run and jog speed.
                Rushing.Add(owner);
                Visual.Charging(owner);
            }
        }

        // A gathering blinker stands still and faces its target.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class MonsterAI_UpdateAI_Gather
        {
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                // This early exit keeps the usual AI path cheap when nothing is gathering.
                if (Habits.Gathering.Count == 0) return true;
                Character c = __instance != null ? __instance.m_character : null;
                if (c == null || !Habits.Gathering.Contains(c)) return true;
                // Skips the original UpdateAI for a gatherer, so it only stops moving and turns
                // toward its target.
                __instance.StopMoving();
                Character target = Habits.Of(c)?.GatherTarget;
                if (target != null) __instance.LookAt(target.transform.position);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        private static class Character_RunSpeed_Charge
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                // Multiplies the run factor by ChargeHaste while rushing; the jog patch below does
                // the same for jogging.
                if (Habits.Rushing.Count > 0 && Habits.Rushing.Contains(__instance))
                    __result *= ModifierTuning.ChargeHaste.Value;
            }
        }

        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        private static class Character_JogSpeed_Charge
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                if (Habits.Rushing.Count > 0 && Habits.Rushing.Contains(__instance))
                    __result *= ModifierTuning.ChargeHaste.Value;
            }
        }

        // A delayed blast at a spot, in the element of the creature's attack.
        private class Carve : MonoBehaviour
        {
            private Vector3 at;
            private float when;
            private float reach;
            private HitData.DamageTypes damage;
            private Element element;
            private Side side;

            /// <summary>
            /// Stores damage and side now, so the blast still lands even if its source dies or is
            /// destroyed before it goes off.
            /// </summary>
            public static Element After(Character from, Vector3 at, float delay, float share, float reach)
            {
                GameObject go = new GameObject("PT_RarityCarve");
                Carve carve = go.AddComponent<Carve>();
                carve.at = at;
                carve.when = Time.time + delay;
                carve.reach = reach;
                // Damage is Share of the source's attack. Its element is read from that mix and
                // returned so the caller can send a matching cue.
                carve.damage = Share(from, share);
                carve.element = ElementOf(carve.damage);
                carve.side = Side.Of(from);
                // Backstop destroy, half a second after the blast time.
                Object.Destroy(go, delay + 0.5f);
                return carve.element;
            }

            private void Update()
            {
                if (!CreatureRarity.Working)
                {
                    Object.Destroy(gameObject);
                    return;
                }
                if (Time.time < when) return;
                // At blast time, the burst cue plays and the splash hits once, then the carve
                // removes itself.
                Visual.Explode(at, reach, element);
                Splash(at, reach, damage, side);
                Object.Destroy(gameObject);
            }
        }

        // A leader's haste on a follower, undone once it is no longer renewed.
        public class Led : MonoBehaviour
        {
            private float until;
            /// <summary>
            /// Speeds recorded before the first blessing. Renewals always scale these, so haste
            /// never compounds: a base run of 6 with LeadHaste 1.3 stays 7.8 however often it is
            /// renewed.
            /// </summary>
            private float baseRun;
            private float baseWalk;
            private float baseSpeed;
            private bool measured;

            public static void Bless(Character c)
            {
                // Reuses the follower's existing Led if present, and pushes its end 3 s ahead.
                Led led = c.gameObject.GetComponent<Led>() ?? c.gameObject.AddComponent<Led>();
                led.until = Time.time + 3f;
                led.Apply(c);
            }

            private void Apply(Character c)
            {
                if (!measured)
                {
                    measured = true;
                    baseSpeed = c.m_speed;
                    baseWalk = c.m_walkSpeed;
                    baseRun = c.m_runSpeed;
                }
                c.m_speed = baseSpeed * LeadHaste;
                c.m_walkSpeed = baseWalk * LeadHaste;
                c.m_runSpeed = baseRun * LeadHaste;
            }

            private void Update()
            {
                // Expires when not renewed, or when the rarity system stops; it then restores the
                // recorded speeds and removes only this component.
                if (CreatureRarity.Working && Time.time < until) return;
                Character c = GetComponent<Character>();
                if (c != null && measured)
                {
                    c.m_speed = baseSpeed;
                    c.m_walkSpeed = baseWalk;
                    c.m_runSpeed = baseRun;
                }
                Object.Destroy(this);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Wave2
        {
            [HarmonyPriority(Priority.VeryLow)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Runs only on the victim's owner and only while IncomingHit.Avoided is false.
                // Very low priority makes it run after higher-priority prefixes.
                if (__instance == null || hit == null || !Owner(__instance) || IncomingHit.Avoided) return;
                Character attacker = hit.GetAttacker();
                // Non-player attackers get a Habits component and remember this hit, so their
                // AttackPower and Share follow what they really deal.
                if (attacker != null && !(attacker is Player))
                    Habits.Ensure(attacker)?.SawAttack(hit.m_damage);
                // Headsman multiplies the hit once the victim's health fraction is at or below
                // HeadsmanBelow. Max health is floored at 1 in the division.
                if (attacker != null && RarityMods.Has(attacker, RarityMods.Mod.Headsman)
                    && __instance.GetHealth() / Mathf.Max(1f, __instance.GetMaxHealth()) <= HeadsmanBelow)
                    hit.m_damage.Modify(HeadsmanBlow);
                // Everything below requires the victim itself to carry mods.
                RarityMods.Mod mods = RarityMods.On(__instance);
                if (mods == RarityMods.Mod.None) return;

                if ((mods & RarityMods.Mod.Mirror) != 0 && attacker != null)
                {
                    Habits habits = Habits.Of(__instance);
                    // Only ranged hits that land while the window is open are reflected.
                    if (habits != null && Time.time < habits.MirrorUntil && hit.m_ranged)
                    {
                        // The reflected hit carries MirrorShare of the incoming damage, lands at
                        // the attacker's position and names no attacker. The incoming hit is not
                        // reduced here.
                        HitData back = new HitData { m_damage = hit.m_damage, m_point = attacker.transform.position, m_dir = Vector3.up };
                        back.m_damage.Modify(MirrorShare);
                        LastMirror = back;
                        attacker.Damage(back);
                        Visual.MirrorHit(__instance);
                    }
                }

                // A hit already passed along a thread, or one arriving while a pass is in
                // progress, is not passed again, so two bound partners cannot bounce a hit back
                // and forth.
                if ((mods & RarityMods.Mod.Bound) != 0 && !threading && hit.m_hitType != Threaded)
                {
                    Character partner = Habits.Of(__instance)?.Thread();
                    if (partner != null)
                    {
                        HitData passed = new HitData { m_damage = hit.m_damage, m_point = partner.transform.position, m_dir = Vector3.up };
                        passed.m_damage.Modify(BoundShare);
                        // The passed hit keeps the original attacker.
                        if (attacker != null) passed.SetAttacker(attacker);
                        passed.m_hitType = Threaded;
                        // The original hit keeps what the partner does not take. With a
                        // share of 0.5 and a 40-point hit, 20 goes to the partner and 20 stays
                        // here, so the two parts add up to the whole hit.
                        hit.m_damage.Modify(1f - BoundShare);
                        // The flag covers the synchronous part of partner.Damage and is cleared in
                        // finally, even if that call throws.
                        threading = true;
                        try
                        {
                            partner.Damage(passed);
                        }
                        finally
                        {
                            threading = false;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_Wave2
        {
            private static void Prefix(Character __instance)
            {
                try
                {
                    // Runs before death, for non-players only. Exceptions are caught and reported,
                    // so the death itself still goes ahead.
                    if (__instance == null || __instance is Player) return;
                    RarityMods.Mod mods = RarityMods.On(__instance);
                    // Death effects fire only on the owner, and never for tamed creatures.
                    if (mods == RarityMods.Mod.None || !Owner(__instance)) return;
                    if (__instance.IsTamed()) return;
                    Vector3 at = __instance.transform.position;
                    Color hue = Hue(__instance);
                    if ((mods & RarityMods.Mod.Blast) != 0)
                    {
                        // The blast waits BlastDelay seconds while a warning telegraph of the same
                        // reach and element shows where it will land.
                        Element element = Carve.After(__instance, at, BlastDelay, BlastShare, BlastReach);
                        Visual.Warn(__instance, at, BlastReach, BlastDelay, element);
                    }
                    if ((mods & RarityMods.Mod.Rotten) != 0)
                        Pool.Leave(__instance, at, PoolReach, PoolLife, PoolShare, hue);
                    // Halves never split again.
                    if ((mods & RarityMods.Mod.Splitting) != 0 && !IsHalf(__instance))
                        Split(__instance, at);
                    if ((mods & RarityMods.Mod.Heir) != 0)
                        Inherit(__instance, at);
                    if ((mods & RarityMods.Mod.Leader) != 0)
                        Scatter(__instance, at);
                }
                catch (System.Exception e)
                {
                    Guard.Report("смерть: Character_OnDeath_Wave2", e);
                }
            }
        }

        // Halves drop nothing.
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class CharacterDrop_GenerateDropList_Half
        {
            /// <summary>
            /// Last priority, so the list is cleared after every other postfix has added to it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                if (__result != null && __instance != null && IsHalf(__instance.m_character))
                    __result.Clear();
            }
        }
    }
}
