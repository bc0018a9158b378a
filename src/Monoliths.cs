/*
 * Handles rune monoliths: each stone glows while it can still be drained, and draining it pays
 * passive-tree points that are tracked per character and per world. MonolithRunes runs on each
 * stone and every frame picks a glow colour from shared state: personal unique keys, world keys
 * and the stone's ZDO. In Monoliths, KeyAt builds a place key, and Stamp adds the stone's
 * generation so that Renew makes a stone drainable again. Drain records the keys and queues a
 * delayed reward, which the Harmony patches at the end deliver. Count merges world and personal
 * records so each place is counted once.
 */
namespace PassiveTree
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using HarmonyLib;

    /// <summary>
    /// Drives the emissive glow of one monolith; it binds to its stone renderers lazily on the
    /// first Update and refreshes state on a slower timer than it repaints.
    /// </summary>
    public sealed class MonolithRunes : MonoBehaviour
    {
        /// <summary>
        /// Reads the shared corrupt flag from the ZDO of the nearest ZNetView in the stone's
        /// parents; returns false when there is no view or it is not valid.
        /// </summary>
        public static bool IsCorrupt(GameObject mono)
        {
            var view = mono != null ? mono.GetComponentInParent<ZNetView>() : null;
            return view != null && view.IsValid() && view.GetZDO().GetBool(CorruptKey, false);
        }

        /// <summary>
        /// ZDO field hash for the corrupt flag, shared by IsCorrupt, Toggle and the glow refresh.
        /// </summary>
        public static readonly int CorruptKey = "pt_mono_corrupt".GetStableHashCode();

        /// <summary>
        /// Flips the corrupt flag and returns the new value. A missing or invalid view also returns
        /// false, so that result alone cannot tell "turned off" from "could not toggle".
        /// </summary>
        public static bool Toggle(GameObject mono)
        {
            var view = mono != null ? mono.GetComponentInParent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;
            // Ownership is requested before the write; the new value is then written to the ZDO
            // straight away.
            if (!view.IsOwner()) view.ClaimOwnership();
            bool next = !view.GetZDO().GetBool(CorruptKey, false);
            view.GetZDO().Set(CorruptKey, next);
            return next;
        }

        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Emission colours for a stone that can still be drained and for a corrupted one.
        /// Components above 1 make the glow brighter than plain white; Update scales them by the
        /// pulse.
        /// </summary>
        private static readonly Color Live = new Color(0.90f, 2.72f, 2.80f);
        private static readonly Color Spent = new Color(0.35f, 0.90f, 1.40f);
        private static readonly Color CorruptLive = new Color(2.80f, 0.32f, 0.22f);

        /// <summary>
        /// Only renderers that carry a stone material with an emission slot. Destroyed entries are
        /// pruned during painting.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        private bool corrupt;
        /// <summary>
        /// Repaint at most ten times a second; the heavier state checks run at most four times a
        /// second.
        /// </summary>
        private const float PaintStep = 0.1f;
        private const float StateStep = 0.25f;
        private MaterialPropertyBlock block;
        private string key;
        private float nextPaint;
        private float nextState;
        /// <summary>
        /// Cached between state refreshes; either one makes the stone render dark.
        /// </summary>
        private bool drained;
        private bool guarded;
        /// <summary>
        /// Set by Bind so that binding happens once, on the first Update rather than in Awake.
        /// </summary>
        private bool bound;

        /// <summary>
        /// Throttled glow update. It does nothing while no bound renderer is visible, refreshes the
        /// drained, corrupt and guarded flags every StateStep, then either blacks out the emission
        /// or applies a pulsing colour.
        /// </summary>
        private void Update()
        {
            if (!this.bound) this.Bind();
            // The Visible check keeps off-screen stones from touching property blocks; it also
            // skips their state refresh.
            if (this.renderers.Count == 0 || Time.time < this.nextPaint || !this.Visible()) return;
            this.nextPaint = Time.time + PaintStep;
            if (Time.time >= this.nextState)
            {
                this.nextState = Time.time + StateStep;
                this.drained = Monoliths.Drained(Player.m_localPlayer, this.key);
                this.corrupt = MonolithRunes.IsCorrupt(this.gameObject);
                double until;
                // A stone whose guards were beaten in this world, or whose guards are on cooldown,
                // counts as guarded; the cooldown end time is not used here.
                this.guarded = MonolithGuards.WorldWon(this.transform.position)
                    || MonolithGuards.Cooldown(this.transform.position, out until);
            }
            // A drained or guarded stone gets black emission, so it visibly stops glowing.
            if (this.guarded || this.drained)
            {
                // The loop walks backwards so that RemoveAt on a destroyed renderer does not skip
                // the next entry.
                for (int i = this.renderers.Count - 1; i >= 0; i--)
                {
                    var r = this.renderers[i];
                    if (r == null) { this.renderers.RemoveAt(i); continue; }
                    // The shared block is cleared and then refilled from this renderer, so values
                    // from the previous renderer never carry over and the renderer's other
                    // overrides are kept.
                    this.block.Clear();
                    r.GetPropertyBlock(this.block);
                    this.block.SetColor(EmissionColor, Color.black);
                    r.SetPropertyBlock(this.block);
                }
                return;
            }
            // Position-based phase keeps neighbouring stones out of step. For example, a stone at
            // x=100, z=200 gets 17 + 22 = 39 radians.
            float offset = this.transform.position.x * 0.17f + this.transform.position.z * 0.11f;
            float speed = this.drained ? 0.42f : 1.05f;
            // Two slow sines around 0.68 keep pulse within 0.36 to 1.00.
            float pulse = 0.68f
                + 0.20f * Mathf.Sin(Time.time * speed + offset)
                + 0.12f * Mathf.Sin(Time.time * speed * 0.43f + offset * 1.71f + 1.3f);
            // For a live stone this maps pulse 0.36 to 1.00 onto power 0.712 to 1.0; pulse 0.68
            // gives 0.856.
            float power = this.drained ? 0.72f + 0.34f * pulse : 0.55f + 0.45f * pulse;
            Color colour = (this.corrupt ? CorruptLive : (this.drained ? Spent : Live)) * power;
            for (int i = this.renderers.Count - 1; i >= 0; i--)
            {
                var r = this.renderers[i];
                if (r == null) { this.renderers.RemoveAt(i); continue; }
                this.block.Clear();
                r.GetPropertyBlock(this.block);
                this.block.SetColor(EmissionColor, colour);
                r.SetPropertyBlock(this.block);
            }
        }

        /// <summary>
        /// True if at least one bound renderer is currently seen by any camera.
        /// </summary>
        private bool Visible()
        {
            for (int i = 0; i < this.renderers.Count; i++)
                if (this.renderers[i] != null && this.renderers[i].isVisible) return true;
            return false;
        }

        /// <summary>
        /// Collects the stone's renderers once and caches the stone's place key.
        /// </summary>
        private void Bind()
        {
            // Set first so that a stone with no matching renderers is never scanned again.
            this.bound = true;
            this.key = Monoliths.KeyAt(this.transform.position);
            this.block = new MaterialPropertyBlock();
            foreach (var r in this.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped even when their material matches.
                if (r is ParticleSystemRenderer) continue;
                foreach (var mat in r.sharedMaterials)
                {
                    // Only materials whose name starts with the stone prefix and that expose
                    // _EmissionColor qualify; inactive children are included.
                    if (mat == null || !mat.name.StartsWith("PT_MonolithStone_")
                        || !mat.HasProperty("_EmissionColor")) continue;
                    this.renderers.Add(r);
                    // Break so a renderer with several matching materials is added only once.
                    break;
                }
            }
            // With nothing to paint, the component disables itself and Update stops running.
            if (this.renderers.Count == 0) base.enabled = false;
        }
    }

    /// <summary>
    /// Keys, counting, renewal, reward timing and visual effects for monolith draining.
    /// </summary>
    public static class Monoliths
    {
        /// <summary>
        /// PerStone, Cap and InWorld read config entries, treat a missing entry as 0 and clamp
        /// negative values to 0.
        /// </summary>
        public static int PerStone
        {
            get { return Plugin.PointsPerMonolith == null ? 0 : Mathf.Max(0, Plugin.PointsPerMonolith.Value); }
        }
        public static int Cap
        {
            get { return Plugin.MaxMonolithsCounted == null ? 0 : Mathf.Max(0, Plugin.MaxMonolithsCounted.Value); }
        }

        public static int InWorld
        {
            get { return Plugin.MonolithCount == null ? 0 : Mathf.Max(0, Plugin.MonolithCount.Value); }
        }

        /// <summary>
        /// Missing config gives 600; any configured value is raised to at least 100.
        /// </summary>
        public static int Apart
        {
            get { return Plugin.MonolithApart == null ? 600 : Mathf.Max(100, Plugin.MonolithApart.Value); }
        }

        /// <summary>
        /// Only world drained entries pay points; other world keys are ignored by Count and
        /// CountHere.
        /// </summary>
        internal static bool PaysPoints(string name)
        {
            return name != null
                && name.StartsWith(WorldDrainedPrefix, StringComparison.Ordinal);
        }

        public const string KeyPrefix = "pt.mono.";
        public const string WorldResetKey = "pov_monolith_reset_1";
        private const string WorldDrainedPrefix = "pov_mono_drained_";
        private const string MineResetKey = "pt.mono.reset.1";

        /// <summary>
        /// The world drained key this client has just set, so that OnKey can tell its own drain
        /// from one made elsewhere.
        /// </summary>
        private static string mineJustDrained;

        /// <summary>
        /// Мировой ключ отгона места: общий для всех, в отличие от личных ключей игрока.
        /// </summary>
        private static string WorldDrainedAt(Vector3 at)
        {
            // For example, a stone at x=123.6, z=-45.2 yields the prefix followed by "124_-45".
            return WorldDrainedPrefix
                + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        }

        /// <summary>
        /// Разовый сброс мировых зачётов отбитых камней. Выполняется только сервером.
        /// </summary>
        public static void ResetWorld()
        {
            // Runs only on the server while ZNet and ZoneSystem exist.
            var net = ZNet.instance;
            var zs = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zs == null) return;
            string had;
            // The reset marker makes this run once per world; a later call returns as soon as the
            // marker is found.
            if (WorldKeys.Get(WorldResetKey, out had)) return;
            int cleared = 0;
            // Iterates over a copy because entries are removed from WorldKeys during the loop.
            var done = new List<string>(WorldKeys.Lines());
            foreach (var k in done)
            {
                if (k == null || !k.StartsWith("pov_mono_won_", StringComparison.Ordinal)) continue;
                WorldKeys.Remove(k); cleared++;
            }
            // The marker is set even when nothing was removed, so an empty world is also marked
            // done.
            WorldKeys.Set(WorldResetKey);
            Plugin.Log?.LogInfo("[Монолит] зачёт мира сброшен: снято "
                + cleared + " отбитых камней");
        }

        public static void ResetMine(Player p)
        {
            // Clears every stone key from a character once, guarded by a flag in the character's
            // custom data; a player without custom data or uniques is left untouched.
            if (p == null || p.m_customData == null || p.m_uniques == null) return;
            if (p.m_customData.ContainsKey(MineResetKey)) return;
            p.m_customData[MineResetKey] = "1";
            // This removes both plain and generation-stamped stone keys, because all of them share
            // KeyPrefix.
            int cleared = p.m_uniques.RemoveWhere(
                k => k != null && k.StartsWith(KeyPrefix, StringComparison.Ordinal));
            if (cleared > 0) Plugin.Log?.LogInfo("[Монолит] у персонажа снято "
                + cleared + " прежних камней");
        }

        /// <summary>
        /// Builds the per-player stone key from rounded x and z. For example, (10.4, y, -3.6) gives
        /// KeyPrefix + "10_-4".
        /// </summary>
        public static string KeyAt(Vector3 at)
        {
            int x = Mathf.RoundToInt(at.x);
            int z = Mathf.RoundToInt(at.z);
            // The cast to uint puts z in the low 32 bits and x in the high 32 bits, so every
            // distinct (x, z) pair gets a distinct cache key.
            long ck = ((long)x << 32) ^ (uint)z;
            string cached;
            if (keyCache.TryGetValue(ck, out cached)) return cached;
            cached = KeyPrefix + x + "_" + z;
            // The cache stops growing at 20000 entries; keys beyond that are rebuilt on every
            // call.
            if (keyCache.Count < 20000) keyCache[ck] = cached;
            return cached;
        }
        private static readonly Dictionary<long, string> keyCache = new Dictionary<long, string>();

        /// <summary>
        /// A stone counts as drained only if the player holds its key stamped with the current
        /// generation, so renewing a stone clears this for everyone.
        /// </summary>
        public static bool Drained(Player p, string key)
        {
            return p != null && !string.IsNullOrEmpty(key) && p.HaveUniqueKey(Stamp(key));
        }

        /// <summary>
        /// Поколение камня: большее из записанного в мировых ключах и в ZDO камня.
        /// Каждое поколение даёт свой ключ отгона.
        /// </summary>
        private const string GenPrefix = "pov_mono_gen_";

        /// <summary>
        /// The same rounded "x_z" text that ends KeyAt and WorldDrainedAt keys.
        /// </summary>
        private static string PlaceOf(Vector3 at)
        {
            return Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        }

        public static int Generation(Vector3 at)
        {
            return Generation(PlaceOf(at));
        }

        /// <summary>
        /// Returns the higher of the world-key generation and the loaded stone's ZDO generation, or
        /// 0 when neither exists. An unparsable world value counts as 0.
        /// </summary>
        private static int Generation(string place)
        {
            int fromWorld = 0;
            string value; int gen;
            if (ZoneSystem.instance != null && WorldKeys.Get(GenPrefix + place, out value)
                && int.TryParse(value, out gen)) fromWorld = gen;
            ZDO zdo = StoneZdo(place);
            if (zdo == null) return fromWorld;
            int stamped = zdo.GetInt(GenKey, 0);
            return Mathf.Max(fromWorld, stamped);
        }

        public static readonly int GenKey = "pt_mono_gen".GetStableHashCode();

        /// <summary>ZDO камня на этом месте, если он загружен.</summary>
        private static ZDO StoneZdo(string place)
        {
            // Finds the stone through RuneMonolith.AtPlace; returns null when no stone is found
            // there or its view is invalid.
            var mono = RuneMonolith.AtPlace(place);
            var view = mono != null ? mono.View : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>
        /// Переносит поколение камня в мировые ключи, если оно выше уже записанного.
        /// </summary>
        internal static void Remember(Vector3 at)
        {
            // Copies a loaded stone's ZDO generation into the world keys, but only upward, so the
            // record never goes down.
            if (ZoneSystem.instance == null || Player.m_localPlayer == null) return;
            string place = PlaceOf(at);
            ZDO zdo = StoneZdo(place);
            if (zdo == null) return;
            int gen = zdo.GetInt(GenKey, 0);
            int known; string value;
            known = WorldKeys.Get(GenPrefix + place, out value)
                    && int.TryParse(value, out known) ? known : 0;
            if (gen <= known) return;
            // The entry is written as GenPrefix + place followed by a space and the number;
            // lookups use GenPrefix + place alone.
            WorldKeys.Set(GenPrefix + place + " " + gen);
        }

        /// <summary>
        /// Appends "#generation" to a stone key when the generation is above 0. For example,
        /// generation 2 turns KeyPrefix + "10_-4" into KeyPrefix + "10_-4#2", while generation 0
        /// leaves the key unchanged. A key with no '.' is returned as is.
        /// </summary>
        public static string Stamp(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            int at = key.LastIndexOf('.');
            if (at < 0) return key;
            int gen = Generation(key.Substring(at + 1));
            return gen > 0 ? key + "#" + gen : key;
        }

        public static string RenewRune { get { return "PT_GreatRuneOfAwakening"; } }

        /// <summary>
        /// Raises a stone's generation by one, which makes its stamped key new so every player can
        /// drain it again. Optionally costs one RenewRune item; returns false only when there is no
        /// player, no zone system, or the item is required but missing.
        /// </summary>
        public static bool Renew(Player p, Vector3 at, bool consume)
        {
            var zs = ZoneSystem.instance;
            if (p == null || zs == null) return false;
            // The item is found by the shared display name of its prefab, counting all quality
            // levels.
            if (consume)
            {
                var prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(RenewRune) : null;
                var itemName = prefab != null
                    ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : null;
                if (itemName == null || p.GetInventory().CountItems(itemName, -1, true) < 1) return false;
                p.GetInventory().RemoveItem(itemName, 1, -1, true);
            }
            string place = PlaceOf(at);
            // The new generation is built on the current maximum, so the ZDO and world records
            // both end at gen + 1.
            int gen = Generation(place);
            var mono = RuneMonolith.AtPlace(place);
            var view = mono != null ? mono.View : null;
            if (view != null && view.IsValid())
            {
                // Поколение в ZDO камня может записать только его хозяин.
                if (!view.IsOwner()) view.ClaimOwnership();
                // If ownership has not arrived yet, only the world key records the new generation.
                if (view.IsOwner()) view.GetZDO().Set(GenKey, gen + 1);
                else Plugin.Log?.LogWarning("[Монолит] " + place + ": запись камня чужая - обновление только у этого персонажа");
            }
            WorldKeys.Set(GenPrefix + place + " " + (gen + 1));
            // Guard state for this place is marked stale and forgotten so that fresh guards can be
            // woken below.
            MonolithGuards.MarkStale(p, at);
            MonolithGuards.Forget(at);
            if (Progress.Current != null) Progress.Current.AfterChange();
            var site = at + Vector3.up * 1.5f;
            Flash(site, Quaternion.identity, 1.2f);
            Glare(site + Vector3.up * 0.5f, 14f, 1.6f);
            p.Message(MessageHud.MessageType.Center,
                L.Id("ui.monoliths.renewed", "The runes wake anew - the monolith is whole again"));
            Plugin.Log?.LogInfo("[Монолит] обновлён " + place + ": поколение " + (gen + 1));
            // The wake attempt runs only when guards are enabled and the place is not already
            // beaten; each branch only logs diagnostics.
            if (MonolithGuards.On && !MonolithGuards.Won(p, at) && !MonolithGuards.Wake(p, at))
            {
                double until;
                Plugin.Log?.LogWarning("[Монолит] " + place + ": после обновления стражи не встали - live="
                    + MonolithGuards.Live + ", откат=" + MonolithGuards.Cooldown(at, out until)
                    + ", осада мира=" + MonolithGuards.SiegeLive(at, out until)
                    + ", сцена=" + (ZNetScene.instance != null));
            }
            else if (MonolithGuards.On && MonolithGuards.Won(p, at))
            {
                Plugin.Log?.LogWarning("[Монолит] " + place + ": после обновления камень всё ещё считается отбитым (поколение "
                    + Generation(place) + ")");
            }
            // Returns true once the rune is paid and the generation is written, whether or not the
            // guards woke.
            return true;
        }

        public static bool Drained(Player p, Vector3 at) { return Drained(p, KeyAt(at)); }

        /// <summary>
        /// Зачтённые камни без двойного счёта: мировые зачёты плюс личные ключи мест,
        /// которые мировым зачётом не покрыты.
        /// </summary>
        public static int Count(Player p)
        {
            // Personal stone keys are reduced to their "x_z" place by dropping KeyPrefix and any
            // "#generation" suffix, so renewals of one place count once.
            var places = new HashSet<string>(StringComparer.Ordinal);
            if (p != null && p.m_uniques != null)
                foreach (var k in p.m_uniques)
                {
                    if (k == null || !k.StartsWith(KeyPrefix, StringComparison.Ordinal)) continue;
                    string rest = k.Substring(KeyPrefix.Length);
                    int gen = rest.IndexOf('#');
                    places.Add(gen < 0 ? rest : rest.Substring(0, gen));
                }

            var worldKeys = new HashSet<string>(StringComparer.Ordinal);
            var worldPlaces = new HashSet<string>(StringComparer.Ordinal);
            foreach (var w in WorldKeys.EarnedAll(p ?? Player.m_localPlayer))
            {
                if (!PaysPoints(w.Name)) continue;
                string tail = w.Name.Substring(WorldDrainedPrefix.Length);
                // Drained world entries are kept per world and per place: the same place drained
                // in two worlds counts twice.
                worldKeys.Add(w.World + "|" + tail);
                worldPlaces.Add(tail);
            }
            // For example, world entries for "10_-4" in two worlds and personal keys for "10_-4#1"
            // and "50_60" give 2 + 1 = 3.
            int n = worldKeys.Count;
            foreach (var place in places)
                if (!worldPlaces.Contains(place)) n++;
            return n;
        }

        /// <summary>Камни, отбитые в этом мире.</summary>
        public static int CountHere(Player p)
        {
            // Counts paying world entries whose Here flag is set.
            int n = 0;
            foreach (var w in WorldKeys.EarnedAll(p ?? Player.m_localPlayer))
                if (w.Here && PaysPoints(w.Name)) n++;
            return n;
        }

        /// <summary>Максимум очков за камни.</summary>
        public static int PointsCap { get { return Cap * PerStone; } }

        /// <summary>
        /// Capped payout. For example, Count 7, Cap 5 and PerStone 2 give min(7, 5) * 2 = 10;
        /// PerStone 0 gives 0 without counting.
        /// </summary>
        public static int PointsFor(Player p)
        {
            int pay = PerStone;
            if (pay == 0) return 0;
            return Mathf.Min(Count(p), Cap) * pay;
        }

        /// <summary>
        /// Возвращает true только на первом отгоне камня в текущем поколении.
        /// </summary>
        public static bool Drain(Player p, Vector3 at)
        {
            // Returns false when the current-generation key is already held, so repeat drains do
            // nothing.
            if (p == null) return false;
            string key = KeyAt(at);
            if (p.HaveUniqueKey(Stamp(key))) return false;
            // Points are measured before the key is added, so the difference after it is exactly
            // this drain's gain.
            int before = PointsFor(p);

            p.AddUniqueKey(Stamp(key));

            // Мировой ключ ставится только при первом отгоне места в этом мире.
            var zs = ZoneSystem.instance;
            string worldKey = WorldDrainedAt(at);
            if (zs != null && !WorldKeys.Has(worldKey))
            {
                // The marker is set before WorldKeys.Set so OnKey recognises the change as this
                // client's own.
                mineJustDrained = worldKey;
                WorldKeys.Set(worldKey);
            }

            if (Progress.Current != null) Progress.Current.AfterChange();
            // The world key is set only once per place, but every successful drain refreshes
            // progress and notifies the boss logic.
            MonolithBoss.MonolithClosed(at);

            // The gain is 0 when the cap is reached or the place was already counted, as it is
            // after a renewal.
            Pose(p, PointsFor(p) - before);
            return true;
        }

        /// <summary>
        /// Mute blocks guardian-power activation for 2.5 s after a drain; after 1.2 s without
        /// activation, the Player.Update patch delivers the reward anyway.
        /// </summary>
        private const float PoseMute = 2.5f;
        private const float BurstDelay = 1.2f;

        /// <summary>
        /// Time until which guardian-power activation is taken over by the pending reward.
        /// </summary>
        private static float mute;

        // Ожидающая награда: выдаётся при активации силы или по таймауту.
        private static Player waiting;
        private static float waitingUntil;
        private static int waitingGain;

        /// <summary>
        /// Starts the drain pose, opening the mute window and the pending reward, and plays the
        /// guardian-power animation.
        /// </summary>
        private static void Pose(Player p, int gain)
        {
            mute = Time.time + PoseMute;
            waiting = p;
            waitingUntil = Time.time + BurstDelay;
            waitingGain = gain;
            if (p.m_zanim != null) p.m_zanim.SetTrigger("gpower");
        }

        /// <summary>
        /// Delivers the pending reward at most once: the effect at the player and a notification
        /// chosen by the gain.
        /// </summary>
        private static void Burst()
        {
            var p = waiting;
            // The pending player is cleared first, so a second trigger in the same window returns
            // early.
            waiting = null;
            if (p == null) return;
            Flash(p.transform.position, p.transform.rotation, 1f);

            int gain = waitingGain;
            waitingGain = 0;
            // A gain above 0 shows the points. Otherwise the message tells the cap apart from an
            // already-paid place by comparing Count with Cap.
            if (gain > 0)
                UI.RewardNotification.Show(p,
                    L.Id("ui.monoliths.monolith-drained-pts", "Monolith drained: +{0} pts."),
                    UI.RewardKind.Rune, gain, true);
            else if (Count(p) >= Cap)
                UI.RewardNotification.Show(p,
                    L.Id("ui.monoliths.monolith-drained-capped", "Monolith drained. No more points: the monolith limit is reached."),
                    UI.RewardKind.Rune, 0, true);
            else
                UI.RewardNotification.Show(p,
                    L.Id("ui.monoliths.monolith-drained-already", "Monolith drained. Its points were already paid for clearing it."),
                    UI.RewardKind.Rune, 0, true);
        }

        public static readonly Color Blue = new Color(0.35f, 0.75f, 1f);

        /// <summary>
        /// Spawns a local blue activation effect and returns it, or returns null when the scene or
        /// both prefabs are missing.
        /// </summary>
        public static GameObject Flash(Vector3 at, Quaternion rot, float scale)
        {
            var zns = ZNetScene.instance;
            var fab = zns != null ? (zns.GetPrefab("fx_GP_Activation") ?? zns.GetPrefab("fx_GP_Player")) : null;
            if (fab == null) return null;
            var fx = Fx.Local(fab, at, rot);
            if (fx == null) return null;
            // Non-unit scales multiply the spawned effect's own scale rather than replacing it.
            if (!Mathf.Approximately(scale, 1f)) fx.transform.localScale *= scale;
            Tint(fx, Blue);
            foreach (var s in fx.GetComponentsInChildren<AudioSource>(true)) s.pitch *= 0.8f;
            // KeepBlue re-tints for 1.5 s, catching parts the effect creates after spawning; the
            // whole effect is destroyed after 6 s.
            fx.AddComponent<KeepBlue>().Set(Blue);
            UnityEngine.Object.Destroy(fx, 6f);
            return fx;
        }

        /// <summary>
        /// Copied materials are tracked on the effect's root object, so they are destroyed together
        /// with the effect.
        /// </summary>
        private static OwnPaint PaintOf(GameObject go)
        {
            // Копии материалов живут на корневом объекте эффекта и гаснут вместе с ним.
            var root = go.transform.root.gameObject;
            return root.GetComponent<OwnPaint>() ?? root.AddComponent<OwnPaint>();
        }

        /// <summary>
        /// Temporary blue point light without shadows; Glow animates its intensity, and the object
        /// outlives the animation by 0.1 s.
        /// </summary>
        public static void Glare(Vector3 at, float reach, float life)
        {
            var go = new GameObject("PT_MonolithGlare");
            go.transform.position = at;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Blue;
            light.range = reach;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            go.AddComponent<Glow>().Set(life);
            UnityEngine.Object.Destroy(go, life + 0.1f);
        }

        /// <summary>Уничтожает сделанные копии материалов вместе с эффектом.</summary>
        private class OwnPaint : MonoBehaviour
        {
            /// <summary>
            /// Materials created by Tint for this effect; each one is destroyed in OnDestroy.
            /// </summary>
            public readonly List<Material> Made = new List<Material>();

            private void OnDestroy()
            {
                foreach (var m in Made) if (m != null) UnityEngine.Object.Destroy(m);
                Made.Clear();
            }
        }

        /// <summary>Наплыв и затухание света.</summary>
        private class Glow : MonoBehaviour
        {
            private Light light;
            private float born, life;
            /// <summary>
            /// Must be called right after AddComponent on an object that already has its Light,
            /// which Glare does.
            /// </summary>
            public void Set(float seconds) { life = seconds; born = Time.time; light = GetComponent<Light>(); }
            private void Update()
            {
                if (light == null) return;
                // Intensity rises to 3.2 over the first quarter of the lifetime and fades to 0
                // over the rest. With life 1.6 it peaks at 0.4 s and is 1.6 at 1.0 s.
                float t = Mathf.Clamp01((Time.time - born) / Mathf.Max(0.01f, life));
                light.intensity = t < 0.25f ? Mathf.Lerp(0f, 3.2f, t / 0.25f) : Mathf.Lerp(3.2f, 0f, (t - 0.25f) / 0.75f);
            }
        }

        /// <summary>Держит вспышку синей первые полторы секунды.</summary>
        private class KeepBlue : MonoBehaviour
        {
            private Color tint;
            private float until, next;
            private readonly HashSet<UnityEngine.Object> done = new HashSet<UnityEngine.Object>();
            /// <summary>
            /// Re-tints for 1.5 s, then removes only this component.
            /// </summary>
            public void Set(Color colour) { tint = colour; until = Time.time + 1.5f; }
            private void LateUpdate()
            {
                if (Time.time > until) { UnityEngine.Object.Destroy(this); return; }
                if (Time.time < next) return;
                next = Time.time + 0.1f;
                // The done set makes each light, renderer and particle system get tinted once by
                // this component.
                Monoliths.Tint(this.gameObject, tint, done);
            }
        }

        /// <summary>
        /// Recolours lights, renderer materials and particle colours under an object. With a done
        /// set, parts already in it are skipped.
        /// </summary>
        private static void Tint(GameObject go, Color tint, HashSet<UnityEngine.Object> done = null)
        {
            foreach (var l in go.GetComponentsInChildren<Light>(true))
            {
                if (done != null && !done.Add(l)) continue;
                l.color = tint;
            }
            var paint = PaintOf(go);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (done != null && !done.Add(r)) continue;
                // Every renderer gets fresh material copies, so shared materials stay unchanged;
                // null slots stay null.
                var mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = r.sharedMaterials[i];
                    if (m == null) continue;
                    var copy = new Material(m);
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color", tint);
                    if (copy.HasProperty("_EmissionColor")) copy.SetColor("_EmissionColor", tint * 2f);
                    if (copy.HasProperty("_TintColor")) copy.SetColor("_TintColor", tint);
                    mats[i] = copy;
                    // Each copy is registered with the root's OwnPaint for destruction.
                    paint.Made.Add(copy);
                }
                r.materials = mats;
            }
            // Start colour is always replaced; lifetime, speed and trail colours only when those
            // modules are enabled.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (done != null && !done.Add(ps)) continue;
                var mr = ps.main;
                mr.startColor = new ParticleSystem.MinMaxGradient(tint);
                var col = ps.colorOverLifetime;
                if (col.enabled) col.color = Recolour(col.color, tint);
                var cbs = ps.colorBySpeed;
                if (cbs.enabled) cbs.color = Recolour(cbs.color, tint);
                var tr = ps.trails;
                if (tr.enabled) tr.colorOverLifetime = Recolour(tr.colorOverLifetime, tint);
            }
        }

        /// <summary>
        /// Replaces hue but keeps transparency: constant modes keep source.color's alpha, and
        /// gradients keep their alpha keys with every colour key set to the tint.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Recolour(ParticleSystem.MinMaxGradient source, Color tint)
        {
            if (source.mode == ParticleSystemGradientMode.Color || source.mode == ParticleSystemGradientMode.TwoColors)
            {
                var c = source.color;
                return new ParticleSystem.MinMaxGradient(new Color(tint.r, tint.g, tint.b, c.a));
            }
            var g = source.gradient ?? source.gradientMax;
            // With no gradient to copy, a plain tint is returned.
            if (g == null) return new ParticleSystem.MinMaxGradient(tint);
            var result = new Gradient();
            var keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = tint;
            result.SetKeys(keys, g.alphaKeys);
            return new ParticleSystem.MinMaxGradient(result);
        }

        /// <summary>
        /// Снимает с персонажа ключи камней и стражей; возвращает число снятых.
        /// </summary>
        public static int Refill(Player p)
        {
            // Collects matching keys first because the HashSet cannot be changed while it is being
            // enumerated.
            if (p == null || p.m_uniques == null) return 0;
            var kill = new List<string>();
            foreach (var k in p.m_uniques)
                if (k != null && (k.StartsWith(KeyPrefix, StringComparison.Ordinal)
                    || k.StartsWith("pt.guard.", StringComparison.Ordinal))) kill.Add(k);
            foreach (var k in kill) p.m_uniques.Remove(k);
            if (kill.Count > 0 && Progress.Current != null) Progress.Current.AfterChange();
            // Guard state is reset even when no key was removed.
            MonolithGuards.Drop();
            MonolithGuards.ForgetAll();
            MonolithGuards.MarkAllStale(p);
            return kill.Count;
        }

        /// <summary>
        /// Передаёт персонажу ключи камней; возвращает число добавленных.
        /// </summary>
        public static int Give(Player to, IEnumerable<string> keys)
        {
            // Copies stone keys exactly as given, including any "#generation" suffix; empty,
            // foreign and already-held keys are skipped.
            if (to == null || keys == null) return 0;
            int took = 0;
            foreach (var k in keys)
            {
                if (string.IsNullOrEmpty(k) || !k.StartsWith(KeyPrefix, StringComparison.Ordinal)) continue;
                if (to.HaveUniqueKey(k)) continue;
                to.AddUniqueKey(k); took++;
            }
            if (took > 0 && Progress.Current != null) Progress.Current.AfterChange();
            return took;
        }

        [HarmonyPatch(typeof(ZoneSystem), "Awake")]
        private static class GlobalKey_Drained
        {
            /// <summary>
            /// Unsubscribing first keeps a repeated ZoneSystem.Awake from adding a second handler.
            /// </summary>
            private static void Postfix() { WorldKeys.Changed -= OnKey; WorldKeys.Changed += OnKey; }

            /// <summary>
            /// Пересчитывает очки при появлении мирового зачёта и сообщает о прибавке,
            /// если камень отбил не этот персонаж.
            /// </summary>
            private static void OnKey(string keyStr, string value, bool present)
            {
                // Only newly present drained world keys matter; removals and other keys are
                // ignored.
                if (!present || string.IsNullOrEmpty(keyStr)
                    || !keyStr.StartsWith(WorldDrainedPrefix, StringComparison.Ordinal)) return;
                // The marker is cleared even when no local player or progress exists.
                bool itMine = keyStr == Monoliths.mineJustDrained;
                if (itMine) Monoliths.mineJustDrained = null;
                var p = Player.m_localPlayer;
                var pr = Progress.Current;
                if (p == null || pr == null) return;
                int before = pr.AvailablePoints;
                pr.AfterChange();
                int gain = pr.AvailablePoints - before;
                // This client's own drain is announced by Burst instead, so it returns here to
                // avoid a second notification.
                if (gain <= 0 || itMine) return;
                UI.RewardNotification.Show(p,
                    L.Id("ui.monoliths.monolith-drained-elsewhere", "A monolith was drained: +{0} pts."),
                    UI.RewardKind.Rune, gain, true);
            }
        }

        /// <summary>
        /// Пока идёт поза отгона, активация силы не срабатывает, а выдаёт ожидающую награду.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
        private static class MutedPower
        {
            /// <summary>
            /// Inside the mute window, the activation delivers the pending reward and is skipped
            /// with a false result; otherwise the original method runs.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (Time.time > Monoliths.mute) return true;
                Monoliths.mute = 0f;
                Monoliths.Burst();
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Выдаёт ожидающую награду по таймауту, если активации так и не было.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Awaited
        {
            /// <summary>
            /// Runs after every Player.Update but acts only once the pending reward's delay has
            /// passed.
            /// </summary>
            private static void Postfix()
            {
                if (Monoliths.waiting == null || Time.time <= Monoliths.waitingUntil) return;
                Monoliths.Burst();
                Monoliths.mute = 0f;
            }
        }
    }
}
