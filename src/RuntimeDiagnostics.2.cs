using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class RuntimeDiagnostics
    {
        private static int playerErrors;
        private static int sceneErrors;
        private static float next;
        private static Player warned;
        private static bool stalled;

        private const System.Reflection.BindingFlags Fields = System.Reflection.BindingFlags.Instance
                                                            | System.Reflection.BindingFlags.Static
                                                            | System.Reflection.BindingFlags.Public
                                                            | System.Reflection.BindingFlags.NonPublic;

        private static readonly System.Reflection.FieldInfo timer =
            typeof(Player).GetField("m_teleportTimer", Fields);

        private static readonly System.Reflection.FieldInfo target =
            typeof(Player).GetField("m_teleportTargetPos", Fields);

        private static readonly Type updaterType = typeof(Player).Assembly.GetType("MonoUpdaters");

        private static readonly System.Reflection.FieldInfo updater =
            updaterType == null ? null : updaterType.GetField("s_instance", Fields);

        private static readonly System.Reflection.FieldInfo scratch =
            updaterType == null ? null : updaterType.GetField("m_update", Fields);

        private static readonly System.Reflection.MethodInfo updateTeleport =
            AccessTools.Method(typeof(Player), "UpdateTeleport");

        private static float lastRescueSay = -100f;

        private static readonly Dictionary<string, int> culprits = new Dictionary<string, int>();

        private static float sweepGap = 1f;
        private static float sweptAt = -100f;
        private static float sweepAllowedAt;
        private const float SweepMin = 1f;
        private const float SweepMax = 30f;

        // Префабы, создать которые не вышло, - только по одному разу в сессию, чтобы
        // лечение не превратилось в жалобу каждый кадр, пока один объект мешает всему.
        private static readonly HashSet<int> failedPrefabs = new HashSet<int>();

        private static readonly HashSet<int> missingPrefabs = new HashSet<int>();

        private const float StuckSeconds = 30f;

        private static float respawnSince = -1f;
        private static float rescued;
        private static float respawnSaid;

        private const float TidyEvery = 5f;
        private static float nextTidy;
        private static readonly List<ZDO> sector = new List<ZDO>();
        private static float saidTidy;
        private static int tidied;

        private static bool reporting;
        private static bool teleportStepped;

        private static int repaired;
        private static float saidAt;

        public static void Tick()
        {
            Tidy();

            // Respawn waiting is reset here too, so a finished respawn leaves no stale start time
            // even when IsAreaReady is not called.
            if (respawnSince >= 0f)
            {
                if (Game.instance == null || Player.m_localPlayer != null || !Game.instance.WaitingForRespawn())
                {
                    respawnSince = -1f;
                }
            }

            // The teleport check runs at most once per second of unscaled time.
            if (Time.unscaledTime < next)
            {
                return;
            }

            next = Time.unscaledTime + 1f;
            Player p = Player.m_localPlayer;
            if (p == null || !p.IsTeleporting())
            {
                warned = null;
                stalled = false;
                return;
            }

            if (warned != p)
            {
                warned = p;
                stalled = false;
            }

            // One warning per teleport: stalled stays set until the teleport ends or the local
            // player object changes.
            if (stalled || timer == null || (float)timer.GetValue(p) < 20f)
            {
                return;
            }

            stalled = true;
            Plugin.Log?.LogWarning("Teleport still loading after 20 seconds: " + Report());
        }

        public static string Report()
        {
            // The flag keeps IsAreaReady, which Snapshot calls, from sweeping or forcing a release
            // while the report is being built.
            reporting = true;
            try
            {
                return Snapshot();
            }
            finally
            {
                reporting = false;
            }
        }

        private static string Snapshot()
        {
            object u = updater?.GetValue(null);
            // The pending count is read by reflection and becomes 0 if the type, field or instance
            // is absent, or the value is not a collection.
            int pend = u == null ? 0
                : (scratch?.GetValue(u) as System.Collections.ICollection)?.Count ?? 0;

            Player p = Player.m_localPlayer;
            string where = "none";
            if (p != null && p.IsTeleporting() && target != null && timer != null)
            {
                var pos = (UnityEngine.Vector3)target.GetValue(p);
                bool ready = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(pos);
                where = string.Format("{0:0.0}s target={1} areaReady={2}", (float)timer.GetValue(p), pos, ready);
            }

            int orphans = 0;
            string worst = "none";

            // Only the first ZSFX without an AudioSource is named, with its full hierarchy path;
            // the rest are only counted.
            foreach (IMonoUpdater x in ZSFX.Instances)
            {
                if (x is ZSFX s && s != null && s.GetComponent<AudioSource>() == null)
                {
                    orphans++;
                    if (worst == "none")
                    {
                        worst = s.name;
                        for (Transform t = s.transform.parent; t != null; t = t.parent)
                        {
                            worst = t.name + "/" + worst;
                        }
                    }
                }
            }

            return string.Format("loading: teleport={0}; native scratch={1}; ZSFX without audio={2} first={3}; ",
                               where, pend, orphans, worst)
                 + string.Format("Player.FixedUpdate errors={0}; ZNetScene streaming errors={1}, ", playerErrors, sceneErrors)
                 + String.Format("битых записей в сцене убрано {0} (из них до падения {1}); объектов в таблице {2}; ", repaired, tidied, (ZNetScene.instance?.m_instances?.Count ?? 0))
                 + "ломались чаще всего: " + Culprits(5);
        }
        /// <summary>
        /// Раз в пару секунд таблица чистится сама, чтобы мешанина не копилась до стены.
        /// </summary>
        private static void Tidy()
        {
            if (Time.unscaledTime < nextTidy)
            {
                return;
            }

            nextTidy = Time.unscaledTime + TidyEvery;

            // The periodic tidy is capped both by TidyEvery and by the sweep backoff, so with
            // nothing to find it runs at most once per 30 s.
            int n = SweepThrottled();
            if (n <= 0)
            {
                return;
            }

            tidied += n;
            repaired += n;

            // Removed entries are still counted every time; only the log line is limited to one
            // per minute.
            if (Time.unscaledTime - saidTidy < 60f)
            {
                return;
            }

            saidTidy = Time.unscaledTime;
            Plugin.Log?.LogInfo($"В таблице объектов мира убрано битых записей: {n} (всего {tidied}); " +
                                $"чаще всего: {Culprits(3)}. Их оставляет тот, кто сносит объект мимо ZNetScene.Destroy; игра на таких падает.");
        }

        public static bool Hurt => repaired > 0 || sceneErrors > 0 || playerErrors > 0;

        public static int Repaired => repaired;
        public static int Tidied => tidied;
        public static int SceneErrors => sceneErrors;
        public static int PlayerErrors => playerErrors;

        public static List<KeyValuePair<string, int>> Worst(int top)
        {
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(culprits);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            if (list.Count > top)
            {
                list.RemoveRange(top, list.Count - top);
            }

            return list;
        }

        private static string Name(ZDO zdo)
        {
            try
            {
                return zdo == null ? "?" : (StringUtils.StringFromHash(zdo.GetPrefab()) ?? "?");
            }
            catch
            {
                return "?";
            }
        }

        private static string Culprits(int top = 3)
        {
            if (culprits.Count == 0)
            {
                return "никого";
            }

            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(culprits);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < list.Count && i < top; i++)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(list[i].Key).Append(' ').Append(list[i].Value);
            }

            if (list.Count > top)
            {
                sb.Append(" и ещё видов: ").Append(list.Count - top);
            }

            return sb.ToString();
        }

        private static int SweepThrottled(bool failed = false)
        {
            // A sweep after a streaming failure ignores the backoff and only keeps SweepMin
            // between runs; the periodic sweep waits for the backoff window.
            if (failed ? Time.unscaledTime - sweptAt < SweepMin : Time.unscaledTime < sweepAllowedAt)
            {
                return 0;
            }

            sweptAt = Time.unscaledTime;
            int n;
            try
            {
                n = Sweep();
            }
            catch
            {
                n = 0;
            }

            // Backoff: each empty sweep doubles the gap up to SweepMax, and any find resets it to
            // SweepMin. Starting from 1 s, empty sweeps give 2, 4, 8, 16, 30, 30 s.
            sweepGap = n > 0 ? SweepMin : Mathf.Min(SweepMax, sweepGap * 2f);
            sweepAllowedAt = Time.unscaledTime + sweepGap;
            return n;
        }

        private static int Sweep()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_instances == null)
            {
                return 0;
            }

            List<ZDO> dead = null;
            // Collect first, remove afterwards: removing from m_instances while enumerating it
            // would throw on the next MoveNext.
            foreach (KeyValuePair<ZDO, ZNetView> pair in scene.m_instances)
            {
                ZNetView view = pair.Value;
                // An entry is broken when its view was destroyed without going through
                // ZNetScene.Destroy, or the view lost its ZDO; the game fails on such entries, so
                // they are dropped.
                if (view == null || view.GetZDO() == null)
                {
                    (dead ?? (dead = new List<ZDO>())).Add(pair.Key);
                }
            }

            if (dead == null)
            {
                return 0;
            }

            foreach (ZDO zdo in dead)
            {
                scene.m_instances.Remove(zdo);

                string name = Name(zdo);

                // Only a non-persistent shield effect owned by this client is also destroyed as a
                // ZDO; every other broken entry only leaves the local table.
                if (zdo != null && zdo.GetPrefab() == "vfx_StaffShield".GetStableHashCode()
                    && !zdo.Persistent && zdo.IsOwner())
                {
                    ZDOMan.instance?.DestroyZDO(zdo);
                }

                // TryGetValue leaves c at 0 for a new name, so the first hit stores 1.
                culprits.TryGetValue(name, out int c);
                culprits[name] = c + 1;
            }

            return dead.Count;
        }

        /// <summary>
        /// Returns true while the game is waiting for a respawn, so the teleport release below is
        /// skipped. ready is set to true only after at least 10 s, once the point's zone is loaded,
        /// and then only when no creatable object is still waiting or 60 s have passed.
        /// </summary>
        private static bool Respawning(ZNetScene scene, Vector3 point, ref bool ready)
        {
            Game game = Game.instance;
            if (game == null || Player.m_localPlayer != null || !game.WaitingForRespawn())
            {
                respawnSince = -1f;
                return false;
            }

            // The first call only records when waiting began.
            if (respawnSince < 0f)
            {
                respawnSince = Time.unscaledTime;
                return true;
            }

            float waited = Time.unscaledTime - respawnSince;
            if (waited < 10f || scene == null || ZoneSystem.instance == null || ZDOMan.instance == null)
            {
                return true;
            }

            Vector2s zone = ZoneSystem.GetZone(point);
            if (!ZoneSystem.instance.IsZoneLoaded(zone))
            {
                return true;
            }

            int missing = 0;
            int gone = 0;
            try
            {
                sector.Clear();
                ZDOMan.instance.FindSectorObjects(
                    zone, new SimulationDistance(1, 0, false), sector, null);
                foreach (ZDO zdo in sector)
                {
                    if (zdo == null)
                    {
                        continue;
                    }

                    int prefab = zdo.GetPrefab();
                    // Hash 0, prefabs this scene does not know and objects that already have an
                    // instance are not waited for.
                    if (prefab == 0 || scene.GetPrefab(prefab) == null || scene.FindInstance(zdo) != null)
                    {
                        continue;
                    }

                    // Prefabs that already failed to create are not expected to appear, so they
                    // are counted apart and do not delay the release.
                    if (failedPrefabs.Contains(prefab))
                    {
                        gone++;
                    }
                    else
                    {
                        missing++;
                    }
                }
            }
            catch (Exception e)
            {
                Guard.Report("возрождение: готовность зоны", e);
                return true;
            }
            finally
            {
                // The shared list is cleared in finally so that a failed search leaves no ZDOs
                // behind for the next call.
                sector.Clear();
            }

            // Objects still waiting hold the respawn for up to StuckSeconds * 2, which is 60 s.
            if (missing > 0 && waited < StuckSeconds * 2f)
            {
                return true;
            }

            ready = true;
            if (Time.unscaledTime - respawnSaid > 30f)
            {
                respawnSaid = Time.unscaledTime;
                Plugin.Log?.LogWarning(
                    $"Возрождение: зона у {point} не собралась за {waited:0} с (не создаются {gone}, ещё ждут {missing})" +
                    " - отпускаем, чтобы не висеть в чёрном экране. " + Report());
            }

            return true;
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static class Player_TeleportStep
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    teleportStepped = true;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Player_Fixed
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    teleportStepped = false;
                }
            }

            private static Exception Finalizer(Player __instance, Exception __exception)
            {
                if (__exception == null || __instance != Player.m_localPlayer)
                {
                    return __exception;
                }

                // When FixedUpdate threw before UpdateTeleport ran for the local player, the
                // teleport step is run here so that a failing frame does not stop the teleport.
                // The exception is still passed on.
                if (!teleportStepped && updateTeleport != null
                    && __instance.IsTeleporting() && !__instance.IsDead())
                {
                    // Set before the call, so a second finalizer in the same frame does not step
                    // the teleport again.
                    teleportStepped = true;
                    try
                    {
                        updateTeleport.Invoke(__instance, new object[] { Time.fixedDeltaTime });
                    }
                    catch (Exception e)
                    {
                        Guard.Report("шаг телепорта", e);
                    }

                    if (Time.unscaledTime - lastRescueSay > 10f)
                    {
                        lastRescueSay = Time.unscaledTime;
                        Plugin.Log?.LogWarning("Кадр игрока упал до шага телепорта - телепорт продолжен отдельно: "
                            + __exception.GetType().Name + ": " + __exception.Message);
                    }
                }

                playerErrors++;
                Guard.Report("кадр игрока", __exception);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        private static class Scene_Streaming
        {
            /// <summary>
            /// The exception is swallowed so that one bad object does not stop streaming; broken
            /// entries are swept straight away.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                if (__exception == null)
                {
                    return null;
                }

                sceneErrors++;
                int n = SweepThrottled(true);
                repaired += n;

                if (sceneErrors == 1)
                {
                    Plugin.Log?.LogError("ZNetScene object streaming failed: " + __exception);
                }

                if (Time.unscaledTime - saidAt > 10f)
                {
                    saidAt = Time.unscaledTime;
                    Plugin.Log?.LogWarning(
                        $"ZNetScene object streaming failed ({sceneErrors} times); " +
                        $"broken entries removed: {n} (total {repaired}; most often: {Culprits()}). " +
                        $"{__exception.GetType().Name}: {__exception.Message}");
                }

                return null;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        private static class Scene_CreateObject
        {
            /// <summary>
            /// Returning false skips the original for prefab hashes this scene does not know and
            /// gives a null object; each hash is logged only once per session.
            /// </summary>
            private static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
            {
                if (__instance == null || zdo == null || __instance.m_namedPrefabs == null)
                {
                    return true;
                }

                int h;
                try
                {
                    h = zdo.GetPrefab();
                }
                catch
                {
                    return true;
                }

                // Hash 0 and prefabs that are registered go through the original.
                if (h == 0 || __instance.m_namedPrefabs.ContainsKey(h))
                {
                    return true;
                }

                __result = null;
                if (missingPrefabs.Add(h))
                {
                    Vector3 at;
                    try
                    {
                        at = zdo.GetPosition();
                    }
                    catch
                    {
                        at = Vector3.zero;
                    }

                    bool server = false;
                    try
                    {
                        server = ZNet.instance != null && ZNet.instance.IsServer();
                    }
                    catch
                    {
                    }

                    Plugin.Log?.LogWarning(server
                        ? $"Network object skipped (harmless, not a crash): prefab hash {h} at {at} belongs to no loaded mod; " +
                          "it was saved by a mod that is not installed now, and the game deletes it from the world."
                        : $"Network object skipped (harmless, not a crash): prefab hash {h} at {at} is not registered on this client; " +
                          "the server has a mod or version this client lacks. Use the same mods and versions as the server.");
                }

                return false;
            }

            /// <summary>
            /// A failed creation yields null instead of an exception, so the loading loop carries
            /// on; the log uses failedPrefabs for once per prefab, and Respawning reads it.
            /// </summary>
            private static Exception Finalizer(ZDO zdo, Exception __exception, ref GameObject __result)
            {
                if (__exception == null)
                {
                    return null;
                }

                int h = 0;
                // If reading the hash throws, h stays 0, and all such failures share one log line.
                try
                {
                    h = zdo != null ? zdo.GetPrefab() : 0;
                }
                catch
                {
                }

                if (failedPrefabs.Add(h))
                {
                    Plugin.Log?.LogError($"Could not create a world object ({StringUtils.StringFromHash(h)}), skipped to keep the rest loading: " + __exception);
                }

                __result = null;
                return null;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
        private static class Scene_AreaReady
        {
            private static void Prefix()
            {
                Player p = Player.m_localPlayer;
                if (!reporting && p != null && p.IsTeleporting())
                {
                    repaired += SweepThrottled(true);
                }
            }
            private static void Postfix(ZNetScene __instance, Vector3 point, ref bool __result)
            {
                // Only a false answer outside reporting is considered for a forced release.
                if (__result || reporting)
                {
                    return;
                }

                if (Respawning(__instance, point, ref __result))
                {
                    return;
                }

                Player p = Player.m_localPlayer;
                if (p == null || !p.IsTeleporting() || timer == null)
                {
                    return;
                }

                float t;
                try
                {
                    t = (float)timer.GetValue(p);
                }
                catch
                {
                    return;
                }

                // After 30 s of teleport the area is reported ready and the player is shielded for
                // a while; the log line is limited to once per 30 s.
                if (t < 30f)
                {
                    return;
                }

                __result = true;
                Grace.Begin(p);

                if (Time.unscaledTime - rescued < 30f)
                {
                    return;
                }

                rescued = Time.unscaledTime;
                Plugin.Log?.LogWarning($"Зона не собралась за {t:0} с - отпускаем телепорт, чтобы не висеть в чёрном экране. " + Report());
            }
        }

        internal static class Grace
        {
            private const float GraceSeconds = 20f;
            private static float until;

            /// <summary>
            /// Uses scaled game time, unlike the unscaled timers above, so a paused game does not
            /// use up the shield.
            /// </summary>
            internal static bool On => Time.time < until;

            internal static void Begin(Player p)
            {
                // A running shield is not extended by further forced releases.
                if (On)
                {
                    return;
                }

                until = Time.time + GraceSeconds;
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, L.Id("ui.loading.grace", "The world is still loading - you are protected for a moment"));
                }
            }

            internal static void End()
            {
                until = 0f;
            }

            [HarmonyPatch(typeof(Player), "Update")]
            private static class Tick
            {
                private static void Postfix(Player __instance)
                {
                    // The shield ends early once the player attacks or the area around the player
                    // is actually ready; while teleporting it is kept.
                    if (!On || __instance != Player.m_localPlayer || __instance.IsTeleporting())
                    {
                        return;
                    }

                    if (__instance.InAttack() || ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(__instance.transform.position))
                    {
                        End();
                    }
                }
            }

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            private static class Shelter
            {
                /// <summary>
                /// Runs first and skips RPC_Damage for the local player while shielded, so no later
                /// damage prefix runs either.
                /// </summary>
                [HarmonyPriority(Priority.First)]
                private static bool Prefix(Character __instance)
                {
                    return !On || __instance != Player.m_localPlayer;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Player_Death_Respawn
        {
            private static Exception Finalizer(Player __instance, Exception __exception)
            {
                if (__exception == null || __instance == null || __instance != Player.m_localPlayer)
                {
                    return __exception;
                }

                Guard.Report("смерть игрока", __exception);
                try
                {
                    Game game = Game.instance;
                    // A respawn is only requested if the broken death left the player dead and no
                    // respawn is pending already; the exception is always swallowed for the local
                    // player.
                    if (game != null && !game.WaitingForRespawn() && __instance.IsDead())
                    {
                        game.RequestRespawn(10f, true);
                        Plugin.Log?.LogWarning("Смерть оборвалась на ошибке - возрождение запрошено само: "
                            + __exception.GetType().Name + ": " + __exception.Message);
                    }
                }
                catch (Exception e)
                {
                    Guard.Report("смерть игрока: возрождение", e);
                }

                return null;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Scene_End
        {
            private static void Postfix()
            {
                if (repaired > 0 || sceneErrors > 0 || playerErrors > 0)
                {
                    Plugin.Log?.LogInfo($"Итог сеанса: битых записей убрано {repaired} (до падения {tidied}), " +
                        $"падений потока объектов {sceneErrors}, падений в Player.FixedUpdate {playerErrors}; " +
                        $"чаще всего ломались: {Culprits(5)}");
                }

                // Per-session state is reset when the scene is destroyed, so the counters, the
                // prefab once-only sets and the backoff timers start fresh in the next world. The
                // sweep backoff and the respawn timer are left as they are.
                culprits.Clear();

                repaired = sceneErrors = playerErrors = 0;
                next = 0f;
                warned = null;
                stalled = false;
                saidAt = 0f;
                failedPrefabs.Clear();
                missingPrefabs.Clear();
                rescued = 0f;
                nextTidy = saidTidy = 0f;
                tidied = 0;
            }
        }
    }
}
