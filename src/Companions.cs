/*
 * Lets a player stamp one tamed creature with their player id in its ZDO and command it with a
 * crafted horn. The player's character keeps only a pointer to that creature in its custom data,
 * under a key per world, and the pointer is trusted only while the creature still carries the
 * stamp. Horn inputs, designation and release all go out as one routed message to the peer that
 * owns the creature's ZDO. That peer checks the stamp and writes the command, position and target
 * into the ZDO. A Brain component on the owning client reads those values every half second and
 * steers the creature's MonsterAI, while a second message reports designation results back to the
 * requesting client, which then stores the pointer.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static class Companions
    {
        /// <summary>
        /// Prefab name given to the cloned horn; IsWhistle recognises any item whose drop prefab
        /// carries this exact name.
        /// </summary>
        public const string Whistle = "pov_companion_whistle";

        /// <summary>
        /// ZDO keys on the creature, seen by every peer: the owner stamp (a player id, 0 meaning no
        /// owner), display name, command (Cmd stored as int), command position and target ZDOID.
        /// </summary>
        private const string OwnerKey = "pt.comp.owner";
        private const string NameKey = "pt.comp.name";
        private const string CmdKey = "pt.comp.cmd";
        private const string PosKey = "pt.comp.pos";
        private const string TargetKey = "pt.comp.target";
        /// <summary>
        /// Older player custom-data key; Saved still reads it for migration, and Revived and Done
        /// delete it once the per-world key is written.
        /// </summary>
        private const string SaveKey = "pt.companion";

        /// <summary>
        /// Handle to the protected object.MemberwiseClone; Ensure invokes it to get a shallow copy
        /// of the mug's SharedData, so edits to the horn do not land on the mug's shared record.
        /// </summary>
        private static readonly System.Reflection.MethodInfo copy = typeof(object)
            .GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// One receiver serves every naming prompt; Designate overwrites its Target each time it
        /// opens the text box.
        /// </summary>
        private static readonly Namer namer = new Namer();
        /// <summary>
        /// Key hints whose localized vanilla rename line Hover strips from tameable tooltips.
        /// </summary>
        private static readonly string[] RenameKeys =
{
            "$KEY_AltKeys + $KEY_Use",
            "$KEY_AltPlace + $KEY_Use",
        };

        /// <summary>
        /// These remember which ZRoutedRpc instance the handlers were registered on, so repeated
        /// calls on the same instance do nothing and a new instance registers again.
        /// </summary>
        private static ZRoutedRpc registered;
        private static ZRoutedRpc doneRegistered;
        /// <summary>
        /// Time.time of the last recall teleport per creature, read by Recall as a cooldown and
        /// cleared when ZNet shuts down.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> lastMove =
            ZdoSession.Forget(new Dictionary<ZDOID, float>());

        /// <summary>
        /// Values are stored in the ZDO and sent over the network as ints, so their order is part
        /// of that data; 0 is Follow, which is also what an absent key reads as.
        /// </summary>
        public enum Cmd { Follow, Wait, Patrol, Move, Attack }

        /// <summary>
        /// Every ZDO read in this class goes through this helper, so a null, destroyed or invalid
        /// character reads as owner 0 and command Follow.
        /// </summary>
        private static ZNetView View(Character c)
        {
            return c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview : null;
        }

        /// <summary>
        /// Returns 0 both for creatures with no stamp and for characters without a valid net view.
        /// </summary>
        public static long OwnerId(Character c)
        {
            return View(c)?.GetZDO().GetLong(OwnerKey, 0) ?? 0;
        }

        /// <summary>
        /// Linear scan of Player.GetAllPlayers; null when the stamp is 0 or the owning player is
        /// not in that list.
        /// </summary>
        public static Player Owner(Character c)
        {
            long id = OwnerId(c);
            if (id == 0) return null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == id) return p;
            }
            return null;
        }

        /// <summary>
        /// False whenever there is no local player, even if the creature is stamped.
        /// </summary>
        public static bool IsMine(Character c)
        {
            return c != null && Player.m_localPlayer != null && OwnerId(c) == Player.m_localPlayer.GetPlayerID();
        }

        /// <summary>
        /// The stored int is cast straight to Cmd with no range check.
        /// </summary>
        public static Cmd CommandOf(Character c)
        {
            ZNetView view = View(c);
            return view is null ? Cmd.Follow : (Cmd)view.GetZDO().GetInt(CmdKey, 0);
        }

        /// <summary>
        /// The stamp alone decides; the tamed flag is not checked here.
        /// </summary>
        public static bool IsCompanion(Character c)
        {
            return c != null && !c.IsPlayer() && OwnerId(c) != 0;
        }

        /// <summary>
        /// A companion follows only its stamped owner and only under Follow; any other creature
        /// falls back to the vanilla s_follow string, compared against the player's name.
        /// </summary>
        public static bool Follows(Character c, Player p)
        {
            if (c == null || p == null) return false;

            if (IsCompanion(c)) return OwnerId(c) == p.GetPlayerID() && CommandOf(c) == Cmd.Follow;

            ZNetView view = View(c);
            return view != null && view.GetZDO().GetString(ZDOVars.s_follow, "") == p.GetPlayerName();
        }

        /// <summary>
        /// Our stored name wins; when it is empty, the hover name is used, and a null character
        /// gives "".
        /// </summary>
        public static string NameOf(Character c)
        {
            string name = View(c)?.GetZDO().GetString(NameKey, "") ?? "";
            return name.Length > 0 ? name : (c != null ? c.GetHoverName() : "");
        }

        // A revived companion takes over the record; the one saved before
        // it, if still around, is released.
        public static void Revived(Player p, ZDOID id)
        {
            if (p == null) return;

            ZDOID old;
            // A release goes out only when the earlier pointer differs from the new id and that
            // ZDO is still known here, so reviving the same creature never releases itself.
            if (Saved(p, out old) && old != id && ZDOMan.instance?.GetZDO(old) != null)
                Send(old, "PT_CompRelease", p.GetPlayerID(), "", 0, Vector3.zero, ZDOID.None);

            // Written under the per-world key, with the legacy key removed, so the next Saved call
            // takes its fast path.
            p.m_customData[WorldKey] = Raw(id);
            p.m_customData.Remove(SaveKey);
        }

        // ------------------------------------------------------------------
        // Which creature is "mine".
        //
        // A companion is a creature we tamed and stamped with our player
        // id. The record on the character is only a pointer to it, and is
        // used only when the creature it points at carries our stamp.
        //
        private static readonly RaycastHit[] rays = new RaycastHit[16];

        /// <summary>
        /// Example: world UID 123 gives "pt.companion@123". Without a ZNet the suffix is "0", so
        /// the key then equals AnyWorldKey.
        /// </summary>
        private static string WorldKey =>
            "pt.companion@" + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture) : "0");

        /// <summary>
        /// Resolves the pointer to a loaded Character and checks the stamp again, so an unloaded
        /// creature or one now stamped by someone else gives null.
        /// </summary>
        public static Character Mine()
        {
            Player p = Player.m_localPlayer;
            ZDOID id;
            if (p == null || !Saved(p, out id)) return null;

            GameObject go = ZNetScene.instance?.FindInstance(id);
            Character c = go != null ? go.GetComponent<Character>() : null;
            return c != null && IsMine(c) ? c : null;
        }

        /// <summary>
        /// World-agnostic key, read only for migration in Saved.
        /// </summary>
        private const string AnyWorldKey = "pt.companion@0";

        /// <summary>
        /// Lookup order is the per-world key, then AnyWorldKey, then SaveKey, then the Recover
        /// scan. Each failure further down the chain also ends in Recover, so a stale legacy record
        /// never blocks recovery.
        /// </summary>
        private static bool Saved(Player p, out ZDOID id)
        {
            id = ZDOID.None;
            if (p == null) return false;

            string raw;

            // A value under the world key that does not parse as "user:id" falls through to the
            // legacy lookups instead of failing.
            if (p.m_customData.TryGetValue(WorldKey, out raw) && TryId(raw, out id)) return true;

            // Migration only: a record saved under a world-agnostic key is
            // moved to this world's key once it is proven to be ours.
            bool legacy = p.m_customData.TryGetValue(AnyWorldKey, out raw);
            // AnyWorldKey is tried before SaveKey; when neither exists, the ownership scan runs.
            if (!legacy && !p.m_customData.TryGetValue(SaveKey, out raw)) return Recover(p, out id);

            ZDOID found;
            if (!TryId(raw, out found)) return Recover(p, out id);

            ZDO zdo = ZDOMan.instance?.GetZDO(found);
            if (zdo is null) return Recover(p, out id);

            // A wrong identity here would show another player's creature as
            // our companion everywhere. Prove it is ours before accepting it.
            if (zdo.GetLong(OwnerKey, 0) != p.GetPlayerID() || !zdo.GetBool(ZDOVars.s_tamed, false))
            {
                return Recover(p, out id);
            }

            // Only the key that supplied raw is removed; with AnyWorldKey as the source, a SaveKey
            // entry stays until Revived or Done clears it.
            p.m_customData.Remove(legacy ? AnyWorldKey : SaveKey);
            p.m_customData[WorldKey] = raw;
            id = found;
            return true;
        }

        /// <summary>
        /// Throttle state for Recover, keyed by player and world, so switching either lets the next
        /// call scan at once.
        /// </summary>
        private static Player recoveryFor;
        private static string recoveryWorld;
        private static float nextRecovery;

        /// <summary>
        /// Scans loaded characters for the player's stamp and adopts the only match as the pointer;
        /// Saved is its only caller.
        /// </summary>
        private static bool Recover(Player p, out ZDOID id)
        {
            id = ZDOID.None;

            // This walks every loaded character and the map pin asks often,
            // so a failed search is retried at most twice a second.
            string world = WorldKey;
            // Example: a call at unscaled time 10.0 sets the next allowed time to 10.5, so a call
            // at 10.3 for the same player and world returns false unscanned. The time is set
            // before the scan, so success also starts the half-second wait.
            if (p == recoveryFor && world == recoveryWorld
                && Time.unscaledTime < nextRecovery) return false;
            recoveryFor = p;
            recoveryWorld = world;
            nextRecovery = Time.unscaledTime + 0.5f;

            long player = p.GetPlayerID();
            // Id 0 is the "no owner" value, so it could match any unstamped creature; such a
            // player never recovers.
            if (player == 0) return false;

            // The identity is the ownership stamp itself. If exactly one
            // tamed creature carries it, that creature is the companion.
            Character found = null;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players, untamed and dead creatures never count as candidates, even if they
                // carry the stamp.
                if (c == null || c.IsPlayer() || !c.IsTamed() || c.IsDead()) continue;
                if (OwnerId(c) != player) continue;
                if (found != null) return false;
                found = c; // more than one is ambiguous, and picking one
                // would be arbitrary - so no candidate is the same as two.
            }
            if (found == null) return false;

            id = found.GetZDOID();
            // Stored under the current world key, so later lookups take Saved's fast path and skip
            // the scan.
            p.m_customData[world] = Raw(id);
            Plugin.Log?.LogInfo("[Companion] character record recovered from owned creature " + id.ToString());
            return true;
        }

        /// <summary>
        /// Parses the "user:id" form that Raw writes, e.g. "12345:67" becomes ZDOID(12345, 67). The
        /// final `is var _` clause is always true; it only performs the assignment inside the
        /// expression. On any failure id stays None.
        /// </summary>
        private static bool TryId(string raw, out ZDOID id)
        {
            id = ZDOID.None;
            string[] parts = raw?.Split(':');
            return parts is not null && parts.Length == 2
                   && long.TryParse(parts[0], out long user)
                   && uint.TryParse(parts[1], out uint num)
                   && ((id = new ZDOID(user, num)) is var _);
        }

        /// <summary>
        /// Inverse of TryId: user id, colon, object id.
        /// </summary>
        private static string Raw(ZDOID id)
        {
            return id.UserID + ":" + id.ID;
        }

        /// <summary>
        /// Matches by prefab name, so only items built from the horn prefab that Ensure renames
        /// count.
        /// </summary>
        public static bool IsWhistle(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == Whistle;
        }

        /// <summary>
        /// Looks only at the current weapon; the horn is typed OneHandedWeapon, so it counts only
        /// while equipped there.
        /// </summary>
        private static bool Holding(Humanoid h)
        {
            return h != null && IsWhistle(h.GetCurrentWeapon());
        }

        /// <summary>
        /// Built lazily on the first Aim call; 0 means it has not been built yet.
        /// </summary>
        private static int aimMask;

        // ------------------------------------------------------------------
        // The horn, as a reskinned mug.
        //
        // Registered through the mod's content helper, like every other
        // item in the mod.

        private static GameObject horn;
        /// <summary>
        /// Parent for the horn template. It is inactive and kept across scene loads, so the clone
        /// never runs as a live object and is not destroyed with a scene.
        /// </summary>
        private static Transform shelf;

        /// <summary>
        /// Three Awake/copy patches call this, because ObjectDB and ZNetScene can be ready in
        /// either order. Each step returns early when its inputs are missing, and the horn is built
        /// only once, so a later call can finish what an earlier one could not.
        /// </summary>
        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                if (horn == null)
                {
                    // Prefab fallback order: TankardAnniversary from the database, then from the
                    // scene, then plain Tankard from each.
                    GameObject mug = db?.GetItemPrefab("TankardAnniversary");
                    if (mug is null)
                        mug = scene?.GetPrefab("TankardAnniversary")
                              ?? db?.GetItemPrefab("Tankard")
                              ?? scene?.GetPrefab("Tankard");
                    if (mug == null) return;

                    if (shelf == null)
                    {
                        GameObject box = new GameObject("PT_Companion_Templates");
                        box.SetActive(false);
                        Object.DontDestroyOnLoad(box);
                        shelf = box.transform;
                    }

                    GameObject copy = Object.Instantiate(mug, shelf);
                    // Placed under the inactive shelf, so the clone stays inactive in the
                    // hierarchy even after SetActive(true) at the end.
                    copy.SetActive(false);
                    copy.name = Whistle;

                    ItemDrop drop = copy.GetComponent<ItemDrop>();
                    // Cloning the item data alone would still point at the mug's SharedData; the
                    // reflected shallow copy gives the horn its own record, though its reference
                    // fields such as arrays are still shared.
                    drop.m_itemData = drop.m_itemData.Clone();
                    drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)
                        Companions.copy.Invoke(drop.m_itemData.m_shared, null);
                    // The drop prefab points at the clone, so IsWhistle finds the horn by its name
                    // on every item made from it.
                    drop.m_itemData.m_dropPrefab = copy;

                    ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
                    // The icon array is shared with the mug; give the horn
                    // its own array so our sprite is not theirs.
                    data.m_icons = (Sprite[])data.m_icons.Clone();
                    Sprite art = UiKit.IconByKey("v2:companions");
                    // Without the sprite, the horn keeps its private copy of the mug's icon array.
                    if (art != null) data.m_icons = new[] { art };

                    data.m_name = L.Id("item.pov_companion_whistle.name", "Leader's Horn");
                    data.m_description = L.Id("item.pov_companion_whistle.description",
                        "Commands your companion. Attack: send it at the enemy you aim at, or to the place. Alternative attack: wait or follow. Block + attack: recall it. Block + alternative attack: patrol around a point. Alt-interact with a tamed creature while holding the horn to name it your companion.");
                    data.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    // Both damage fields reference the same new, all-zero DamageTypes object.
                    data.m_damages = data.m_damagesPerLevel = new HitData.DamageTypes();
                    data.m_maxQuality = 1;
                    data.m_useDurability = false;
                    data.m_weight = 0.5f;
                    data.m_maxStackSize = 1;
                    data.m_ammoType = "";
                    data.m_consumeStatusEffect = null;
                    data.m_equipStatusEffect = null;
                    data.m_attackStatusEffect = null;

                    // Attack and alternative attack are OUR commands, not
                    // combat: no stamina, damage zero.
                    Attack attack = new Attack
                    {
                        m_attackType = Attack.AttackType.None,
                        m_attackAnimation = "emote_point",
                        m_attackStamina = 0f,
                        m_attackStartNoise = 0f,
                    };
                    Attack alt = new Attack
                    {
                        m_attackType = Attack.AttackType.None,
                        m_attackAnimation = "emote_comehere",
                        m_attackStamina = 0f,
                        m_attackStartNoise = 0f,
                    };
                    // AttackType None with emote animations: the command itself is sent from the
                    // StartAttack postfix in Command, not by the attack.
                    data.m_attack = attack;
                    data.m_secondaryAttack = alt;

                    copy.SetActive(true);
                    horn = copy;
                }

                // Runs on each Ensure call once the horn exists, even when the horn was built on
                // an earlier call.
                Content.Item(horn);

                if (db == null) return;
                CraftingStation table = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
                if (table == null) return;

                // Checks the recipe's item against the horn's ItemDrop, so repeated calls with the
                // same database add at most one recipe this way.
                foreach (Recipe existing in db.m_recipes)
                    if (existing.m_item == horn.GetComponent<ItemDrop>()) return;

                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "pov_companion_whistle_Recipe";
                recipe.m_item = horn.GetComponent<ItemDrop>();
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                recipe.m_craftingStation = table;
                recipe.m_minStationLevel = 1;
                // A horn made of bone and leather, at the workbench.
                ItemDrop bone = db.GetItemPrefab("BoneFragments")?.GetComponent<ItemDrop>();
                ItemDrop leather = db.GetItemPrefab("LeatherScraps")?.GetComponent<ItemDrop>();
                // Without either ingredient prefab, no recipe is registered, but the horn item
                // still is.
                if (bone == null || leather == null) return;
                recipe.m_resources = new Piece.Requirement[]
                {
                    new Piece.Requirement { m_resItem = bone, m_amount = 4 },
                    new Piece.Requirement { m_resItem = leather, m_amount = 2 },
                };

                Content.Recipe(recipe);
            }
            catch (System.Exception e)
            {
                // Errors are logged, not rethrown, so a failure here does not interrupt the
                // patched Awake or CopyOtherDB.
                Plugin.Log?.LogError("Companion horn registration: " + e);
            }
        }

        /// <summary>
        /// Status line combining the loaded companion from Mine() with the last map-pin reason.
        /// </summary>
        public static string Info()
        {
            Character c = Mine();
            return (c != null ? "companion: " + c.GetHoverName() + " (" + c.GetZDOID().ToString() + ")" : "no companion loaded")
                   + "; map: " + (pinWhy ?? "not checked yet");
        }

        /// <summary>
        /// When this client owns the ZDO it tames the creature and designates it directly, passing
        /// its own session id so Reply reaches Done locally. Otherwise the request goes to the
        /// ZDO's owner. Taming comes first because Designated refuses untamed creatures.
        /// </summary>
        public static void MakeCompanion(Character c, string name)
        {
            Player p = Player.m_localPlayer;
            if (p == null || c == null) return;

            ZDO zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (zdo != null && zdo.IsOwner())
            {
                if (!c.IsTamed()) c.SetTamed(true);
                Designated(ZDOMan.GetSessionID(), zdo, c, p.GetPlayerID(), name);
                return;
            }
            Send(c.GetZDOID(), "PT_CompDesignate", p.GetPlayerID(), name, 0, Vector3.zero, ZDOID.None);
        }

        /// <summary>
        /// Any value outside the listed cases reads as "following".
        /// </summary>
        private static string CommandText(Cmd c)
        {
            switch (c)
            {
                case Cmd.Wait: return L.Id("ui.companion.waiting", "waiting");
                case Cmd.Patrol: return L.Id("ui.companion.patrolling", "patrolling");
                case Cmd.Move: return L.Id("ui.companion.moving", "going to a place");
                case Cmd.Attack: return L.Id("ui.companion.attacking", "attacking");
                default: return L.Id("ui.companion.following", "following");
            }
        }

        /// <summary>
        /// Both ObjectDB hooks and the ZNetScene hook call Ensure, so the horn appears whichever
        /// object wakes last.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake
        {
            private static void Postfix(ObjectDB __instance)
            {
                Ensure(__instance, ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy
        {
            private static void Postfix(ObjectDB __instance)
            {
                Ensure(__instance, ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                Ensure(ObjectDB.instance, __instance);
            }
        }

        // ------------------------------------------------------------------
        // The map pin, for the PLAYER.
        //
        // Placed by the owner's own client for its own companion, so the
        // pin shows only to its owner, not to the rest of the party.

        private static Minimap.PinData pin;
        /// <summary>
        /// pinMap detects a new Minimap, whose pins the old reference no longer belongs to. pinName
        /// holds the name the pin was built with, pinWhy the last status for logs and Info, and
        /// iconWarned limits the missing-icon warning to one.
        /// </summary>
        private static Minimap pinMap;
        private static string pinName;
        private static string pinWhy;
        private static bool iconWarned;

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class MapPin
        {
            private static float next;

            /// <summary>
            /// Runs at most every 0.1 s of unscaled time, with the next time kept per patch class.
            /// </summary>
            private static void Postfix(Minimap __instance)
            {
                if (__instance == null || __instance.m_pins is null) return;
                // A different Minimap instance drops the pin reference and the throttle, so a
                // fresh pin is built on this tick.
                if (pinMap != __instance) { pin = null; pinMap = __instance; next = 0; }
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 0.1f;

                Vector3? at = null;
                string name = null;
                string why;

                Player p = Player.m_localPlayer;
                if (p == null)
                {
                    why = "no player";
                }
                else
                {
                    ZDOID id;
                    if (!Saved(p, out id))
                    {
                        why = "no companion saved on the character";
                    }
                    else
                    {
                        ZDO z = ZDOMan.instance?.GetZDO(id);

                        // Heal an ownerless tamed record that we can write.
                        if (z is not null && z.GetLong(OwnerKey, 0) == 0
                            && z.GetBool(ZDOVars.s_tamed, false) && z.IsOwner())
                        {
                            // Sets Follow, copies the vanilla tamed name when ours is empty, and
                            // attaches a Brain if the object is loaded, so the creature acts as a
                            // companion again at once.
                            z.Set(OwnerKey, p.GetPlayerID());
                            z.Set(CmdKey, (int)Cmd.Follow);
                            if (z.GetString(NameKey, "").Length == 0)
                                z.Set(NameKey, z.GetString(ZDOVars.s_tamedName, ""));

                            GameObject go = ZNetScene.instance?.FindInstance(id);
                            if (go != null && go.GetComponent<Brain>() == null)
                                go.AddComponent<Brain>();
                            Plugin.Log?.LogInfo("[Companion] owner restored on " + id.ToString());
                        }

                        // The stamp is read again after the heal above, so a record healed on this
                        // tick is shown on the same tick.
                        if (z is null) why = "companion " + id.ToString() + " not loaded";
                        else if (z.GetLong(OwnerKey, 0) != p.GetPlayerID())
                        {
                            GameObject prefab = ZNetScene.instance?.GetPrefab(z.GetPrefab());
                            why = "companion " + id.ToString()
                                  + " has another owner (" + z.GetLong(OwnerKey, 0)
                                  + "): " + (prefab != null ? prefab.name : "?")
                                  + ", tamed " + z.GetBool(ZDOVars.s_tamed, false)
                                  + ", ours to write " + z.IsOwner()
                                  + " - use pt_companion to make a new one";
                        }
                        else
                        {
                            // The loaded object's position when there is one,
                            // the ZDO's otherwise.
                            GameObject go = ZNetScene.instance?.FindInstance(id);
                            at = go != null ? go.transform.position : z.GetPosition();
                            name = z.GetString(NameKey, "");
                            why = "shown: " + name;
                        }
                    }
                }

                // Logs only when the reason changes, so the 0.1 s loop does not repeat it.
                if (why != Companions.pinWhy)
                {
                    Companions.pinWhy = why;
                    Plugin.Log?.LogInfo("[Companion] map pin: " + why);
                }

                // The pin is removed when there is nothing to show or its name changed; on a name
                // change the block below rebuilds it on the same tick.
                if (at is null || (pin is not null && pinName != name))
                {
                    if (pin is not null)
                    {
                        __instance.DestroyPinMarker(pin);
                        __instance.m_pins.Remove(pin);
                        pin = null;
                        __instance.m_pinUpdateRequired = true;
                    }
                    if (at is null) return;
                }

                // Make sure the pin's type is shown on the map.
                int visible = 8;
                // The array is written only when index 8 lies within it.
                if (__instance.m_visibleIconTypes is not null && visible < __instance.m_visibleIconTypes.Length)
                    __instance.m_visibleIconTypes[visible] = true;

                if (pin is null)
                {
                    // With no sprite from MapSight or the fallback, no pin is made and the next
                    // tick tries again.
                    Sprite art = MapSight.Icon("named-herd",
                        () => __instance.GetSprite(Minimap.PinType.Icon3));
                    if (art == null)
                    {
                        if (!iconWarned)
                        {
                            iconWarned = true;
                            Plugin.Log?.LogWarning("[Companion] map pin: no icon sprite");
                        }
                        return;
                    }
                    // m_save false keeps the pin out of saved map data; the name label is attached
                    // only when the companion has a name.
                    pin = new Minimap.PinData
                    {
                        m_name = name ?? "",
                        m_type = Minimap.PinType.None,
                        m_icon = art,
                        m_pos = at.Value,
                        m_save = false,
                    };
                    if (!string.IsNullOrEmpty(name))
                        pin.m_NamePinData = new Minimap.PinNameData(pin);
                    __instance.m_pins.Add(pin);
                    pinName = name;
                    __instance.m_pinUpdateRequired = true;
                }
                // Runs for both a new and an existing pin, so the marker tracks the companion
                // every tick.
                pin.m_pos = at.Value;
            }
        }

        // ------------------------------------------------------------------
        // Naming the companion through the keyboard, as a command.

        private sealed class Namer : TextReceiver
        {
            /// <summary>
            /// ZDOID of the creature being named, set by Designate before the prompt opens.
            /// </summary>
            public ZDOID Target;

            /// <summary>
            /// The input box starts empty each time.
            /// </summary>
            public string GetText() => "";

            /// <summary>
            /// Trims the text, rejects a blank name with a message, and cuts it to 20 characters,
            /// the same limit the prompt uses. A 25-character entry keeps its first 20. The request
            /// goes to the creature's owner, and the result comes back through Done.
            /// </summary>
            public void SetText(string text)
            {
                text = (text ?? "").Trim();
                if (text.Length == 0)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        L.Id("ui.companion.needs-name", "A companion needs a name"));
                    return;
                }
                if (text.Length > 20) text = text.Substring(0, 20);
                Send(Target, "PT_CompDesignate", Player.m_localPlayer.GetPlayerID(), text, 0, Vector3.zero, ZDOID.None);
            }
        }

        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static class Designate
        {
            /// <summary>
            /// Takes over only a single alt-interaction by the local player holding the horn on a
            /// tamed, living, non-summoned creature. It sets __result true and returns false, so
            /// vanilla Interact does not run. Every other case falls through to vanilla.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                if (hold || !alt || user != (Humanoid)Player.m_localPlayer || !Companions.Holding(user))
                    return true;

                Character tame = __instance.GetComponent<Character>();
                if (tame == null || !tame.IsTamed() || tame.IsDead() || TamingHunting.IsSummoned(tame))
                    return true;

                Companions.namer.Target = tame.GetZDOID();
                TextInput.instance.RequestText(
                    Companions.namer,
                    L.Id("ui.companion.name-topic", "Name your companion"),
                    20);
                __result = true;
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Use on our own companion toggles Follow / Wait instead of the
        // vanilla command.

        [HarmonyPatch(typeof(Tameable), "Command")]
        private static class UseIsFollowWait
        {
            /// <summary>
            /// Acts only when message is true, the user is the local player and the creature bears
            /// that player's stamp. Follow becomes Wait and any other command becomes Follow, e.g.
            /// Attack → Follow. Returning false skips vanilla Command.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, bool message)
            {
                if (user is not Player p || !message || p != Player.m_localPlayer) return true;

                Character c = __instance != null ? __instance.GetComponent<Character>() : null;
                if (c == null || !Companions.IsCompanion(c) || Companions.OwnerId(c) != p.GetPlayerID()) return true;

                Cmd next = Companions.CommandOf(c) != Cmd.Follow ? Cmd.Follow : Cmd.Wait;
                Send(c.GetZDOID(), "PT_CompCmd", p.GetPlayerID(), "", (int)next, c.transform.position, ZDOID.None);
                Say(p, next == Cmd.Wait ? L.Id("ui.companion.wait", "Wait") : L.Id("ui.companion.follow", "Follow"));
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Renaming is ours: drop the vanilla rename hint from the tooltip
        // and show the companion line.

        [HarmonyPatch(typeof(Tameable), "SetName")]
        private static class NoRename
        {
            /// <summary>
            /// Skips Tameable.SetName for every tameable, companion or not; designation names
            /// creatures by writing s_tamedName directly.
            /// </summary>
            private static bool Prefix() { return false; }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class Hover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                Character c = __instance.GetComponent<Character>();
                if (c == null || !c.IsTamed()) return;

                // Builds the same markup vanilla uses, localizes it and removes exact matches; a
                // differently formatted line would stay.
                foreach (string key in RenameKeys)
                    __result = __result.Replace(Localization.instance.Localize("\n[<color=yellow><b>" + key + "</b></color>] $hud_rename"), "");

                if (Companions.OwnerId(c) != 0)
                {
                    Player owner = Companions.Owner(c);
                    __result += "\n" + string.Format(
                        L.Id("ui.companion.of", "Companion of {0} · {1}"),
                        owner != null ? owner.GetPlayerName() : "?",
                        Companions.CommandText(Companions.CommandOf(c)));
                }

                Player me = Player.m_localPlayer;
                // The stamp is not checked here, so the hint also shows on creatures that are
                // already companions.
                if (Companions.Holding(me) && !TamingHunting.IsSummoned(c))
                    __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
                                + L.Id("ui.companion.designate", "Make your companion");
            }
        }

        // ------------------------------------------------------------------
        // The commands, from the horn.

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Command
        {
            /// <summary>
            /// Runs only when vanilla StartAttack succeeded, the attacker is the local player and
            /// the horn is equipped.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                if (!__result || __instance != (Humanoid)Player.m_localPlayer || !Companions.Holding(__instance))
                    return;

                Player me = (Player)__instance;
                Character mine = Companions.Mine();
                long player = me.GetPlayerID();
                ZDOID creature;
                if (!Saved(me, out creature))
                {
                    me.Message(MessageHud.MessageType.Center,
                        L.Id("ui.companion.none", "You have no companion. Alt-interact with a tamed creature holding the horn."));
                    return;
                }

                // Counts as blocking if the player is blocking or either block button, keyboard or
                // joystick, is held.
                bool blocking = me.IsBlocking() || ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
                Character enemy;
                Vector3 aim;
                Companions.Aim(me, out enemy, out aim);

                // Dispatch order: block + primary recalls, block + secondary patrols at the aim
                // point, secondary alone toggles Follow/Wait, and primary sends an attack on an
                // aimed enemy. Otherwise primary sends a Move to the aim point. Recall sends
                // command 0 (Follow) with the recall flag, and the owning peer teleports the
                // creature if it is far or stuck.
                if (blocking && !secondaryAttack)
                {
                    // Recall.
                    Companions.Send(creature, "PT_CompCmd", player, "", 0, me.transform.position, ZDOID.None, true);
                    Say(me, L.Id("ui.companion.recall", "Recalled"));
                }
                else if (blocking)
                {
                    // Patrol around the aimed point.
                    Companions.Send(creature, "PT_CompCmd", player, "", (int)Cmd.Patrol, aim, ZDOID.None);
                    Say(me, L.Id("ui.companion.patrol", "Patrol here"));
                }
                else if (secondaryAttack)
                {
                    // With the companion not loaded, its command cannot be read, so the toggle
                    // sends Wait with the player's position.
                    Cmd next = mine != null && CommandOf(mine) != Cmd.Follow ? Cmd.Follow : Cmd.Wait;
                    Companions.Send(creature, "PT_CompCmd", player, "", (int)next, mine != null ? mine.transform.position : me.transform.position, ZDOID.None);
                    Say(me, next == Cmd.Wait ? L.Id("ui.companion.wait", "Wait") : L.Id("ui.companion.follow", "Follow"));
                }
                else if (enemy != null && mine != null && !Companions.CanFight(mine))
                {
                    // A creature that cannot fight stays by its owner.
                    Companions.Send(creature, "PT_CompCmd", player, "", (int)Cmd.Follow, me.transform.position, ZDOID.None);
                    Say(me, string.Format(L.Id("ui.companion.cannot-fight", "{0} cannot fight and stays by you"), Companions.NameOf(mine)));
                }
                else if (enemy != null)
                {
                    Companions.Send(creature, "PT_CompCmd", player, "", (int)Cmd.Attack, enemy.transform.position, enemy.GetZDOID());
                    Say(me, L.Id("ui.companion.attack", "Attack"));
                }
                else
                {
                    // An empty place is a destination; patrolling is only
                    // ever the block chord.
                    Companions.Send(creature, "PT_CompCmd", player, "", (int)Cmd.Move, aim, ZDOID.None);
                    Say(me, L.Id("ui.companion.go", "Go there"));
                }

                // Plays after every branch; the no-companion case returned earlier without it.
                WaveFx.Play(WaveFx.Cue.CompanionCommand, me.GetHeadPoint(), Vector3.up, 0.6f);
            }
        }

        private static void Say(Player p, string text)
        {
            p.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// Only humanoids whose AI is not BeastAI fight; the horn's attack branch checks this only
        /// when the companion is loaded.
        /// </summary>
        public static bool CanFight(Character c)
        {
            return c is Humanoid && c.GetBaseAI() is not BeastAI;
        }

        /// <summary>
        /// Attack-only path that does not check for the horn; without an aimed living enemy it
        /// sends nothing.
        /// </summary>
        public static void MarkTarget(Player p)
        {
            ZDOID creature;
            if (p == null || !Saved(p, out creature)) return;
            Character enemy;
            Vector3 aim;
            Aim(p, out enemy, out aim);
            if (enemy == null) return;
            Send(creature, "PT_CompCmd", p.GetPlayerID(), "", (int)Cmd.Attack, enemy.transform.position, enemy.GetZDOID());
            Say(p, L.Id("ui.companion.attack", "Attack"));
            WaveFx.Play(WaveFx.Cue.CompanionCommand, enemy.GetCenterPoint() + Vector3.up, Vector3.up, 0.8f);
        }

        /// <summary>
        /// Default point is 4 m ahead of the player, kept when there is no camera or no usable hit.
        /// Hits are sorted nearest first and the player's own colliders skipped. A character that
        /// is not a living enemy is passed through; the first one that is becomes the target. The
        /// first non-character hit sets the point and ends the search.
        /// </summary>
        private static void Aim(Player p, out Character enemy, out Vector3 point)
        {
            enemy = null;
            point = p.transform.position + p.transform.forward * 4f;
            GameCamera cam = GameCamera.instance;
            if (cam == null) return;

            // Every solid layer, so structures are hit as well as the ground.
            if (aimMask == 0)
                aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "terrain", "character", "character_net", "character_noenv", "vehicle");
            int n = Physics.RaycastNonAlloc(cam.transform.position, cam.transform.forward, rays,
                Tunables.Of("companion.command-range"), aimMask, QueryTriggerInteraction.Ignore);
            // Sorts only the n entries filled by this cast; leftovers from earlier casts further
            // in the buffer are ignored.
            System.Array.Sort(rays, 0, n, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
            for (int i = 0; i < n; ++i)
            {
                RaycastHit hit = rays[i];
                if (hit.collider.transform.IsChildOf(p.transform)) continue;
                Character c = hit.collider.GetComponentInParent<Character>();
                if (c != null)
                {
                    if (BaseAI.IsEnemy(p, c) && !c.IsDead()) { enemy = c; point = c.transform.position; return; }
                }
                else
                {
                    point = hit.point;
                    return;
                }
            }
        }

        // ------------------------------------------------------------------
        // Network: every command goes to the client that owns the creature.

        private static void Register()
        {
            // Also called before every Send and Reply, so the handler exists before any message
            // goes out.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>("PT_CompMsg", OnMessage);
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Field order here must match the reads in OnMessage: kind, creature, player, name,
        /// command, position, target, recall flag, then the sender's position.
        /// </summary>
        private static void Send(ZDOID creature, string kind, long player, string name, int cmd, Vector3 pos, ZDOID target, bool recall = false)
        {
            Register();
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(creature);
            pkg.Write(player);
            pkg.Write(name ?? "");
            pkg.Write(cmd);
            pkg.Write(pos);
            pkg.Write(target);
            pkg.Write(recall);
            // Sender's own position, used by Recall on the receiving peer to measure distance.
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);

            ZDO zdo = ZDOMan.instance?.GetZDO(creature);
            // When the ZDO is unknown here or has no owner, the message goes to the server.
            long to = zdo != null && zdo.GetOwner() != 0 ? zdo.GetOwner() : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(to, "PT_CompMsg", pkg);
        }

        private static void OnMessage(long sender, ZPackage pkg)
        {
            try
            {
                string kind = pkg.ReadString();
                ZDOID creature = pkg.ReadZDOID();
                long player = pkg.ReadLong();
                string name = pkg.ReadString();
                int cmd = pkg.ReadInt();
                Vector3 pos = pkg.ReadVector3();
                ZDOID target = pkg.ReadZDOID();
                bool recall = pkg.ReadBool();
                Vector3 playerAt = pkg.ReadVector3();

                // A creature whose ZDO the receiver does not know is dropped silently, with no
                // reply.
                ZDO zdo = ZDOMan.instance?.GetZDO(creature);
                if (zdo == null) return;

                GameObject go = ZNetScene.instance?.FindInstance(creature);
                Character c = go != null ? go.GetComponent<Character>() : null;

                // The stamp is not checked here; Designated does that.
                if (kind == "PT_CompDesignate")
                {
                    Designated(sender, zdo, c, player, name);
                    return;
                }

                if (kind == "PT_CompRelease")
                {
                    // Released only if the stamp still names the requester and this peer owns the
                    // ZDO or nobody does.
                    if (zdo.GetLong(OwnerKey, 0) == player && (zdo.IsOwner() || zdo.GetOwner() == 0))
                        Release(zdo);
                    return;
                }

                if (kind == "PT_CompCmd")
                {
                    // Only the stamped player may command. An unowned ZDO is claimed first so the
                    // writes below stick; e.g. owner 0 and a matching stamp means this peer takes
                    // the ZDO and applies the command.
                    if (zdo.GetLong(OwnerKey, 0) != player) return;
                    if (!zdo.IsOwner() && zdo.GetOwner() != 0) return;
                    if (zdo.GetOwner() == 0) zdo.SetOwner(ZDOMan.GetSessionID());

                    zdo.Set(CmdKey, cmd);
                    zdo.Set(PosKey, pos);
                    zdo.Set(TargetKey, target);
                    if (recall) Recall(zdo, c, playerAt);
                    // fresh = true, so Wait anchors at the current spot and a new attack plays the
                    // alert effect.
                    if (c != null) c.GetComponent<Brain>()?.Apply(true);
                }
            }
            catch (System.Exception e)
            {
                // Any malformed package or handler error is reported, not rethrown.
                Guard.Report("компаньон", e);
            }
        }

        /// <summary>
        /// Refused when the creature is not loaded here, untamed, dead, summoned or not owned by
        /// this peer, or when another player's stamp is on it. A player may designate their own
        /// companion again, which renames it and resets it to Follow. Both our name key and the
        /// vanilla tamed name are written.
        /// </summary>
        private static void Designated(long sender, ZDO zdo, Character c, long player, string name)
        {
            if (c == null || !c.IsTamed() || c.IsDead() || TamingHunting.IsSummoned(c) || !zdo.IsOwner())
            {
                Reply(sender, zdo.m_uid, false);
                return;
            }

            long current = zdo.GetLong(OwnerKey, 0);
            if (current != 0 && current != player)
            {
                Reply(sender, zdo.m_uid, false);
                return;
            }

            zdo.Set(OwnerKey, player);
            zdo.Set(NameKey, name);
            zdo.Set(CmdKey, (int)Cmd.Follow);
            zdo.Set(ZDOVars.s_tamedName, name);
            if (c.gameObject.GetComponent<Brain>() == null)
                c.gameObject.AddComponent<Brain>();
            Reply(sender, zdo.m_uid, true);
        }

        /// <summary>
        /// Clears the stamp and resets the command before removing the Brain, which first drops its
        /// follow target and patrol point.
        /// </summary>
        private static void Release(ZDO zdo)
        {
            zdo.Set(OwnerKey, 0L);
            zdo.Set(CmdKey, (int)Cmd.Follow);
            GameObject go = ZNetScene.instance?.FindInstance(zdo.m_uid);
            Brain brain = go != null ? go.GetComponent<Brain>() : null;
            if (brain != null)
            {
                brain.Free();
                Object.Destroy(brain);
            }
        }

        /// <summary>
        /// When the requester is this peer, as on MakeCompanion's local path, the result goes
        /// straight to Done without a message.
        /// </summary>
        private static void Reply(long to, ZDOID id, bool ok)
        {
            Register();
            if (to == ZDOMan.GetSessionID())
            {
                Done(id, ok);
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(ok);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, "PT_CompDone", pkg);
        }

        /// <summary>
        /// Handles a designation result on the requesting client: a refusal shows a message, and
        /// success moves the pointer to the new creature.
        /// </summary>
        private static void Done(ZDOID id, bool ok)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            Plugin.Log?.LogInfo("[Companion] designation " + (ok ? "accepted" : "refused") + " for " + id.ToString());

            if (!ok)
            {
                p.Message(MessageHud.MessageType.Center, L.Id("ui.companion.refused", "This creature cannot be your companion"));
                return;
            }

            ZDOID old;
            // The previous companion is released only when it differs from the new one.
            if (Saved(p, out old) && old != id)
                Send(old, "PT_CompRelease", p.GetPlayerID(), "", 0, Vector3.zero, ZDOID.None);

            p.m_customData[WorldKey] = Raw(id);
            p.m_customData.Remove(SaveKey);

            GameObject go = ZNetScene.instance?.FindInstance(id);
            Character c = go != null ? go.GetComponent<Character>() : null;
            p.Message(MessageHud.MessageType.Center,
                string.Format(L.Id("ui.companion.named", "{0} is your companion"), c != null ? c.GetHoverName() : "?"));
            if (c != null)
                WaveFx.Play(WaveFx.Cue.CompanionAssign, c.GetCenterPoint(), Vector3.up, 1f);
        }

        // Brings the companion to its owner when it is far away or stuck.
        private static void Recall(ZDO zdo, Character c, Vector3 playerAt)
        {
            // Squared distances are compared. Example: range 30 gives a limit of 900, so a
            // creature 40 m away (1600) is far. A stuck flag from the Brain also qualifies.
            float range = Tunables.Of("companion.recall-distance");
            bool far = (zdo.GetPosition() - playerAt).sqrMagnitude > range * range;
            Brain brain = c != null ? c.GetComponent<Brain>() : null;
            bool stuck = brain != null && brain.Stuck;
            if (!far && !stuck) return;

            float last;
            if (lastMove.TryGetValue(zdo.m_uid, out last) && Time.time - last < Tunables.Of("companion.move-cooldown"))
                return;

            Vector3 spot;
            if (c == null)
                spot = playerAt + Vector3.up * 0.2f;
            else if (!SafeSpot(playerAt, c, out spot))
                return;

            // The cooldown starts only when a move actually happens; a failed SafeSpot search
            // leaves it unchanged.
            lastMove[zdo.m_uid] = Time.time;
            if (c != null)
            {
                c.transform.position = spot;
                if (c.m_body != null)
                {
                    c.m_body.position = spot;
                    c.m_body.velocity = Vector3.zero;
                }
                WaveFx.Play(WaveFx.Cue.CompanionAssign, spot + Vector3.up, Vector3.up, 0.7f);
            }
            // The ZDO position is also written, so an unloaded creature is moved too and other
            // peers see the new place.
            zdo.SetPosition(spot);
        }

        // A dry, level, free spot in a ring around the given point.
        internal static bool SafeSpot(Vector3 near, Character c, out Vector3 spot)
        {
            // Tries 12 directions in 30° steps, starting forward. Each probe starts 2 m plus the
            // radius out and 3 m up, then casts 8 m down. A hit is rejected if it is more than 2.5
            // m above or below the point, if liquid stands over 0.3 m above it, or if the body
            // capsule overlaps something. The first spot passing all three wins. Example: radius
            // 0.6 probes 2.6 m out. On failure spot stays at the given point and false is
            // returned.
            spot = near;
            float radius = c != null ? c.GetRadius() : 0.6f;
            for (int i = 0; i < 12; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                RaycastHit hit;
                if (!Physics.Raycast(near + dir * (2f + radius) + Vector3.up * 3f, Vector3.down, out hit, 8f,
                        LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore))
                    continue;
                if (Mathf.Abs(hit.point.y - near.y) > 2.5f) continue;
                if (Floating.GetLiquidLevel(hit.point, 1f, LiquidType.All) > hit.point.y + 0.3f) continue;
                if (Physics.CheckCapsule(hit.point + Vector3.up * (radius + 0.1f), hit.point + Vector3.up * (radius + 1.2f), radius * 0.9f,
                        LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "character", "character_net"),
                        QueryTriggerInteraction.Ignore))
                    continue;

                spot = hit.point + Vector3.up * 0.1f;
                return true;
            }
            return false;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class ListenFromStart
        {
            private static void Postfix()
            {
                // Clearing the marker forces registration on this game's RPC instance.
                registered = null;
                Register();
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawn
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != (Player)Player.m_localPlayer) return;
                Register();
                // The result handler is registered only when the local player spawns; read errors
                // in it are swallowed.
                if (ZRoutedRpc.instance is not null && doneRegistered != ZRoutedRpc.instance)
                {
                    ZRoutedRpc.instance.Register<ZPackage>("PT_CompDone", (_, pkg) =>
                    {
                        try { Done(pkg.ReadZDOID(), pkg.ReadBool()); } catch { }
                    });
                    doneRegistered = ZRoutedRpc.instance;
                }
            }
        }

        // ------------------------------------------------------------------
        // The companion's behaviour, run on the client that owns it.

        public sealed class Brain : MonoBehaviour
        {
            /// <summary>
            /// next throttles Update; lastPos and stuckSince track stuck detection, and -1 means
            /// not stuck.
            /// </summary>
            private Character character;
            private MonsterAI ai;
            private ZNetView view;
            private float next;
            private Vector3 lastPos;
            private float stuckSince = -1f;

            /// <summary>
            /// Example: stuck-seconds 5 and stuckSince 100 makes Stuck true after time 105.
            /// </summary>
            public bool Stuck => stuckSince > 0f && Time.time - stuckSince > Tunables.Of("companion.stuck-seconds");

            private void Awake()
            {
                character = GetComponent<Character>();
                ai = GetComponent<MonsterAI>();
                view = GetComponent<ZNetView>();
            }

            private void Update()
            {
                if (Time.time < next) return;
                // Periodic ticks pass fresh = false; only commands received in OnMessage pass
                // true.
                next = Time.time + 0.5f;
                Apply(false);
            }

            /// <summary>
            /// Drops the follow target and patrol point so the creature stops acting on old
            /// commands.
            /// </summary>
            public void Free()
            {
                if (ai == null) return;
                ai.SetFollowTarget(null);
                ai.ResetPatrolPoint();
            }

            public void Apply(bool fresh)
            {
                // Only the client owning the ZDO drives the AI; others return at once.
                if (character == null || ai == null || view == null || !view.IsValid() || !view.IsOwner() || character.IsDead())
                    return;

                ZDO zdo = view.GetZDO();
                // Once the stamp is cleared, the Brain removes itself.
                if (zdo.GetLong(OwnerKey, 0) == 0)
                {
                    Destroy(this);
                    return;
                }

                Player owner = Owner(character);
                Cmd cmd = (Cmd)zdo.GetInt(CmdKey, 0);
                Vector3 pos = zdo.GetVec3(PosKey, transform.position);

                // The owner sleeping nearby: stay put.
                if (owner != null && owner.InBed() && Vector3.Distance(owner.transform.position, transform.position) < 15f)
                    cmd = Cmd.Wait;

                switch (cmd)
                {
                    case Cmd.Follow:
                        if (owner != null)
                        {
                            ai.SetFollowTarget(owner.gameObject);
                            ai.ResetPatrolPoint();
                        }
                        break;
                    case Cmd.Wait:
                        ai.SetFollowTarget(null);
                        // Wait anchors the patrol point at the current spot on a new command or
                        // when not already patrolling; periodic ticks keep the earlier anchor.
                        if (fresh || !ai.m_patrol)
                            ai.SetPatrolPoint(transform.position);
                        break;
                    case Cmd.Patrol:
                    // Patrol and Move are handled identically: go to the stored point and patrol
                    // there.
                    case Cmd.Move:
                        ai.SetFollowTarget(null);
                        ai.SetPatrolPoint(pos);
                        break;
                    case Cmd.Attack:
                        GameObject targetObject = ZNetScene.instance?.FindInstance(zdo.GetZDOID(TargetKey));
                        Character target = targetObject != null ? targetObject.GetComponent<Character>() : null;
                        // A dead or unloaded target switches the stored command to Follow; the AI
                        // is not touched on this pass and follows from the next one.
                        if (target == null || target.IsDead())
                        {
                            zdo.Set(CmdKey, (int)Cmd.Follow);
                        }
                        else
                        {
                            ai.SetFollowTarget(null);
                            ai.ResetPatrolPoint();
                            // Reassigns only on change, so periodic ticks do not re-alert the
                            // creature.
                            if (ai.m_targetCreature != target)
                            {
                                ai.m_targetCreature = target;
                                ai.m_lastKnownTargetPos = target.transform.position;
                                ai.m_beenAtLastPos = false;
                                ai.SetAlerted(true);
                                if (fresh)
                                    ai.m_alertedEffects.Create(transform.position, transform.rotation);
                            }
                        }
                        break;
                }

                // Keeps the vanilla follow string in step: cleared under any other command, set to
                // the owner's name under Follow.
                string follow = zdo.GetString(ZDOVars.s_follow, "");
                if (cmd != Cmd.Follow && follow.Length > 0)
                    zdo.Set(ZDOVars.s_follow, "");
                else if (cmd == Cmd.Follow && owner != null && follow != owner.GetPlayerName())
                    zdo.Set(ZDOVars.s_follow, owner.GetPlayerName());

                // Stuck means more than 8 m from the owner while moving less than 0.5 m per tick
                // (0.25 squared); moving 0.3 m gives 0.09 and counts. It is tracked only under
                // Follow, and other commands leave stuckSince as it was.
                if (owner != null && cmd == Cmd.Follow)
                {
                    if (Vector3.Distance(owner.transform.position, transform.position) > 8f
                        && (transform.position - lastPos).sqrMagnitude < 0.25f)
                    {
                        if (stuckSince < 0f) stuckSince = Time.time;
                    }
                    else
                    {
                        stuckSince = -1f;
                    }
                }
                lastPos = transform.position;
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Attach
        {
            /// <summary>
            /// Attaches a Brain to any stamped non-player at Awake, so companions loaded from the
            /// world get their behaviour back.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (__instance == null || __instance.IsPlayer()) return;
                if (OwnerId(__instance) != 0 && __instance.GetComponent<Brain>() == null)
                    __instance.gameObject.AddComponent<Brain>();
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        {
            /// <summary>
            /// Clears recall cooldowns and registration markers so the next session registers its
            /// handlers again.
            /// </summary>
            private static void Prefix()
            {
                lastMove.Clear();
                registered = null;
                doneRegistered = null;
            }
        }
    }
}
