/*
 * Keeps creatures, hits and players on the two sides of the glass apart, and removes the mirror's
 * creatures once their room is no longer held. Per-creature state lives on the ZDO: the of-mirror
 * flag, a home centre and reach, and, for players, the side they are on. Client-local lists
 * remember what was deactivated so it can be shown again. The local player's Update postfix runs
 * the allies every frame, and Sweep and Sides once a second. Harmony patches limit hover,
 * unbuilding, building damage, enemy checks and three damage entry points. Spawn tracking lets
 * creatures made inside an open room be adopted into it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror;

/// What the glass does to a thing in it, and to a thing near it:
///  - in the room only the mirror's own things answer the player, and
///    nothing there is unbuilt or broken;
///  - a thing of the mirror is kept to the room it was made in, and goes
///    when that room is no longer held;
///  - bodies on the two sides of the glass are no enemies to each other,
///    and a blow dealt across does not land;
///  - which side a player is on is carried on the player, so each client
///    reads it for itself.
public static class MirrorRules
{
    /// <summary>
    /// GameObjects Hide deactivated locally. Restore is what turns them back on.
    /// </summary>
    private static readonly List<GameObject> away = new();

    /// Creatures newly made inside an open room while it was open, other
    /// than by the world's own spawner.
    private static readonly HashSet<ZDOID> born = new();

    /// The record a mirrored copy was sent by.
    public const string ByKey   = "pt.mirror.by";

    /// Which of the two countries a player is in, stamped on the player so
    /// each reads it for themselves: one glass, one room, one country a side.
    public const string PhaseKey = "pt.mirror.side";

    /// Whether this creature is of the mirror and was sent by this record.
    public static bool SentBy(Character c, MirrorEncounter rec)
        => rec != null && OfMirror(c) && c.m_nview.GetZDO().GetZDOID(ByKey) == rec.Id;

    /// <summary>
    /// Earliest time Hide may scan again. It is static, so one throttle is shared by every room.
    /// </summary>
    private static float next;
    private static float nextSweep;
    /// <summary>
    /// Thread-static, and true only while SpawnSystem.Spawn runs, so Born can tell world spawns
    /// from other new creatures.
    /// </summary>
    [System.ThreadStatic] private static bool worldSpawn;
    /// <summary>
    /// Home centre and reach stored on the ZDO. A reach above zero is what marks a home as set.
    /// </summary>
    internal const string HomeKey  = "pt.mirror.home";
    internal const string ReachKey = "pt.mirror.reach";

    /// How far past its room's reach a thing of the mirror may go before it
    /// is taken away.
    public const float Beyond = 30f;

    /// Creatures adopted into a room, and ones taken away for straying from
    /// it. Diagnostics only.
    public static int Adopted, Removed;

    /// The mods that would make a thing of the mirror unkillable.
    public const RarityMods.Mod Unkillable = RarityMods.Mod.Totemic | RarityMods.Mod.Deathward;

    /// Whether a hovered object answers a player in the room: the mirror's
    /// own things, and dropped items.
    public static bool Answers(GameObject go)
        => go != null && (go.GetComponentInParent<MirrorOwn>() != null || go.GetComponentInParent<ItemDrop>() != null);

    /// Whether a creature is of the mirror, and not an ally that goes along.
    public static bool OfMirror(Character c)
        => c != null && c.m_nview != null && c.m_nview.IsValid()
            && c.m_nview.GetZDO().GetInt("pt.mirror.of", 0) == 1 && !MirrorAllies.Of(c);

    /// Hides every creature in this room that is not of the mirror and not
    /// an ally going along — a creature born in the room is adopted instead —
    /// and gives the mirror's own their home. Looks twice a second.
    public static void Hide(MirrorRoom room)
    {
        // Returns at once until half a second has passed since the last scan.
        if (Time.time < next) return;
        next = Time.time + 0.5f;

        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c is Player) continue;
            // A stranger hidden earlier that its owner has since adopted is shown again.
            if (!c.gameObject.activeSelf && OfMirror(c) && away.Remove(c.gameObject)) c.gameObject.SetActive(true);
            if (!c.gameObject.activeSelf) continue;

            var flat = c.transform.position - room.Centre;
            flat.y = 0f;
            // Measured on the ground plane, with a 4 m margin past the room radius.
            if (flat.magnitude > MirrorRoom.Radius + 4f) continue;

            if (OfMirror(c))
            {
                Home(c, room);
                continue;
            }
            bool kin = MirrorAllies.Of(c);
            // Allies stay visible when they are across already or going along with the local
            // player.
            bool near = kin && (MirrorAllies.Across(c) || MirrorAllies.Goes(c, Player.m_localPlayer));
            if (near) continue;
            // Only the owner adopts, since adopting writes the ZDO. On other clients, and for
            // every other stranger, the creature is hidden locally and remembered for Restore.
            if (born.Contains(c.GetZDOID()) && !kin && c.m_nview.IsOwner())
                Adopt(c, room);
            else
            {
                c.gameObject.SetActive(false);
                away.Add(c.gameObject);
            }
        }
    }

    public static void Restore()
    {
        foreach (var g in away)
            if (g != null) g.SetActive(true);
        away.Clear();
        // The born set is cleared as well, so the next room starts with no creatures noted.
        born.Clear();
    }

    /// Stamps a thing of the mirror with the room it belongs to, once, by
    /// its owner; the first stamp is honoured.
    private static void Home(Character c, MirrorRoom room)
    {
        var z = c.m_nview.GetZDO();
        // The first stamp stays: once reach is above zero, later rooms do not overwrite it, and
        // clients that do not own the creature never write it.
        if (!c.m_nview.IsOwner() || z.GetFloat(ReachKey, 0f) > 0f) return;
        z.Set(HomeKey, room.Centre);
        z.Set(ReachKey, MirrorRoom.Radius);
    }

    /// Makes a creature born in the room one of the mirror's own, at home
    /// in this room.
    private static void Adopt(Character c, MirrorRoom room)
    {
        var z = c.m_nview.GetZDO();
        z.Set("pt.mirror.of", 1);
        // The same group Stale gives every mirror creature when it wakes.
        c.m_group = "pov-mirror";
        Home(c, room);
        Adopted++;
        RarityRoll.Sync(c);
    }

    /// What a thing of the mirror, or one left behind in a room, may not roll.
    public static RarityMods.Mod Banned(Character c)
        => Behind(c) ? RarityMods.Mod.Totemic | RarityMods.Mod.Deathward
                     : RarityMods.Mod.None;

    /// Of the mirror, or born in a room and not an ally.
    public static bool Behind(Character c)
        => OfMirror(c) || (c != null && c.m_nview != null && c.m_nview.IsValid()
            && born.Contains(c.m_nview.GetZDO().m_uid) && !MirrorAllies.Of(c));

    /// Both of the mirror, or neither.
    public static bool SameSide(Character a, Character b)
        => OfMirror(a) == OfMirror(b);

    /// On the far side: of the mirror, or a body stamped as being there.
    public static bool OnFar(Character c) => OfMirror(c) || Far(c);

    /// Both on the same side of the glass.
    public static bool Together(Character a, Character b)
        => OnFar(a) == OnFar(b);

    /// Whether a room or a record of the mirror is open anywhere.
    private static bool AnyMirror => MirrorRoom.Active != null || MirrorEncounter.All.Count > 0;

    /// Whether these two bodies are on different sides of the glass. False
    /// at all while nothing of the mirror is open.
    public static bool Apart(Character a, Character b)
        => a != null && b != null && a != b && AnyMirror && !Together(a, b);

    /// Whether a body is on the other side from the one given.
    public static bool Apart(bool far, Character c)
        => c != null && AnyMirror && OnFar(c) != far;

    /// Hits stopped because they were dealt across the glass. Diagnostics only.
    public static int Stopped;

    /// Whether a hit is dealt across the glass, and must not land.
    public static bool Crosses(HitData hit, Character target)
    {
        // While placed is set, and for hits with no attacker, nothing is stopped. With no room or
        // record open anywhere, nothing is stopped either.
        if (placed || hit == null || target == null || !AnyMirror || !hit.HaveAttacker()) return false;
        return Apart(hit.GetAttacker(), target);
    }

    /// Set while a hit is being paid on purpose, so it is not stopped again.
    [System.ThreadStatic] private static bool placed;

    /// <summary>
    /// Runs pay with placed set and restores the previous value afterwards, even on an exception,
    /// so nested calls keep the outer state.
    /// </summary>
    public static void Placed(System.Action pay)
    {
        bool was = placed;
        placed = true;
        try { pay(); }
        finally { placed = was; }
    }

    /// Whether this client is in the room at this home.
    public static bool HereFar(Vector3 home)
        => MirrorRoom.Flipped && Utils.DistanceXZ(MirrorRoom.Active.Centre, home) < 4f;

    /// Gives a thing the home of the one that made it.
    public static void Stamp(ZDO z, Character by)
    {
        // If the maker has no home, the ZDO is left untouched.
        if (z == null || !HomeOf(by, out var centre, out float reach)) return;
        z.Set(HomeKey, centre);
        z.Set(ReachKey, reach);
    }

    /// The home stamped on a thing, if any.
    public static bool HomeOf(ZDO z, out Vector3 centre, out float reach)
    {
        centre = Vector3.zero;
        // With no ZDO or no stamp, reach stays 0, the function returns false and centre stays
        // zero.
        reach = z == null ? 0f : z.GetFloat(ReachKey, 0f);
        if (reach <= 0f) return false;
        centre = z.GetVec3(HomeKey, Vector3.zero);
        return true;
    }

    public static bool Seen(ZDO z)
    {
        // Seen when there is no stamped home, or when this client is flipped in the room whose
        // centre lies within 4 m of that home.
        return !HomeOf(z, out var centre, out _) || HereFar(centre);
    }

    public static bool Seen(Character by)
    {
        // Same test for a character. Its home may also come from the open room it stands in,
        // through the HomeOf overload below.
        return !HomeOf(by, out var centre, out _) || HereFar(centre);
    }

    /// The home of a thing of the mirror: the one stamped on it, or else
    /// the open room it stands in.
    public static bool HomeOf(Character c, out Vector3 centre, out float reach)
    {
        centre = Vector3.zero;
        reach = 0f;
        if (!OfMirror(c)) return false;
        var z = c.m_nview.GetZDO();
        reach = z.GetFloat(ReachKey, 0f);
        centre = z.GetVec3(HomeKey, Vector3.zero);
        // A stamped home wins over the open room.
        if (reach > 0f) return true;

        var room = MirrorRoom.Active;
        // An unstamped creature within radius + 4 of an open room that is not being left takes
        // that room as its home, with the room radius as reach.
        if (room != null && !room.Leaving
                && Utils.DistanceXZ(c.transform.position, room.Centre) <= MirrorRoom.Radius + 4f)
        {
            centre = room.Centre;
            reach = MirrorRoom.Radius;
            return true;
        }
        return false;
    }

    /// A point pulled back inside its owner's home, less the inset, at the
    /// point's own height. The point itself where the owner has no home.
    public static Vector3 Keep(Character owner, Vector3 p, float inset)
    {
        // With no home the point comes back unchanged.
        if (!HomeOf(owner, out var centre, out float reach)) return p;
        var d = p - centre;
        d.y = 0f;
        float far = d.magnitude;
        // The wall never comes closer than 1 m. Example: reach 20 and inset 2 put the wall at 18.
        // A point 25 m out is pulled in to 18 m along the same bearing, at its own height.
        float wall = Mathf.Max(1f, reach - inset);
        if (far <= wall) return p;
        var q = centre + d / far * wall;
        q.y = p.y;
        return q;
    }

    public static bool Within(Character owner, Vector3 p, float inset)
    {
        var q = Keep(owner, p, inset);
        // The exact float compare works because Keep returns p itself whenever it does not move
        // it.
        return q.x == p.x && q.z == p.z;
    }

    /// Whether this home is still held: by an open room that is not being
    /// left, or by a record with someone inside.
    private static bool Busy(Vector3 home)
    {
        var room = MirrorRoom.Active;
        // A home counts as held if it lies within 4 m of an open room that is not being left, or
        // of a record with someone inside.
        if (room != null && !room.Leaving && Utils.DistanceXZ(room.Centre, home) < 4f) return true;
        foreach (var r in MirrorEncounter.All)
            if (r != null && r.InsideCount > 0 && Utils.DistanceXZ(r.transform.position, home) < 4f)
                return true;
        return false;
    }

    /// Takes away the mirror's own things, owned here, whose home is no
    /// longer held or that have strayed too far from it.
    internal static void Sweep()
    {
        if (ZNetScene.instance == null) return;
        // Iterates over a copy because Destroy can change the live list.
        foreach (var c in new List<Character>(Character.GetAllCharacters()))
        {
            // Only the owner removes a creature. Dead creatures and creatures without a stamped
            // home are left alone.
            if (c == null || c is Player || c.IsDead() || !OfMirror(c) || !c.m_nview.IsOwner()) continue;
            var z = c.m_nview.GetZDO();
            float reach = z.GetFloat(ReachKey, 0f);
            if (reach <= 0f) continue;
            var home = z.GetVec3(HomeKey, Vector3.zero);
            // Kept only if the home is held and the creature is within reach + Beyond. Example: a
            // reach of 20 allows 50 m.
            if (Busy(home) && Utils.DistanceXZ(c.transform.position, home) <= reach + Beyond) continue;
            var vfx = ZNetScene.instance.GetPrefab("vfx_spawn_small");
            if (vfx != null) Object.Instantiate(vfx, c.transform.position, Quaternion.identity);
            Plugin.Log?.LogInfo("[Mirror] a far-side creature in the world outside goes: " + c.name +
                $" {Utils.DistanceXZ(c.transform.position, home):0} m from its room");
            ZNetScene.instance.Destroy(c.gameObject);
            Removed++;
        }
    }

    /// <summary>
    /// Mirror creatures Veil deactivated locally, for Unveil to turn back on.
    /// </summary>
    private static readonly List<GameObject> veiled = new();

    /// Outside any room, hides the mirror's things near a busy record that
    /// this client does not own; shows them again when the record is not
    /// busy or a room is open.
    public static void Veil(MirrorEncounter record, Vector3 at, bool busy)
    {
        // Any open room on this client clears the veil.
        if (MirrorRoom.Active != null)
        {
            Unveil();
            return;
        }
        if (!busy)
        {
            Unveil();
            return;
        }
        // Owned creatures near the record go to its heir before the hiding pass. The pass itself
        // skips anything this client owns.
        HandOver(record, at);
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || !c.gameObject.activeSelf) continue;
            if (!OfMirror(c)) continue;
            // What we own is not taken away.
            if (c.m_nview.IsOwner()) continue;
            // Veiling covers radius + 8 around the record, a smaller circle than the handover's
            // radius + Beyond.
            if (Utils.DistanceXZ(c.transform.position, at) > MirrorRoom.Radius + 8f) continue;
            c.gameObject.SetActive(false);
            veiled.Add(c.gameObject);
        }
    }

    /// Hands the mirror's own things near a record, owned here, to the
    /// record's heir.
    public static void HandOver(MirrorEncounter record, Vector3 at)
    {
        long to = record != null ? record.Heir() : 0L;
        // A heir of 0 means no one to hand to, so ownership stays.
        if (to == 0L) return;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c is Player || !OfMirror(c)) continue;
            if (!c.m_nview.IsOwner()) continue;
            if (Utils.DistanceXZ(c.transform.position, at) > MirrorRoom.Radius + Beyond) continue;
            c.m_nview.GetZDO().SetOwner(to);
            HandedOver++;
        }
    }

    public static int HandedOver;

    public static int Veiled
    {
        // Drops destroyed entries before counting.
        get { veiled.RemoveAll(g => g == null); return veiled.Count; }
    }

    public static void Unveil()
    {
        if (veiled.Count == 0) return;
        foreach (var g in veiled)
            if (g != null) g.SetActive(true);
        veiled.Clear();
    }

    /// Stamps which side of the glass a player is on. The client that owns
    /// this player writes it and the others read it.
    public static void SetSide(Player pl, bool far)
    {
        if (pl == null || pl.m_nview == null || !pl.m_nview.IsValid()) return;
        // Only the owning client writes the stamp, and everyone else reads it through Far.
        if (!pl.m_nview.IsOwner()) return;
        pl.m_nview.GetZDO().Set(PhaseKey, far);
    }

    /// Whether a body is stamped as being on the far side.
    internal static bool Far(Character p)
        => p != null && p.m_nview != null && p.m_nview.IsValid()
            && p.m_nview.GetZDO().GetBool(PhaseKey, false);

    /// Whether a point is near the room this client is in, or near a busy
    /// record.
    private static bool SideNear(Vector3 at)
        => (MirrorRoom.Flipped && Utils.DistanceXZ(MirrorRoom.Active.Centre, at) < MirrorRoom.Radius + Beyond)
            || MirrorEncounter.BusyNear(at, MirrorRoom.Largest + Beyond);

    /// Bodies this client has hidden for being on the other side of the
    /// glass. Diagnostics only.
    public static int Hidden
    {
        get { otherSide.RemoveAll(g => g == null); return otherSide.Count; }
    }

    private static readonly List<GameObject> otherSide = new();

    /// Hides the players, and the far side's allies, that are on the other
    /// side of the glass from this client near a room or a busy record, and
    /// shows them again once they are not. Run from the local player's
    /// update.
    public static void Sides()
    {
        var me = Player.m_localPlayer;
        if (me == null) return;
        // This client's own side. Everything below is judged against it.
        bool far = MirrorRoom.Flipped;

        // Out of any room, this client's player is on this side again.
        if (MirrorRoom.Active == null && Far(me))
            SetSide(me, false);

        // Walks backwards so RemoveAt does not skip entries.
        for (int i = otherSide.Count - 1; i >= 0; i--)
        {
            var g = otherSide[i];
            if (g == null) { otherSide.RemoveAt(i); continue; }
            var c = g.GetComponent<Character>();
            // Shown again once the body has no Character, is now on our side, or is no longer
            // near. A non-player is also shown when this client is far, when its view is invalid,
            // or when we own it. These are the cases the ally pass never hides.
            bool back = c == null || Far(c) == far || !SideNear(c.transform.position)
                || (!(c is Player) && (far || c.m_nview == null || !c.m_nview.IsValid()
                    || c.m_nview.IsOwner()));
            if (back) g.SetActive(true);
            if (back) otherSide.RemoveAt(i);
        }

        // Iterates over a copy because SetActive can change the live player list.
        foreach (var pl in new List<Player>(Player.GetAllPlayers()))
        {
            if (pl == null || pl == me || !pl.gameObject.activeSelf) continue;
            bool onFar = Far(pl);
            if (onFar == far) continue;
            if (!SideNear(pl.transform.position)) continue;
            pl.gameObject.SetActive(false);
            otherSide.Add(pl.gameObject);
        }

        // From inside the room, far-side allies are never hidden.
        if (far) return;
        foreach (var c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c is Player || !c.gameObject.activeSelf) continue;
            // Allies on the far side that another client owns.
            if (!Far(c)) continue;
            if (c.m_nview.IsOwner()) continue;
            if (!MirrorAllies.Of(c)) continue;
            if (!SideNear(c.transform.position)) continue;
            c.gameObject.SetActive(false);
            otherSide.Add(c.gameObject);
        }
    }

    /// In the room, only the mirror's own things and dropped items are
    /// hovered.
    [HarmonyPatch(typeof(Player), "FindHoverObject")]
    private static class Hover
    {
        static void Postfix(Player __instance, ref GameObject hover)
        {
            // Any other hover target is cleared, so the local player cannot interact with it while
            // flipped.
            if (hover != null && MirrorRoom.Flipped && __instance == Player.m_localPlayer && !Answers(hover))
                hover = null;
        }
    }

    /// Nothing is unbuilt from inside the room.
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    private static class Unbuild
    {
        static bool Prefix(Player __instance, ref bool __result)
        {
            // Outside the room, or for other players, the original runs. Otherwise it is skipped
            // and reports that nothing was removed.
            if (!MirrorRoom.Flipped || __instance != Player.m_localPlayer) return true;
            __result = false;
            return false;
        }
    }

    /// Nothing built within an open room is damaged.
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    private static class Unharmed
    {
        static bool Prefix(WearNTear __instance)
        {
            var room = MirrorRoom.Active;
            if (room == null || room.Leaving) return true;
            var flat = __instance.transform.position - room.Centre;
            flat.y = 0f;
            // Pieces within radius + 2 of an open room that is not being left skip the original,
            // so they take no damage.
            return flat.magnitude > MirrorRoom.Radius + 2f;
        }
    }

    /// Bodies on the two sides of the glass are no enemies to each other.
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    private static class NoEnemyAcross
    {
        static void Postfix(Character a, Character b, ref bool __result)
        {
            // Only a true result is ever changed, and only while some room or record is open.
            if (!__result || a == null || b == null || !AnyMirror) return;
            if (!Together(a, b)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class NoBlowAcross
    {
        /// <summary>
        /// The high priority puts this prefix ahead of lower-priority prefixes on the same method.
        /// </summary>
        [HarmonyPriority(1000)]
        static bool Prefix(Character __instance, HitData hit)
        {
            if (!Crosses(hit, __instance)) return true;
            Stopped++;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class NoHitAcross
    {
        [HarmonyPriority(1000)]
        static bool Prefix(Character __instance, HitData hit)
        {
            if (!Crosses(hit, __instance)) return true;
            // The hit is also passed to IncomingHit.Empty before the original is skipped.
            IncomingHit.Empty(hit);
            Stopped++;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class NoTickAcross
    {
        [HarmonyPriority(1000)]
        static bool Prefix(Character __instance, HitData hit)
        {
            if (!Crosses(hit, __instance)) return true;
            // Same handling as the RPC path for damage that reaches ApplyDamage directly.
            IncomingHit.Empty(hit);
            Stopped++;
            return false;
        }
    }

    /// Draws, lights and sounds a thing only where its home is seen: not at
    /// all while it has a home and this client is not in that room.
    public sealed class FarOnly : MonoBehaviour
    {
        private ZNetView view;
        private Renderer[] draws;
        private Light[] lamps;
        private AudioSource[] sounds;
        private bool shown = true;

        public bool Shown => shown;

        void Awake()
        {
            view = GetComponent<ZNetView>();
            // The true argument includes inactive children, so parts that turn on later are also
            // hidden.
            draws = GetComponentsInChildren<Renderer>(true);
            lamps = GetComponentsInChildren<Light>(true);
            sounds = GetComponentsInChildren<AudioSource>(true);
        }

        void LateUpdate()
        {
            // Anything without a valid view is always shown.
            bool see = view == null || !view.IsValid() || Seen(view.GetZDO());
            // Toggles only on a change, so steady frames cost one test.
            if (see == shown) return;
            shown = see;
            foreach (var r in draws)
                if (r != null) r.enabled = see;
            foreach (var l in lamps)
                if (l != null) l.enabled = see;
            foreach (var s in sounds)
                if (s != null) s.mute = !see;
        }
    }

    /// The local player's own allies each frame; the sweep and the sides
    /// once a second.
    [HarmonyPatch(typeof(Player), "Update")]
    private static class Outside
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Each step has its own try, so one failing does not stop the others or the player's
            // Update.
            try { MirrorAllies.Tick(__instance); }
            catch (System.Exception e) { Guard.Report("mirror: a player's own go with the player", e); }

            // Sweep and Sides run at most once a second.
            if (Time.time < nextSweep) return;
            nextSweep = Time.time + 1f;
            try { Sweep(); }
            catch (System.Exception e) { Guard.Report("mirror: the far side keeps its own", e); }
            try { Sides(); }
            catch (System.Exception e) { Guard.Report("mirror: the two sides of the glass", e); }
        }
    }

    /// Marks what the world's own spawner makes, so it is not taken as born
    /// in the room.
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    private static class WorldSpawn
    {
        static void Prefix(out bool __state)
        {
            // Saves the flag and restores it in the Finalizer, so nested spawns and exceptions
            // leave it as it was.
            __state = worldSpawn;
            worldSpawn = true;
        }

        static void Finalizer(bool __state)
        {
            worldSpawn = __state;
        }
    }

    /// Notes creatures newly made inside an open room.
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    private static class Born
    {
        static void Prefix(out bool __state)
        {
            // True only when no ZDO was handed in for this view, which the postfix takes as a
            // newly made object.
            __state = ZNetView.m_initZDO == null;
        }

        static void Postfix(ZNetView __instance, bool __state)
        {
            var room = MirrorRoom.Active;
            // Ignores world spawns, views that already had a ZDO, and times with no open room or a
            // room being left.
            if (!__state || worldSpawn || room == null || room.Leaving || __instance == null || !__instance.IsValid()) return;
            var c = __instance.GetComponent<Character>();
            if (c == null || c is Player) return;
            if (Utils.DistanceXZ(__instance.transform.position, room.Centre) > MirrorRoom.Radius + 4f) return;
            // Stored by ZDO id, which is what Hide and Behind look up.
            born.Add(__instance.GetZDO().m_uid);
        }
    }

    /// A thing of the mirror that wakes with no room open and no busy record
    /// near it is taken away by its owner.
    [HarmonyPatch(typeof(Character), "Awake")]
    private static class Stale
    {
        static void Postfix(Character __instance)
        {
            if (__instance is Player || !OfMirror(__instance)) return;
            __instance.m_group = "pov-mirror";
            if (MirrorRoom.Active != null) return;
            // With no room open, a creature within the largest room size + 12 m of a busy record
            // is kept.
            if (MirrorEncounter.BusyNear(__instance.transform.position, MirrorRoom.Largest + 12f)) return;
            // Only the owner destroys, so every client sees a single removal.
            if (__instance.m_nview.IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(__instance.gameObject);
        }
    }
}
