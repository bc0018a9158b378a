/*
 * Keeps the local game session moving when world-object streaming, object creation, the player's
 * physics frame or the player's death throws. Harmony finalizers count these exceptions, and
 * rethrow or swallow them. Streaming failures, teleport area checks and a five-second tidy timer
 * all feed one throttled sweep, which drops table entries whose view is destroyed or has lost its
 * record and tallies each by prefab name. IsAreaReady is patched to release a respawn or a
 * teleport that has waited too long, and a forced teleport release opens a short window in which
 * damage to the local player is dropped. All state is static, shared across the patches and mostly
 * reset when the scene is destroyed; Report sets a flag so its own area check does not re-enter
 * the sweep or release logic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// After a teleport the world can stay motionless. ZNetScene keeps a table of every object
// streamed in. Destroying an object bypassing ZNetScene.Destroy leaves a dead entry in that
// table; the streaming pass then hits it and throws on every frame, while a teleport waits
// for that same pass to open the world. Player.FixedUpdate can also throw before
// Player.UpdateTeleport, so the step that decides the teleport is finished stops being called.

/// <summary>Makes a runtime fault what it is: one dead record or one broken frame, not a game that
/// stops - and tells someone the world is wounded, instead of only recording to the log.</summary>
public static partial class RuntimeDiagnostics
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Read by reflection because the field is not public. Every user checks for null first, so a
    /// missing field only disables the teleport watch, the stall report and the teleport release.
    /// </summary>
    private static readonly FieldInfo timer = typeof(Player).GetField("m_teleportTimer", Fields);
    private static readonly FieldInfo target = typeof(Player).GetField("m_teleportTargetPos", Fields);
    /// <summary>
    /// Used only by Snapshot, to count the entries of the m_update collection. If the type or
    /// fields are absent, that count reads 0.
    /// </summary>
    private static readonly Type updaterType = typeof(Player).Assembly.GetType("MonoUpdaters");
    private static readonly FieldInfo updater = updaterType == null ? null : updaterType.GetField("s_instance", Fields);
    private static readonly FieldInfo scratch = updaterType == null ? null : updaterType.GetField("m_update", Fields);
    private static readonly MethodInfo updateTeleport = AccessTools.Method(typeof(Player), "UpdateTeleport");
    /// <summary>
    /// Starts far in the past so the first rescue in a session is logged right away. The later
    /// rescues in that session are logged at most every ten seconds.
    /// </summary>
    private static float lastRescueSay = -100f;

    private static int playerErrors;
    private static int sceneErrors;
    private static float next;
    /// <summary>
    /// The player instance the current stall watch belongs to. A new Player object means a new
    /// teleport, so stalled is cleared for it.
    /// </summary>
    private static Player warned;
    /// <summary>
    /// Set once the 20-second warning has been logged for the current teleport, so that it is
    /// logged only once.
    /// </summary>
    private static bool stalled;
    /// <summary>
    /// True only while Report runs. The IsAreaReady patches skip all work then, because Snapshot
    /// calls IsAreaReady and the release path calls Report.
    /// </summary>
    private static bool reporting;
    /// <summary>
    /// Cleared in the FixedUpdate prefix and set by the UpdateTeleport prefix. If it is still false
    /// when FixedUpdate throws, the frame never reached its teleport step.
    /// </summary>
    private static bool teleportStepped;
    /// <summary>
    /// Maps a prefab name, or "?", to how many dead entries of that name Sweep has removed in this
    /// scene.
    /// </summary>
    private static readonly Dictionary<string, int> culprits = new Dictionary<string, int>();
    /// <summary>
    /// Doubles after each empty sweep, up to SweepMax, and drops back to SweepMin after any
    /// removal.
    /// </summary>
    private static float sweepGap = 1f;
    private static float sweptAt = -100f;
    private static float sweepAllowedAt;

    // Said once per distinct prefab and session: a record that keeps failing would otherwise
    // repeat a line every second of the session, and that itself reads as a crash.
    private static readonly HashSet<int> failedPrefabs = new HashSet<int>();
    /// <summary>
    /// Hashes of records skipped because no prefab is registered for them. This keeps the skip
    /// warning to once per hash per session.
    /// </summary>
    private static readonly HashSet<int> missingPrefabs = new HashSet<int>();
    /// <summary>
    /// Unscaled time at which the current respawn wait began, or -1 when no wait is being timed.
    /// </summary>
    private static float respawnSince = -1f;
    /// <summary>
    /// Reused buffer for FindSectorObjects, cleared before and after every use.
    /// </summary>
    private static readonly List<ZDO> sector = new List<ZDO>();

    /// <summary>
    /// All dead entries removed in this scene, counting both the crash-triggered sweeps and the
    /// periodic ones.
    /// </summary>
    private static int repaired;
    private static float saidAt;
    private const float TidyEvery = 5f;
    private static float nextTidy;
    private static float saidTidy;
    /// <summary>
    /// Only the part of the repaired count found by the periodic Tidy sweep, not by sweeps
    /// triggered from a crash or a teleport check.
    /// </summary>
    private static int tidied;

    /// <summary>True once in this session something was actually wrong - a repaired record
    /// or a crashed frame.</summary>
    public static bool Hurt { get { return repaired > 0 || sceneErrors > 0 || playerErrors > 0; } }
    public static int Repaired { get { return repaired; } }
    public static int Tidied { get { return tidied; } }
    public static int SceneErrors { get { return sceneErrors; } }
    public static int PlayerErrors { get { return playerErrors; } }

    /// <summary>The mods blamed most, biggest count first - the answer to "who do I report".</summary>
    public static List<KeyValuePair<string, int>> Worst(int top)
    {
        // The sort works on a copy, so the caller gets a list it can change without touching the
        // counts.
        var list = new List<KeyValuePair<string, int>>(culprits);
        list.Sort((a, b) => b.Value.CompareTo(a.Value));
        // Trims to the first top entries. For counts {a:5, b:3, c:2} and top 2 it returns [a 5, b
        // 3].
        if (list.Count > top) list.RemoveRange(top, list.Count - top);
        return list;
    }

    /// <summary>The prefab name of a record, or "?" when it cannot be named.</summary>
    private static string Name(ZDO zdo)
    {
        // Falls back to "?" when the record is null, when the hash lookup throws, or when it
        // returns null. All unnamed records therefore share one "?" count.
        try { return zdo == null ? "?" : StringUtils.StringFromHash(zdo.GetPrefab()) ?? "?"; }
        catch { return "?"; }
    }

    /// <summary>Most-blamed kinds first - enough for a log line and a title screen alike,
    /// and the whole answer to "who do I report".
    /// Filled exactly by the dead records only: NOT by the attempts to load a prefab that is
    /// not installed - one thing left in a world from a removed mod would tick that counter
    /// again and again and drown the real culprits.</summary>
    private static string Culprits(int top = 3)
    {
        // With no dead records yet, the log lines read "most often: nobody".
        if (culprits.Count == 0) return "nobody";
        var list = new List<KeyValuePair<string, int>>(culprits);
        list.Sort((a, b) => b.Value.CompareTo(a.Value));
        var sb = new StringBuilder();
        for (int i = 0; i < list.Count && i < top; i++)
        {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(list[i].Key).Append(' ').Append(list[i].Value);
        }
        // Example: counts {a:5, b:3, c:2, d:1} with top 3 give "a 5, b 3, c 2 and more kinds: 1".
        if (list.Count > top) sb.Append(" and more kinds: ").Append(list.Count - top);
        return sb.ToString();
    }

    // Checked constantly - both on the streaming crash and at the start of every teleport
    // check - but swept at most every SweepMin seconds, and longer between sweeps that find
    // nothing: the findings are what they are, and the teleport check calls this every
    // frame. The gap clears the instant a sweep actually removes something.
    private const float SweepMin = 1f, SweepMax = 30f;

    /// <summary>Sweeps for a failure (<paramref name="failed"/>) wait only SweepMin since the
    /// last sweep; all others wait out the growing gap. Without a limit every failing frame of
    /// a crash storm would run the whole dictionary.</summary>
    private static int SweepThrottled(bool failed = false)
    {
        // A failure sweep waits only until a second has passed since any sweep and ignores the
        // growing gap. An ordinary sweep waits for sweepAllowedAt. Example: after three empty
        // sweeps the gap is 8 s, yet a streaming crash can still sweep one second after the last
        // sweep.
        if (failed ? Time.unscaledTime - sweptAt < SweepMin : Time.unscaledTime < sweepAllowedAt) return 0;
        // The time is stamped before sweeping, so a sweep that throws still counts toward the
        // one-second limit.
        sweptAt = Time.unscaledTime;
        int removed;
        // A throw inside the sweep counts as finding nothing, so it lengthens the gap like an
        // empty sweep.
        try { removed = Sweep(); }
        catch { removed = 0; }
        // Two directions, on purpose: while removing, sweep again on the very next attempt
        // (that is what clears a storm within a second of its source appearing); once a
        // sweep finds nothing, each empty look at the table costs more than what it seeks -
        // the teleport check and the streaming pass both land here every frame.
        sweepGap = removed > 0 ? SweepMin : Mathf.Min(SweepMax, sweepGap * 2f);
        // Example: the gap runs 1, 2, 4, 8, 16, then stays at 30 s. One removal returns it to 1 s.
        sweepAllowedAt = Time.unscaledTime + sweepGap;
        return removed;
    }

    /// <summary>Collects first and removes after: removing while enumerating the dictionary
    /// throws.</summary>
    /// <returns>How many broken records were dropped.</returns>
    private static int Sweep()
    {
        ZNetScene scene = ZNetScene.instance;
        // Nothing to sweep before the scene exists or while its table is null. Returning 0 lets
        // the throttle widen the gap.
        if (scene == null || scene.m_instances == null) return 0;
        List<ZDO> broken = null;
        foreach (KeyValuePair<ZDO, ZNetView> pair in scene.m_instances)
        {
            ZNetView view = pair.Value;
            // Unity's == null is true for a destroyed component, which is the dead entry case. A
            // live view that has lost its ZDO counts as broken too. The list is made only when a
            // first broken entry appears.
            if (view == null || view.GetZDO() == null) (broken ?? (broken = new List<ZDO>())).Add(pair.Key);
        }
        // Checked so that the common empty sweep allocates nothing.
        if (broken == null) return 0;
        foreach (ZDO zdo in broken)
        {
            // Removal happens only after enumeration has finished, as the summary above requires.
            scene.m_instances.Remove(zdo);
            string name = Name(zdo);
            // A non-persistent staff shield this client owns is destroyed in the world store
            // too, not only dropped from the table.
            if (zdo != null && zdo.GetPrefab() == StringExtensionMethods.GetStableHashCode("vfx_StaffShield")
                && !zdo.Persistent && zdo.IsOwner())
            {
                ZDOMan.instance?.DestroyZDO(zdo);
            }
            // TryGetValue leaves count at 0 for a new name, so the first sighting stores 1.
            culprits.TryGetValue(name, out int count);
            culprits[name] = count + 1;
        }
        return broken.Count;
    }

    /// <summary>A fault inside the local player's death would leave the player dead with no
    /// respawn coming: it is reported, and the respawn the death would have asked for is
    /// requested here.</summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class Player_Death_Respawn
    {
        private static Exception Finalizer(Player __instance, Exception __exception)
        {
            // Foreign players, and frames that did not throw, pass through untouched. Returning
            // the exception rethrows it.
            if (__exception == null || __instance == null || __instance != Player.m_localPlayer)
                return __exception;
            Guard.Report("player death", __exception);
            try
            {
                Game game = Game.instance;
                // Respawn is requested only if none is pending and the player really is dead, so a
                // death that had already requested one is not requested twice.
                if (game != null && !game.WaitingForRespawn() && __instance.IsDead())
                {
                    game.RequestRespawn(10f, true);
                    Plugin.Log?.LogWarning("Death aborted on an error - respawn requested automatically: "
                        + __exception.GetType().Name + ": " + __exception.Message);
                }
            }
            catch (Exception ex) { Guard.Report("player death: respawn", ex); }
            // For the local player the error is always swallowed, whether or not a respawn was
            // requested.
            return null;
        }
    }

    /// <summary>The local player's teleport step was reached in this physics frame.</summary>
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    private static class Player_TeleportStep
    {
        private static void Prefix(Player __instance)
        {
            // Marks that the original FixedUpdate reached its teleport step, so the finalizer does
            // not run the step a second time.
            if (__instance == Player.m_localPlayer) teleportStepped = true;
        }
    }

    /// <summary>A physics frame of the local player that throws before its teleport step
    /// still takes that step, so a teleport cannot stall on an unrelated error.</summary>
    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class Player_Fixed
    {
        private static void Prefix(Player __instance)
        {
            // Cleared before each physics frame, so only a call to UpdateTeleport during this
            // frame can set the flag again.
            if (__instance == Player.m_localPlayer) teleportStepped = false;
        }

        private static Exception Finalizer(Player __instance, Exception __exception)
        {
            if (__exception == null || __instance != Player.m_localPlayer) return __exception;
            // The step is replayed only for a live, teleporting player whose frame threw before
            // UpdateTeleport ran.
            if (!teleportStepped && updateTeleport != null && __instance.IsTeleporting() && !__instance.IsDead())
            {
                // Set before the invoke, so even an invoke that throws is not replayed again
                // within this frame.
                teleportStepped = true;
                // The fixed timestep is passed as the delta, as if the step had run inside the
                // physics frame.
                try { updateTeleport.Invoke(__instance, new object[] { Time.fixedDeltaTime }); }
                catch (Exception ex) { Guard.Report("teleport step", ex); }
                // Rate-limited to one line per ten seconds, because a broken frame can throw on
                // every physics tick.
                if (Time.unscaledTime - lastRescueSay > 10f)
                {
                    lastRescueSay = Time.unscaledTime;
                    Plugin.Log?.LogWarning("Player frame failed before the teleport step - teleport continued separately: "
                        + __exception.GetType().Name + ": " + __exception.Message);
                }
            }
            playerErrors++;
            Guard.Report("player frame", __exception);
            // Unlike streaming errors, the player frame's exception is rethrown after it is
            // counted and reported.
            return __exception;
        }
    }

    /// <summary>A failing streaming pass is swallowed and answered with a sweep of the table;
    /// the full error is logged once, a summary at most every ten seconds.</summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    private static class Scene_Streaming
    {
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception == null) return null;
            sceneErrors++;
            // Sweeps at most once a second during a crash storm, whatever the current idle gap.
            int removed = SweepThrottled(true);
            repaired += removed;
            // Only the very first failure of the scene logs the full exception with its stack
            // trace.
            if (sceneErrors == 1)
                Plugin.Log?.LogError("ZNetScene object streaming failed: " + __exception);
            // saidAt starts at 0, so the first summary appears once unscaled time passes ten
            // seconds. After that it appears every ten seconds at most.
            if (Time.unscaledTime - saidAt > 10f)
            {
                saidAt = Time.unscaledTime;
                Plugin.Log?.LogWarning($"ZNetScene object streaming failed ({sceneErrors} times); "
                    + $"broken entries removed: {removed} (total {repaired}; most often: {Culprits(3)}). "
                    + $"{__exception.GetType().Name}: {__exception.Message}");
            }
            // Returning null swallows the exception, so the streaming pass ends quietly this frame
            // and runs again on the next one.
            return null;
        }
    }

    /// <summary>A record whose prefab nobody registered is skipped instead of created, and an
    /// object whose creation throws is skipped so the rest keep loading.</summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    private static class Scene_CreateObject
    {
        private static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            // Anything that cannot be checked falls through to the original method.
            if (__instance == null || zdo == null || __instance.m_namedPrefabs == null) return true;
            int prefab;
            try { prefab = zdo.GetPrefab(); }
            catch { return true; }
            // Hash 0 and registered prefabs go through to the original. Only a non-zero hash with
            // no registered prefab is skipped.
            if (prefab == 0 || __instance.m_namedPrefabs.ContainsKey(prefab)) return true;
            __result = null;
            // HashSet.Add is false for a hash already warned about, so each unknown prefab is
            // logged once per session.
            if (missingPrefabs.Add(prefab))
            {
                Vector3 pos;
                try { pos = zdo.GetPosition(); }
                catch { pos = Vector3.zero; }
                bool server = false;
                try { server = ZNet.instance != null && ZNet.instance.IsServer(); }
                catch { }
                Plugin.Log?.LogWarning(server
                    ? $"Network object skipped (harmless, not a crash): prefab hash {prefab} at {pos} belongs to no loaded mod; "
                        + "it was saved by a mod that is not installed now, and the game deletes it from the world."
                    : $"Network object skipped (harmless, not a crash): prefab hash {prefab} at {pos} is not registered on this client; "
                        + "the server has a mod or version this client lacks. Use the same mods and versions as the server.");
            }
            // Returning false skips the original, so the caller receives the null result set above
            // instead of an object.
            return false;
        }

        private static Exception Finalizer(ZDO zdo, Exception __exception, ref GameObject __result)
        {
            if (__exception == null) return null;
            int prefab = 0;
            try { prefab = zdo != null ? zdo.GetPrefab() : 0; }
            catch { }
            // The record is still skipped each time, but its error is logged only once per prefab.
            // Records whose hash could not be read share key 0. These hashes also let Respawning
            // stop waiting for them.
            if (failedPrefabs.Add(prefab))
                Plugin.Log?.LogError("Failed to create world object (" + StringUtils.StringFromHash(prefab)
                    + "); skipped, the rest keep loading: " + __exception);
            // A null result plus a null return swallows the error. The caller sees no object, as
            // for an unknown prefab.
            __result = null;
            return null;
        }
    }

    /// <summary>Seconds a teleport may wait for its zone before it is released.</summary>
    private const float StuckSeconds = 30f;
    private static float rescued;

    public static void Tick()
    {
        Tidy();
        // Ends the respawn timer once the player exists again or the game no longer waits. The
        // next wait then starts a fresh clock.
        if (respawnSince >= 0f)
        {
            if (Game.instance == null || Player.m_localPlayer != null || !Game.instance.WaitingForRespawn()) respawnSince = -1f;
        }
        // The part below runs at most once per second of unscaled time. Tidy above runs on every
        // call and keeps its own five-second clock.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;

        Player player = Player.m_localPlayer;
        // Leaving the teleport clears the watch, so the next teleport can warn again.
        if (player == null || !player.IsTeleporting())
        {
            warned = null;
            stalled = false;
            return;
        }
        if (warned != player)
        {
            warned = player;
            stalled = false;
        }
        // Warns once per teleport, on the first check at which the timer has reached 20 seconds.
        if (stalled || timer == null || (float)timer.GetValue(player) < 20f) return;

        stalled = true;
        Plugin.Log?.LogWarning("Teleport still loading after 20 seconds: " + Report());
    }

    /// <summary>Sweeps the object table every TidyEvery seconds, whether or not anything
    /// failed, and says so at most once a minute.</summary>
    private static void Tidy()
    {
        if (Time.unscaledTime < nextTidy) return;
        nextTidy = Time.unscaledTime + TidyEvery;
        // Not a failure sweep, so it respects the growing gap. Once idle, the five-second tidy
        // really sweeps only every 30 s.
        int removed = SweepThrottled();
        if (removed <= 0) return;
        tidied += removed;
        repaired += removed;
        // Removed records are counted on every sweep, but the log line appears at most once a
        // minute.
        if (Time.unscaledTime - saidTidy < 60f) return;
        saidTidy = Time.unscaledTime;
        Plugin.Log?.LogInfo($"Broken records removed from the world object table: {removed} (total {tidied}); "
            + "most often: " + Culprits() + ". They are left by whoever destroys an object bypassing "
            + "ZNetScene.Destroy; the game crashes on them.");
    }

    /// <summary>One paragraph for the log: what fails and how often, whether the teleport
    /// advanced, and which kinds of record broke most often.</summary>
    public static string Report()
    {
        // The flag is on only for the duration of Snapshot, and finally clears it even if Snapshot
        // throws.
        reporting = true;
        try { return Snapshot(); }
        finally { reporting = false; }
    }

    private static string Snapshot()
    {
        object managers = updater?.GetValue(null);
        // Counts m_update only if it is an ICollection. Any missing piece reads as 0.
        int updates = managers == null ? 0 : ((scratch?.GetValue(managers) as ICollection)?.Count ?? 0);
        Player player = Player.m_localPlayer;
        string teleport = "none";
        if (player != null && player.IsTeleporting() && target != null && timer != null)
        {
            // The target position is read only while teleporting, and only when both reflected
            // fields resolved.
            var pos = (Vector3)target.GetValue(player);
            bool ready = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(pos);
            teleport = $"{(float)timer.GetValue(player):0.0}s target={pos} areaReady={ready}";
        }
        int audio = 0;
        string firstSound = "none";
        foreach (IMonoUpdater item in ZSFX.Instances)
        {
            ZSFX sfx = item as ZSFX;
            // Counts ZSFX components without an AudioSource and skips the rest.
            if (sfx == null || sfx == null || sfx.GetComponent<AudioSource>() != null) continue;
            audio++;
            if (firstSound == "none")
            {
                firstSound = sfx.name;
                // Walks up the parents so the first such sound is named by its full path, for
                // example "Root/Child/sfx".
                for (Transform t = sfx.transform.parent; t != null; t = t.parent) firstSound = t.name + "/" + firstSound;
            }
        }
        return $"loading: teleport={teleport}; native scratch={updates}; ZSFX without audio={audio} first={firstSound}; "
            + $"Player.FixedUpdate errors={playerErrors}; ZNetScene streaming errors={sceneErrors}, "
            + $"broken scene records removed {repaired} (of them before a crash {tidied}); objects in table {ZNetScene.instance?.m_instances?.Count ?? 0}; "
            + "broke most often: " + Culprits(5);
    }

    /// <summary>While the game waits to respawn the local player: after ten seconds a loaded
    /// zone counts as ready once no registered object is still missing there, and after a
    /// minute in any case, so the respawn does not hang on a black screen.</summary>
    private static bool Respawning(ZNetScene scene, Vector3 point, ref bool ready)
    {
        Game game = Game.instance;
        // Returns false when no respawn is pending, which leaves the result to the teleport logic
        // in the caller.
        if (game == null || Player.m_localPlayer != null || !game.WaitingForRespawn())
        {
            respawnSince = -1f;
            return false;
        }
        // The first false area check of a respawn starts the clock and keeps waiting.
        if (respawnSince < 0f)
        {
            respawnSince = Time.unscaledTime;
            return true;
        }
        float waited = Time.unscaledTime - respawnSince;
        // Under ten seconds, or without the needed managers, the area stays not ready. Returning
        // true still keeps the teleport release out of it.
        if (waited < 10f || scene == null || ZoneSystem.instance == null
            || ZDOMan.instance == null) return true;
        Vector2s zone = ZoneSystem.GetZone(point);
        // An unloaded zone always waits, even past a minute, because nothing in it could be
        // counted.
        if (!ZoneSystem.instance.IsZoneLoaded(zone)) return true;
        int missing = 0, pass = 0;
        try
        {
            sector.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), sector, null);
            // Two kinds of absent and only one of them means waiting: a prefab nothing
            // registered will never spawn however long this waits. A prefab that IS
            // registered is a record still streaming in, and it gets the longer wait.
            foreach (ZDO obj in sector)
            {
                if (obj == null) continue;
                int prefab = obj.GetPrefab();
                // Skips unregistered prefabs, which will never spawn, and objects that already
                // have an instance. What is left is a registered record with no object yet.
                if (prefab == 0 || scene.GetPrefab(prefab) == null || scene.FindInstance(obj) != null) continue;
                if (failedPrefabs.Contains(prefab)) pass++;     // crashed while spawning - not going to appear either
                else missing++;
            }
        }
        catch (Exception ex) { Guard.Report("respawn: zone readiness", ex); return true; }
        finally { sector.Clear(); }
        // Example: at 15 s with 2 records missing it keeps waiting. At 15 s with only failed ones
        // left it releases. At 60 s it releases whatever remains.
        if (missing > 0 && waited < 60f) return true;
        ready = true;
        // respawnSaid starts at 0, so this line is logged at most once every 30 s of unscaled
        // time.
        if (Time.unscaledTime - respawnSaid > 30f)
        {
            respawnSaid = Time.unscaledTime;
            Plugin.Log?.LogWarning($"Respawn: zone at {point} not built in {waited:0} s (failing {pass}, still waiting {missing}) - releasing, "
                + "so we do not hang on a black screen. " + Report());
        }
        return true;
    }
    private static float respawnSaid;

    [HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
    private static class Scene_AreaReady
    {
        private static void Prefix()
        {
            // During a local teleport, every area check can also clear dead entries, at most once
            // a second through the failure throttle.
            if (!reporting && Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting())
                repaired += SweepThrottled(true);
        }

        private static void Postfix(ZNetScene __instance, Vector3 point, ref bool __result)
        {
            // True results pass through, and so do checks made while Report runs. This prevents
            // Report, Respawning and IsAreaReady from calling one another again.
            if (__result || reporting) return;
            // A pending respawn takes over completely, so the teleport timer is not consulted for
            // it.
            if (Respawning(__instance, point, ref __result)) return;
            Player player = Player.m_localPlayer;
            if (player == null || !player.IsTeleporting() || timer == null) return;
            // 30 s on purpose: later than the 20 s the log warns at, so the warning comes
            // first and the release only after it.
            float elapsed;
            try { elapsed = (float)timer.GetValue(player); }
            catch { return; }
            if (elapsed < 30f) return;
            // Forces the check to succeed after 30 s of teleport timer and opens the grace window.
            __result = true;
            RuntimeDiagnostics.Grace.Begin(player);
            // The release itself can happen on every check, but its log line is kept to once every
            // 30 s.
            if (Time.unscaledTime - rescued < 30f) return;
            rescued = Time.unscaledTime;
            Plugin.Log?.LogWarning($"Zone not built in {elapsed:0} s - releasing the teleport so we do not hang on a black screen. "
                + RuntimeDiagnostics.Report());
        }
    }

    internal static class Grace
    {
        private const float GraceSeconds = 20f;
        private static float until;
        /// <summary>
        /// Uses scaled game time, unlike the unscaled clocks elsewhere in this class.
        /// </summary>
        internal static bool On { get { return Time.time < until; } }

        internal static void Begin(Player p)
        {
            // Calling Begin again while the window is open neither extends it nor repeats the
            // message.
            if (On) return;
            until = Time.time + GraceSeconds;
            // Once, at the start of the window.
            if (p != null) p.Message(MessageHud.MessageType.Center,
                L.Id("ui.loading.grace", "The world is still loading - you are protected for a moment"));
        }

        internal static void End() { until = 0f; }

        /// <summary>Ends the protection as soon as the local player attacks or the area
        /// around them is ready.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's update counts, and nothing is ended while the teleport
                // is still running.
                if (!On || __instance != Player.m_localPlayer || __instance.IsTeleporting()) return;
                // Never in combat, and never once the world around the player is ready.
                if (__instance.InAttack() || ZNetScene.instance == null
                    || ZNetScene.instance.IsAreaReady(__instance.transform.position)) End();
            }
        }

        /// <summary>
        /// A prefix that returns false skips RPC_Damage, so while the window is on, every damage
        /// call on the local player is dropped before other patches see it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Shelter
        {
            // Runs before other patches of the damage call.
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance) { return !On || __instance != Player.m_localPlayer; }
        }
    }

    /// <summary>At the end of a scene: a session summary when anything went wrong, then a
    /// clean slate for the next one.</summary>
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    private static class Scene_End
    {
        private static void Postfix()
        {
            // Summary is logged only if something was repaired or crashed in this scene.
            if (repaired > 0 || sceneErrors > 0 || playerErrors > 0)
                Plugin.Log?.LogInfo($"Session total: broken records removed {repaired} (before a crash {tidied}), "
                    + $"object stream crashes {sceneErrors}, Player.FixedUpdate crashes {playerErrors}; "
                    + "broke most often: " + Culprits(5));
            // Sweep timing, the respawn timers, lastRescueSay and the grace window are not reset
            // here and carry over into the next scene.
            culprits.Clear();
            repaired = sceneErrors = playerErrors = 0;
            next = 0f;
            warned = null;
            stalled = false;
            saidAt = 0f;
            failedPrefabs.Clear();
            missingPrefabs.Clear();
            rescued = 0f;
            nextTidy = 0f;
            saidTidy = 0f;
            tidied = 0;
        }
    }
}
