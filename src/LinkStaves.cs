/*
 * Adds two beam staves as items and keeps a held beam that links the local player to one eligible
 * ally. Templates are cloned from existing staves under a hidden shelf, with a looping attack
 * taken from the ice-shards staff, and are registered with recipes whenever the object database or
 * scene wakes. Each fixed update for the local player, Run pays eitr upkeep, re-aims on a 0.1 s
 * timer to choose or drop the held target, and draws the beam, broadcasting it to other peers by
 * routed RPC. The static fields are the shared state between Run, the attack-start gate and the
 * drawing code.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class LinkStaves
    {
        public const string Wood = "pov_staff_link_wood";
        public const string Runic = "pov_staff_link_runic";

        static Transform shelf;
        static GameObject wood, runic;
        /// <summary>
        /// Shallow copy of SharedData, so Make can edit the clone without touching the source
        /// staff; nested arrays are still shared, which is why icons are cloned separately.
        /// </summary>
        static readonly System.Reflection.MethodInfo copy = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Reused buffer for the sphere cast; no more than 32 hits are looked at per aim pass.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// Filled on the first Run; a zero charMask means the masks are not computed yet.
        /// </summary>
        static int charMask, solidMask;
        /// <summary>
        /// Throttles compared with Time.time: hints every 3 s, logs every 1 s, aim and send every
        /// 0.1 s.
        /// </summary>
        static float nextHint, nextLog, nextAim, nextSend;
        /// <summary>
        /// lockedOut is set when eitr runs out and is cleared only once the attack button is
        /// released, so holding the button never restarts the beam.
        /// </summary>
        static bool channel, lockedOut;
        /// <summary>
        /// Time the attack was last seen running; Run keeps the channel for 0.4 s after that,
        /// bridging gaps between looping attack cycles.
        /// </summary>
        static float lastOn;
        static Character held;
        static Vector3 lastEnd;
        /// <summary>
        /// Per sender id, the Time.time its beam was last shown; BeamFrom counts a sender as active
        /// for 0.3 s after that.
        /// </summary>
        static readonly Dictionary<long, float> beamSeen = new Dictionary<long, float>();

        public static bool Is(ItemDrop.ItemData item)
        {
            string n = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return n == Wood || n == Runic;
        }

        static bool Runed(ItemDrop.ItemData item) => item?.m_dropPrefab != null && item.m_dropPrefab.name == Runic;

        /// <summary>
        /// Base range plus a per-quality step above quality 1, scaled by one plus the range bonus
        /// clamped at zero; quality 3 with a 0.2 bonus gives (base + 2 × step) × 1.2, while a bonus
        /// of -1.5 gives 0.
        /// </summary>
        public static float Range(ItemDrop.ItemData item, StatSet s) =>
            (Tunables.Of(Runed(item) ? "link.runic-range" : "link.wood-range")
             + Tunables.Of("link.range-per-quality") * Mathf.Max(0, (item?.m_quality ?? 1) - 1))
            * Mathf.Max(0f, 1f + (s?.Get(Stat.LinkRangePct) ?? 0f));

        /// <summary>
        /// The radius grows with the square root so the swept area grows linearly with the bonus: a
        /// bonus of 3 gives twice the radius.
        /// </summary>
        public static float Contact(StatSet s) =>
            Tunables.Of("link.contact-radius") * Mathf.Sqrt(Mathf.Max(0f, 1f + (s?.Get(Stat.LinkAimAreaPct) ?? 0f)));

        static float Upkeep(ItemDrop.ItemData item) =>
            Tunables.Of(Runed(item) ? "link.runic-upkeep" : "link.wood-upkeep");

        /// <summary>
        /// The holder is inactive and survives scene loads, so clones parented to it stay inactive
        /// in the hierarchy even after SetActive(true).
        /// </summary>
        static Transform Shelf()
        {
            if (shelf != null) return shelf;
            var o = new GameObject("PT_LinkStaves_Templates");
            o.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(o);
            return shelf = o.transform;
        }

        /// <summary>
        /// The object database is tried first, then the scene; either may be missing and the result
        /// may be null.
        /// </summary>
        static GameObject Find(ObjectDB db, ZNetScene scene, string id) =>
            db?.GetItemPrefab(id) ?? (GameObject)(scene?.GetPrefab(id));

        /// <summary>
        /// Called from three hooks in any order; templates are built once, but Content registration
        /// runs on every call and recipes are added whenever a database is present.
        /// </summary>
        static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                if (wood == null || runic == null)
                {
                    var ice = Find(db, scene, "StaffIceShards")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
                    var green = Find(db, scene, "StaffGreenRoots");
                    var shield = Find(db, scene, "StaffShield");
                    // A missing source prefab or a non-looping ice attack leaves both templates
                    // unbuilt; the next hook retries.
                    if (ice == null || !ice.m_loopingAttack || green == null || shield == null) return;
                    wood = Make(green, Wood, "Staff of Bonds", ice, "Hold the attack to channel a beam. Touching an ally links you: "
                        + "what your links carry passes between you while the beam holds. Costs eitr while channelling; never harms anyone.");
                    runic = Make(shield, Runic, "Runic Staff of Bonds", ice, "A reinforced staff of bonds: a longer beam and a cheaper channel. "
                        + "Hold the attack to link an ally you touch with the beam.");
                    WeaponAffixes.Register(Wood, WeaponKind.BloodMagic);
                    WeaponAffixes.Register(Runic, WeaponKind.BloodMagic);
                }
                Content.Item(wood);
                Content.Item(runic);
                if (db == null) return;
                // The runic staff prefers the mage table; with no mage table it falls back to
                // workbench level 4 and different materials.
                var wb = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
                var mt = scene?.GetPrefab("piece_magetable")?.GetComponent<CraftingStation>();
                if (wb != null) Recipe(db, wood, wb, 2, new[] { "Wood", "GreydwarfEye", "Resin" }, new[] { 12, 4, 6 }, new[] { 4, 2, 2 });
                if (mt != null) Recipe(db, runic, mt, 1, new[] { "YggdrasilWood", "Eitr", "BlackCore" }, new[] { 10, 6, 1 }, new[] { 5, 3, 0 });
                else if (wb != null) Recipe(db, runic, wb, 4, new[] { "ElderBark", "Iron", "Thunderstone" }, new[] { 10, 4, 1 }, new[] { 5, 2, 0 });
            }
            catch (Exception e) { Plugin.Log?.LogError("Link staves registration: " + e); }
        }

        /// <summary>
        /// Clones the source under the shelf and turns it into a damage-free link staff whose
        /// primary attack is a stripped copy of the looping attack.
        /// </summary>
        static GameObject Make(GameObject source, string id, string name, Attack looping, string description)
        {
            var o = UnityEngine.Object.Instantiate(source, Shelf());
            o.SetActive(false);
            o.name = id;
            var drop = o.GetComponent<ItemDrop>();
            // Both the item data and its shared data are copied; without this the edits below
            // would change the original staff for every player.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // Points the item at its own clone so Is recognises it by prefab name.
            drop.m_itemData.m_dropPrefab = o;
            var s = drop.m_itemData.m_shared;
            s.m_icons = (Sprite[])s.m_icons.Clone();
            var icon = PassiveTree.UI.UiKit.IconByKey("v2:link");
            if (icon != null) s.m_icons = new[] { icon };
            s.m_name = L.Id("item." + id + ".name", name);
            s.m_description = L.Id("item." + id + ".description", description);
            s.m_skillType = Skills.SkillType.BloodMagic;
            // Zeroes base and per-level damage so the staff cannot harm anything.
            s.m_damages = s.m_damagesPerLevel = default;
            s.m_maxQuality = 4;
            s.m_maxDurability = 100f;
            s.m_durabilityPerLevel = 50f;
            s.m_useDurability = true;
            s.m_weight = 2f;
            s.m_consumeStatusEffect = null;
            s.m_attackStatusEffect = null;
            s.m_equipStatusEffect = null;
            s.m_spawnOnHit = null;
            s.m_spawnOnHitTerrain = null;
            s.m_ammoType = "";
            var a = looping.Clone();
            a.m_attackProjectile = null;
            a.m_projectiles = 1;
            a.m_projectileBursts = 1;
            a.m_perBurstResourceUsage = false;
            // Eitr per attack tick is the per-second upkeep times the tick length; the continuous
            // drain is charged separately in Run.
            a.m_attackEitr = Upkeep(drop.m_itemData) * Tunables.Of("link.tick");
            a.m_attackStamina = 0f;
            a.m_attackHealth = 0f;
            a.m_attackUseAdrenaline = 0f;
            a.m_spawnOnTrigger = null;
            a.m_destroyPreviousProjectile = false;
            a.m_hitFriendly = false;
            a.m_attackStartNoise = 2f;
            a.m_attackHitNoise = 0f;
            s.m_attack = a;
            // An empty Attack in place of the source staff's secondary attack.
            s.m_secondaryAttack = new Attack();
            drop.m_itemData.m_durability = s.m_maxDurability;
            o.SetActive(true);
            return o;
        }

        sealed class LinkRequirement : Piece.Requirement { }

        /// <summary>
        /// Adds nothing if a recipe for the item already exists, and drops the whole recipe if any
        /// material id is unknown; the three arrays are read by the same index.
        /// </summary>
        static void Recipe(ObjectDB db, GameObject item, CraftingStation station, int level, string[] ids, int[] amounts, int[] upgrades)
        {
            foreach (var r in db.m_recipes)
                if (r.m_item == item.GetComponent<ItemDrop>()) return;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = item.name + "_Recipe";
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = level;
            var resources = new Piece.Requirement[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                var prefab = db.GetItemPrefab(ids[i])?.GetComponent<ItemDrop>();
                if (prefab == null) return;
                resources[i] = new LinkRequirement { m_resItem = prefab, m_amount = amounts[i], m_amountPerLevel = upgrades[i] };
            }
            recipe.m_resources = resources;
            Content.Recipe(recipe);
        }

        public static bool Channeling => channel;

        /// <summary>
        /// Null whenever no channel is running, even if a target is still remembered.
        /// </summary>
        public static Character Held => channel ? held : null;

        /// <summary>
        /// Only checks that the attack's weapon is a link staff, not that a channel is running.
        /// </summary>
        public static bool IsChanneling(Attack a) => a != null && Is(a.m_weapon);

        static bool AttackHeld() => ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");

        static void EndChannel()
        {
            channel = false;
            held = null;
        }

        /// <summary>
        /// Ordering matters: release clears the lockout, then the wanted test, then upkeep is
        /// charged before any aiming, so the channel stops on the same step eitr runs short.
        /// </summary>
        static void Run(Player me, float dt)
        {
            if (lockedOut && !AttackHeld()) lockedOut = false;
            var a = me.m_currentAttack;
            // Example: button held with a link staff between two looping cycles; InAttack is false
            // but under 0.4 s has passed since lastOn, so the channel stays.
            bool wanted = !me.IsDead() && a != null && Is(a.m_weapon) && AttackHeld() && !lockedOut && (me.InAttack() || Time.time - lastOn < 0.4f);
            if (!wanted)
            {
                if (channel) EndChannel();
                return;
            }
            if (me.InAttack()) lastOn = Time.time;
            var item = a.m_weapon;
            var s = Progress.Current?.Stats;
            float upkeep = Upkeep(item) * dt;
            // Skill cuts upkeep by up to a third: skill factor 0.5 leaves 83.5% of the cost.
            upkeep -= upkeep * 0.33f * me.GetSkillFactor(Skills.SkillType.BloodMagic);
            // On running dry the attack is stopped and the lockout set, so Gate refuses new
            // attacks until the button is released.
            if (!me.HaveEitr(upkeep))
            {
                me.Message(MessageHud.MessageType.TopLeft, L.Id("ui.link.no-eitr", "Not enough eitr to hold the link"));
                Hud.instance?.EitrBarEmptyFlash();
                a.Stop();
                lockedOut = true;
                EndChannel();
                return;
            }
            me.UseEitr(upkeep);
            Link.Count("asc.warden.link");
            channel = true;
            if (charMask == 0)
            {
                charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
                solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
            var origin = a.GetAttackOrigin();
            var eye = me.GetEyePoint();
            var dir = me.GetAimDir(eye);
            // Starts the beam at the attack origin only when it sits more than 0.8 m above the
            // player's feet, otherwise at a point just in front of the chest.
            var from = origin != null && origin.position.y > me.transform.position.y + 0.8f
                ? origin.position : me.GetCenterPoint() + me.transform.forward * 0.45f + Vector3.up * 0.25f;
            float reach = Range(item, s);
            if (Time.time >= nextAim)
            {
                nextAim = Time.time + 0.1f;
                // The wall distance caps the sphere cast, so characters behind solid geometry are
                // never picked.
                float wall = Physics.Raycast(eye, dir, out var wallHit, reach, solidMask, QueryTriggerInteraction.Ignore)
                    ? wallHit.distance : reach;
                lastEnd = eye + dir * wall;
                int n = Physics.SphereCastNonAlloc(eye, Contact(s), dir, hits, wall, charMask, QueryTriggerInteraction.Ignore);
                Character best = null;
                float bestDist = float.MaxValue;
                bool log = Time.time >= nextLog;
                if (log) nextLog = Time.time + 1f;
                var noted = log ? new System.Text.StringBuilder() : null;
                for (int i = 0; i < n; i++)
                {
                    var c = hits[i].collider != null ? hits[i].collider.GetComponentInParent<Character>() : null;
                    if (c == null || c == me) continue;
                    if (log) noted.Append(c.m_name).Append(Companions.IsMine(c) ? " mine" : "").Append(AllyLinks.Eligible(me, c) ? " eligible" : " NOT eligible").Append("; ");
                    // Ineligible characters may prompt a hint and are never chosen.
                    if (!AllyLinks.Eligible(me, c)) { Hint(me, c); continue; }
                    // The nearest hit wins, but only with a clear line from the eye to its centre.
                    if (hits[i].distance < bestDist && !Physics.Linecast(eye, c.GetCenterPoint(), solidMask, QueryTriggerInteraction.Ignore))
                    {
                        bestDist = hits[i].distance;
                        best = c;
                    }
                }
                // With no new candidate the old target is kept, but it must still pass the hold
                // checks below.
                if (best != null && best != held) held = best;
                // Dropped when dead, no longer eligible, farther from the beam start than reach ×
                // hold-range, or more than hold-angle degrees off the aim.
                if (held != null && (held.IsDead() || !AllyLinks.Eligible(me, held)
                    || Vector3.Distance(from, held.GetCenterPoint()) > reach * Tunables.Of("link.hold-range")
                    || Vector3.Angle(dir, held.GetCenterPoint() - eye) > Tunables.Of("link.hold-angle")))
                    held = null;
                // Contact is reported on each aim pass, so about ten times a second while a target
                // is held.
                if (held != null) AllyLinks.Contact(me, held);
                if (log) Plugin.Log?.LogInfo($"[Link] channel: range {reach:0.#} wall {wall:0.#}; {noted}held {(held != null ? held.m_name : "none")}, bonds {AllyLinks.Count}");
            }
            if (held == null) return;
            var end = held.GetCenterPoint();
            // The bend sits along the aim at 55% of the target distance, capped at half the reach:
            // a target 10 m away with reach 30 puts it 5.5 m out.
            var bend = from + dir * Mathf.Min(Vector3.Distance(from, end) * 0.55f, reach * 0.5f);
            // Drawn locally every step with a short 0.12 s life, so it vanishes almost at once
            // when the channel ends.
            Show(me.GetZDOID().UserID, from, end, bend, 2, 0.12f);
            if (Time.time >= nextSend)
            {
                nextSend = Time.time + 0.1f;
                SendBeam(from, end, bend, Runed(item), true);
            }
        }

        /// <summary>
        /// Only tamed non-player characters prompt a hint, at most once every 3 s; the text depends
        /// on whether the character is the player's companion.
        /// </summary>
        static void Hint(Player me, Character c)
        {
            if (c is Player || !c.IsTamed() || Time.time < nextHint) return;
            nextHint = Time.time + 3f;
            string why = Companions.IsMine(c)
                ? L.Id("ui.link.companion-needs-mastery", "Linking your companion needs the Companion Link mastery")
                : L.Id("ui.link.not-companion", "Only your companion can be linked: name it with the Leader's Horn first");
            me.Message(MessageHud.MessageType.TopLeft, why);
        }

        const string Rpc = "PT_LinkBeam2";
        static ZRoutedRpc registered;

        public static bool BeamFrom(long peer) => beamSeen.TryGetValue(peer, out var t) && Time.time - t < 0.3f;

        /// <summary>
        /// Registers once per routed-RPC instance; Hook clears the record on Game.Start so a new
        /// session registers again, and SendBeam and player spawn both call this.
        /// </summary>
        static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<Vector3, Vector3, Vector3, int>(Rpc, (sender, from, to, bend, flags) =>
            {
                // The sender's own broadcast is ignored, since it already draws the beam locally.
                if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id) return;
                // Remote beams live 0.25 s, longer than the 0.1 s send interval, so a steady
                // stream looks continuous.
                Show(sender, from, to, bend, flags, 0.25f);
            });
            registered = ZRoutedRpc.instance;
        }

        static void SendBeam(Vector3 from, Vector3 to, Vector3 bend, bool runed, bool touched)
        {
            Register();
            // Bit 1 marks the runic staff, bit 2 a touched target; Show passes the flags on
            // without reading them.
            int f = (runed ? 1 : 0) | (touched ? 2 : 0);
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, Rpc, from, to, bend, f);
        }

        static void Show(long sender, Vector3 from, Vector3 to, Vector3 bend, int flags, float seconds)
        {
            if (Env.Headless) return;
            beamSeen[sender] = Time.time;
            // Each sender draws in slot 900 plus its id modulo 97, a range of 900 to 996, so two
            // senders can share a slot.
            BondFx.Draw(900 + (int)((ulong)sender % 97ul), from, to, BondFx.LinkColour, 1f, seconds, bend);
            BeamSound.Keep(sender, from, seconds);
        }

        /// <summary>
        /// Each of these hooks runs Ensure; Ensure skips whatever is already in place.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class DB_Awake { static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static class DB_Copy { static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Scene_Awake { static void Postfix(ZNetScene __instance) => Ensure(ObjectDB.instance, __instance); }

        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        static class Channel
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try { Run(__instance, Time.fixedDeltaTime); }
                catch (Exception e) { Guard.Report("посох связи", e); }
            }
        }

        /// <summary>
        /// Skips the projectile trigger for link staves, so the looping attack spawns nothing and
        /// only drains eitr.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
        static class Tick { [HarmonyPriority(Priority.First)] static bool Prefix(Attack __instance) => !Is(__instance?.m_weapon); }

        /// <summary>
        /// For the local player's primary attack with a link staff, requires a quarter second of
        /// base upkeep and no lockout; otherwise the attack is refused, with the message shown only
        /// on entering the lockout.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class Gate
        {
            static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || secondaryAttack || !Is(__instance.GetCurrentWeapon())) return true;
                var me = (Player)__instance;
                if (!lockedOut && me.HaveEitr(Upkeep(__instance.GetCurrentWeapon()) * 0.25f)) return true;
                if (!lockedOut)
                {
                    me.Message(MessageHud.MessageType.TopLeft, L.Id("ui.link.no-eitr", "Not enough eitr to hold the link"));
                    Hud.instance?.EitrBarEmptyFlash();
                    lockedOut = true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static class Hook { static void Postfix() => registered = null; }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class HookSpawn { static void Postfix() => Register(); }
    }
}
