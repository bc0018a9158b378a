/*
 * Keeps a network-saved totem stand that records the creatures fed into it, and drives its visuals
 * and its final drop. Every live stand sits in a static list, which Over and Pick search by
 * horizontal distance and height to choose a stand for a point. Take broadcasts a one-entry record
 * to every instance. Only the owner appends the entry to the ZDO record, and every non-headless
 * instance plays the sink and the flare. When the record is full, or a player interacts, the owner
 * sets the full flag in the ZDO. Each instance then runs its own turn animation, and after TurnsIn
 * seconds the owner calls Fall, which drops the item and destroys the stand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// A totem that remembers what it is fed. Once it is full, or somebody takes it,
    /// it lifts, spins and falls as an item: a Looking-Glass Shard if it was filled,
    /// otherwise itself.
    public sealed class MirrorTotemStand : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Used as the template GameObject's name, so it is also the name under which
        /// Content.Prefab registers the prefab.
        /// </summary>
        public const string PrefabId = "PoV_MirrorTotem";
        /// <summary>
        /// ZDO flag read by Turning; once it is true, every instance treats the stand as lifting,
        /// and Over, Pick, RPC_Take, RPC_Lift and Interact all ignore it.
        /// </summary>
        private const string FullKey = "pt.mirror.full";

        /// <summary>
        /// Tall is the height the carved model is scaled to; Hover is the body's resting lift above
        /// the root, so the collider spans 1.9 + 0.35 = 2.25.
        /// </summary>
        const float Tall = 1.9f;
        const float Hover = 0.35f;
        /// <summary>
        /// Height of the band that Curtain raises above each rim point.
        /// </summary>
        const float CurtainTall = 5f;
        /// Seconds the lift spins before it falls.
        const float TurnsIn = 2.6f;
        /// <summary>
        /// ZDO flag set once a stand is confirmed outside at about the player's height; Found
        /// returns at once for such a stand from then on.
        /// </summary>
        const string LandKey = "pt.mirror.land";

        /// <summary>
        /// Built once by Register. It lives under shelf, an inactive carrier kept across scene
        /// loads, so the template's own components do not start.
        /// </summary>
        private static GameObject prefab;
        private static Transform shelf;
        /// Every totem standing in the world.
        private static readonly List<MirrorTotemStand> all = new List<MirrorTotemStand>();

        /// When SpawnAt last set a totem down, so the new stand plays its set sound.
        private static float setAt = -99f;

        /// <summary>
        /// Read-only view of the live list for outside callers; the list changes only in Start and
        /// OnDestroy.
        /// </summary>
        public static IReadOnlyList<MirrorTotemStand> All => all;

        /// <summary>
        /// Clamped to at least 1, and 1 while the view is missing or invalid, so Room and Fits
        /// never see zero.
        /// </summary>
        public int Level => nview != null && nview.IsValid() ? Mathf.Max(1, nview.GetZDO().GetInt("pt.mirror.lvl", 1)) : 1;
        public string Record => nview != null && nview.IsValid() ? nview.GetZDO().GetString("pt.mirror.rec", "") : "";
        /// <summary>
        /// Parsed from Record on every access, and Filled and Free parse it again, so code that
        /// needs several of these reads Held once and reuses it.
        /// </summary>
        public List<MirrorTotem.One> Held => MirrorTotem.Read(Record);
        public float Room => MirrorTotem.Room(Level);
        public float Filled => MirrorTotem.Filled(Held, Level);
        public float Free => Room - Filled;
        public bool Turning => nview != null && nview.IsValid() && nview.GetZDO().GetBool(FullKey, false);
        /// <summary>
        /// Without a body, as on a headless instance, the root plus 1.718 gives the same resting
        /// height as 0.35 + 1.368 on the body.
        /// </summary>
        public Vector3 Mouth => body != null ? body.position + Vector3.up * 1.368f : transform.position + Vector3.up * 1.718f;

        private ZNetView nview;
        private Transform body;
        private Light lamp;
        private Material veil;
        private Material shroud;
        private GameObject curtain;
        private AudioSource hum;
        /// <summary>
        /// flare is the swallow glow, set by Swallowed and decaying to zero at 1.4 per second; seed
        /// offsets the bob and sway phase for each stand.
        /// </summary>
        private float flare, seed;
        /// <summary>
        /// Time after which Update next runs Found, so the check runs about once a second.
        /// </summary>
        private float lostCheck;
        /// When the full totem is due to lift.
        private float liftAt = -1f, turning = -1f;
        /// <summary>
        /// swishAt is the turn time of the next swish. shown is the displayed fill, -1 until the
        /// first frame sets it straight to the real fill.
        /// </summary>
        private float swishAt, shown = -1f;
        private int swishes;

        /// <summary>
        /// Builds the template only on the first call, but hands it to Content.Prefab on every
        /// call.
        /// </summary>
        internal static void Register()
        {
            if (prefab == null)
            {
                if (shelf == null)
                {
                    var carrier = new GameObject("PoV_MirrorTotem_Template");
                    carrier.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(carrier);
                    shelf = carrier.transform;
                }
                var holder = new GameObject(PrefabId);
                holder.transform.SetParent(shelf, false);
                ZNetView nv = holder.AddComponent<ZNetView>();
                // Persistent, so the level, record and flags in the ZDO are saved with the world.
                nv.m_persistent = true;
                nv.m_type = ZDO.ObjectType.Default;

                CapsuleCollider col = holder.AddComponent<CapsuleCollider>();
                col.radius = 0.4f;
                col.height = Tall + Hover;
                // Centred at half of 2.25, so the capsule runs from the ground to the top of the
                // hovering body.
                col.center = new Vector3(0f, (Tall + Hover) * 0.5f, 0f);
                holder.AddComponent<MirrorTotemStand>();
                prefab = holder;
            }
            Content.Prefab(prefab);
        }

        /// <summary>
        /// Stores the level (at least 1) and the record (empty string for null) in the new ZDO. If
        /// the view is not valid it destroys the object and returns null.
        /// </summary>
        public static MirrorTotemStand SpawnAt(Vector3 at, float yaw, int level, string record)
        {
            if (prefab == null)
                return null;
            // Stamped before Instantiate so that the new stand's Start, which runs later, sees a
            // recent value and plays the set sound.
            setAt = Time.time;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            nv.GetZDO().Set("pt.mirror.lvl", Mathf.Max(1, level));
            nv.GetZDO().Set("pt.mirror.rec", record ?? "");
            return go.GetComponent<MirrorTotemStand>();
        }

        /// The totem standing here, if any.
        public static MirrorTotemStand Over(Vector3 at, float wide = 1f)
        {
            MirrorTotemStand hit = null;
            // Starts the search at the largest allowed distance, so only a stand closer than
            // Radius times wide can win. For two stands at 2 and 3 within that limit, the one at 2
            // is returned.
            float best = MirrorTotem.Radius * wide;
            foreach (MirrorTotemStand s in all)
            {
                if (s == null || s.nview == null || !s.nview.IsValid() || s.Turning || !Holds(s, at))
                    continue;
                float d = Utils.DistanceXZ(s.transform.position, at);
                if (d < best)
                {
                    best = d;
                    hit = s;
                }
            }
            return hit;
        }

        /// A totem near `at` that will take this one - one that holds it whole before
        /// one that holds only some of it - or none. `tooStrong` says every totem here
        /// refused it as too strong.
        public static MirrorTotemStand Pick(Vector3 at, MirrorTotem.One one, out bool tooStrong)
        {
            // Stands out of range, out of height or turning are skipped. Among the rest, one that
            // fails Fits counts as refused, and one that fails Takes is dropped silently.
            tooStrong = false;
            List<MirrorTotemStand> whole = new List<MirrorTotemStand>();
            List<MirrorTotemStand> some = new List<MirrorTotemStand>();
            int near = 0, refused = 0;
            foreach (MirrorTotemStand s in all)
            {
                if (s == null || s.nview == null || !s.nview.IsValid() || s.Turning || Utils.DistanceXZ(s.transform.position, at) >= MirrorTotem.Radius || !Holds(s, at))
                    continue;
                near++;
                int size = s.Level;
                if (!MirrorTotem.Fits(one, size))
                {
                    refused++;
                    continue;
                }
                List<MirrorTotem.One> held = s.Held;
                if (!MirrorTotem.Takes(held, one, size))
                    continue;
                (MirrorTotem.Whole(held, one, size) ? whole : some).Add(s);
            }
            // True only when every stand in range refused through Fits. With three in range, three
            // refusals give true; two refusals plus one full stand give false and a null result.
            tooStrong = near > 0 && refused == near;
            if (whole.Count > 0)
                return whole[UnityEngine.Random.Range(0, whole.Count)];
            if (some.Count > 0)
                return some[UnityEngine.Random.Range(0, some.Count)];
            return null;
        }

        /// A stand counts as holding the spot only within its radius in height.
        static bool Holds(MirrorTotemStand s, Vector3 at) => Mathf.Abs(s.transform.position.y - at.y) < MirrorTotem.Radius;

        /// A totem standing outside while the player stands inside near it is set again
        /// on the floor at the player's height; one the player finds outside at about
        /// its own height is marked as on land and not checked again.
        void Found()
        {
            // Runs on every instance, but only for that instance's local player.
            Player player = Player.m_localPlayer;
            if (player == null || Turning)
                return;
            ZDO zdo = nview.GetZDO();
            if (zdo.GetBool(LandKey, false))
                return;
            Vector3 at = transform.position, mine = player.transform.position;
            if (Utils.DistanceXZ(at, mine) >= MirrorTotem.Radius)
                return;

            // The player's position and the stand's position are checked for interior separately.
            bool inside = Character.InInterior(mine), out_ = !Character.InInterior(at);
            // Player outside: the owner marks the stand as on land when the stand is outside too
            // and within Radius of the player's height. Nothing is moved.
            if (!inside)
            {
                if (out_ && Mathf.Abs(mine.y - at.y) < MirrorTotem.Radius && nview.IsOwner())
                    zdo.Set(LandKey, true);
                return;
            }
            // The player and the stand are both inside, so nothing is done.
            if (!out_)
                return;

            /// Only the owner moves it.
            if (!nview.IsOwner())
            {
                // Claiming ownership and returning means the move happens on a later check, about
                // a second on, once this instance owns the ZDO.
                nview.ClaimOwnership();
                return;
            }
            // The stand's own XZ is kept, and the player's height is used as the starting point
            // for finding the floor.
            Vector3 floorAt = MirrorTotem.FloorAt(player, new Vector3(at.x, mine.y, at.z));
            // The copy is spawned first, and the original is destroyed only when the copy exists,
            // so the level and record carry over. SpawnAt also stamps setAt, so the copy plays the
            // set sound.
            if (SpawnAt(floorAt, transform.eulerAngles.y, Level, Record) == null)
                return;
            PassiveTree.Plugin.Log?.LogInfo($"[Mirror] a totem lost under the land ({at.y:0} m) set again on the floor above ({floorAt.y:0} m): [{Record}]");
            ZNetScene.instance.Destroy(gameObject);
        }

        private void Start()
        {
            nview = GetComponent<ZNetView>();
            // Without a ZDO the stand never joins the list and registers no RPCs, and Update
            // returns early since the view is invalid.
            if (nview == null || nview.GetZDO() == null)
                return;
            all.Add(this);
            nview.Register<string, Vector3>("PoV_TotemRemember", RPC_Take);
            nview.Register("PoV_TotemLift", RPC_Lift);
            // Plays on every instance, at the drop point that Fall sends, whichever sound fits the
            // item dropped.
            nview.Register<Vector3, bool>("PoV_TotemFell", delegate(long sender, Vector3 at, bool shard)
            {
                MirrorSound.Play(MirrorSound.SpinEnd, at, 1f, 1f, 0f);
                MirrorSound.Play(shard ? MirrorSound.ShardDrop : MirrorSound.TotemDrop, at, 1f, 1f, 0.45f);
            });
            if (!Env.Headless)
                Safely(Build);
            // setAt is static and changes only on the instance that called SpawnAt, so only that
            // instance hears the set sound. Stands loaded from the world or spawned elsewhere stay
            // silent.
            if (Time.time - setAt < 3f)
                MirrorSound.Play(MirrorSound.TotemSet, transform.position, 1f, 1f, 0f);
        }

        private void OnDestroy()
        {
            // The curtain is made without a parent, so it is not destroyed with the stand and has
            // to be destroyed here.
            all.Remove(this);
            if (curtain != null)
            {
                MeshFilter ringFilter = curtain.GetComponent<MeshFilter>();
                if (ringFilter != null && ringFilter.sharedMesh != null)
                    UnityEngine.Object.Destroy(ringFilter.sharedMesh);
                UnityEngine.Object.Destroy(curtain);
            }
            if (veil != null)
                UnityEngine.Object.Destroy(veil);
            if (shroud != null)
                UnityEngine.Object.Destroy(shroud);
            Transform carvedFrame = body != null ? body.Find("carved") : null;
            if (carvedFrame != null)
                foreach (MeshRenderer r in carvedFrame.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (m != null)
                            UnityEngine.Object.Destroy(m);
            Transform hazeHolder = transform.Find("haze");
            ParticleSystemRenderer hazeView = hazeHolder != null ? hazeHolder.GetComponent<ParticleSystemRenderer>() : null;
            if (hazeView != null && hazeView.sharedMaterial != null)
                UnityEngine.Object.Destroy(hazeView.sharedMaterial);
        }

        /// <summary>
        /// Catches any exception, logs only its message as a warning, and carries on, so a failing
        /// visual or check does not stop Start or Update.
        /// </summary>
        static void Safely(Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.Log?.LogWarning($"[Mirror] totem stand: {e.Message}"); }
        }

        /// One more pair of eyes remembered, sent to every instance as a string.
        public void Take(MirrorTotem.One one, Vector3 from)
        {
            // Sent to everybody, this instance included, with the single entry written as a record
            // string and the point the creature came from.
            if (nview != null && nview.IsValid())
                nview.InvokeRPC(ZNetView.Everybody, "PoV_TotemRemember", MirrorTotem.Write(new List<MirrorTotem.One> { one }), from);
        }

        private void RPC_Take(long sender, string raw, Vector3 from)
        {
            List<MirrorTotem.One> packet = MirrorTotem.Read(raw);
            // Any packet that does not parse to exactly one entry is dropped whole, with no record
            // change and no animation.
            if (packet.Count != 1)
                return;
            MirrorTotem.One one = packet[0];
            string prefab = one.Prefab;
            bool boss = MirrorTotem.IsBoss(prefab);

            /// The record is written by whoever owns the stand.
            if (nview.IsOwner() && !Turning)
            {
                List<MirrorTotem.One> held = Held;
                int size = Level;
                // Checked again against the current record, which may have changed since Pick. If
                // the stand refuses, nothing is stored, but the sink below still plays.
                if (MirrorTotem.Takes(held, one, size))
                {
                    held.Add(one);
                    nview.GetZDO().Set("pt.mirror.rec", MirrorTotem.Write(held));
                    PassiveTree.Plugin.Log?.LogInfo($"[Mirror] totem lvl {size} took {prefab} lvl {one.Level} *{one.Stars} for {MirrorTotem.Cost(one, size):0.##}: holds {MirrorTotem.Filled(held, size):0.##} of {MirrorTotem.Room(size):0}");
                    // A boss schedules the lift after 4 seconds, others after 2.9. Because liftAt
                    // is then no longer negative, the 1.5-second fallback in Update does not
                    // replace it.
                    if (MirrorTotem.Full(held, size))
                        liftAt = Time.time + (boss ? 4f : 2.9f);
                }
            }

            // Headless instances keep the record but skip every visual.
            if (Env.Headless)
                return;

            /// The sink plays on every instance, so the eyes do not vanish for anyone
            /// standing next to it.
            Safely(() => MirrorSink.Play(prefab, from, () => this != null ? Mouth : from, boss, () =>
            {
                // The stand may be destroyed before the sink ends. The Unity null check then skips
                // the flare, and the mouth getter above falls back to the origin point.
                if (this != null)
                    Swallowed(boss);
            }));
        }

        /// The pair finishes at the mouth - flare, and say it is there.
        void Swallowed(bool boss)
        {
            // Update decays the flare at 1.4 per second, so a boss flare of 1.6 fades in about
            // 1.14 seconds and an ordinary one in about 0.71.
            flare = boss ? 1.6f : 1f;
            MirrorSound.Play(boss ? MirrorSound.SwallowedBoss : MirrorSound.Swallowed, Mouth, 1f, 1f, 0f);
        }

        private void RPC_Lift(long sender)
        {
            // Only the owner sets the flag, and only once, so repeated lift requests do nothing.
            if (nview.IsOwner() && !Turning)
                nview.GetZDO().Set(FullKey, true);
        }

        /// The turn is over and the stand has to go - it drops as an item carrying its
        /// record: a Looking-Glass Shard if it was filled, otherwise the totem itself.
        private void Fall()
        {
            // Whether the record is full is judged now, at the fall, and that choice decides both
            // the item and the sound.
            List<MirrorTotem.One> held = Held;
            int size = Level;
            bool filled = MirrorTotem.Full(held, size);
            ItemDrop.ItemData drop = MirrorTotem.New(size, Record, filled);
            // Drops just above the body, which by now has risen to near 1.95. Without a body the
            // drop point is 2 above the root.
            Vector3 at = body != null ? body.position + Vector3.up * 0.3f : transform.position + Vector3.up * 2f;
            if (drop != null)
                ItemDrop.DropItem(drop, 1, at, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            // Broadcast so every instance plays the end-of-spin and drop sounds at the same point.
            nview.InvokeRPC(ZNetView.Everybody, "PoV_TotemFell", at, filled);
            PassiveTree.Plugin.Log?.LogInfo($"[Mirror] totem lvl {size} falls as {(filled ? "a Looking-Glass Shard" : "itself")}, holding {MirrorTotem.Filled(held, size):0.##} of {MirrorTotem.Room(size):0}: [{Record}]");
            ZNetScene.instance.Destroy(gameObject);
        }

        /// Its name, translated by its loc key.
        public string GetHoverName() => Localization.instance.Localize(L.Id("item.PT_MirrorTotem.name", "Looking-Glass Totem"));

        public string GetHoverText()
        {
            if (nview == null || !nview.IsValid())
                return "";
            // The name is followed by the held entries as MirrorTotem.Lines formats them for this
            // level.
            string text = GetHoverName() + "\n" + MirrorTotem.Lines(Held, Level);
            // The use prompt is shown only while the stand can still be taken.
            if (!Turning)
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + L.Id("enc.mirror.totem.take", "Take the totem");
            // The whole string is localized once, which also resolves the $KEY_Use key token.
            return Localization.instance.Localize(text);
        }

        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Held items cannot be used on the stand.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use key, a non-local user, an invalid view or a stand already turning all
            // return false without sending anything.
            if (hold || user != Player.m_localPlayer || nview == null || !nview.IsValid() || Turning)
                return false;
            // Sent without a target, and acted on only where the instance owns the stand.
            nview.InvokeRPC("PoV_TotemLift");
            return true;
        }

        private void Build()
        {
            // A random phase between 0 and 20 seconds, so stands placed together do not bob in
            // step.
            seed = UnityEngine.Random.value * 20f;

            GameObject holder = new GameObject("body");
            holder.transform.SetParent(transform, false);
            body = holder.transform;

            // Without the source item prefab no model is carved, but the body, light, mist and
            // sounds are still built.
            GameObject source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("GoblinTotem") : null;
            if (source != null)
                Carve(source, holder);

            Material mist = MirrorShroud.Look;
            if (mist != null)
            {
                // A copy of the shared mist material, so this stand's per-frame _Veil changes
                // affect no other stand.
                shroud = new Material(mist) { name = "PoV_MirrorTotemShroud" };
                shroud.SetColor("_Color", new Color(0.36f, 0.41f, 0.48f, 1f));
                shroud.SetFloat("_Veil", 0.2f);
                shroud.SetFloat("_Wisps", 1.1f);
                shroud.SetFloat("_Rim", 0.55f);
                shroud.SetFloat("_Puff", 0.02f);
                MirrorShroud.Wrap(holder, null, shroud);
            }

            GameObject lightGo = new GameObject("light");
            lightGo.transform.SetParent(holder.transform, false);
            // Sits at 1.33 inside the body, so it rises, spins and shrinks along with the body
            // during the turn.
            lightGo.transform.localPosition = new Vector3(0f, 1.33f, 0f);
            lamp = lightGo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(0.55f, 0.75f, 1f);
            lamp.range = 5f;
            lamp.intensity = 0.5f;
            lamp.shadows = LightShadows.None;

            Haze();
            Curtain();

            // The returned source is kept so Update can raise its pitch and volume with the fill
            // and the spin.
            hum = MirrorSound.Loop(MirrorSound.TotemHum, transform);
            MirrorWhispers murmur = gameObject.AddComponent<MirrorWhispers>();
            murmur.Voice = MirrorSound.Whisper;
            murmur.Least = 14f;
            murmur.Most = 30f;
            murmur.Around = 5f;
        }

        /// Copy the goblin totem's meshes into a child of the holder, stood up, scaled
        /// to `Tall' and set feet-on where the holder is.
        internal static void Carve(GameObject model, GameObject holder)
        {
            // Parts are gathered first, then measured, then placed under one frame that does the
            // lean, scale and offset for all of them.
            Transform source = model.transform;

            /// Every mesh to draw, with its transform relative to the model.
            List<ValueTuple<Mesh, Material[], Matrix4x4>> parts = new List<ValueTuple<Mesh, Material[], Matrix4x4>>();

            // Turns the eight corners of each part's mesh bounds by the part matrix and then by
            // turn, and grows one box around all of them. For example, i = 5 picks the corner (+x,
            // -y, +z).
            Bounds Box(Quaternion turn)
            {
                bool any = false;
                Bounds box = default;
                foreach (ValueTuple<Mesh, Material[], Matrix4x4> part in parts)
                {
                    Bounds b = part.Item1.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 p = turn * part.Item3.MultiplyPoint3x4(corner);
                        if (!any)
                        {
                            box = new Bounds(p, Vector3.zero);
                            any = true;
                        }
                        else
                            box.Encapsulate(p);
                    }
                }
                return box;
            }

            /// The bundle's own mesh when it is loaded, wearing the goblin totem's first
            /// material; otherwise the vanilla meshes as they are.
            Mesh carved = Bundles.Loaded != null ? Bundles.Loaded.LoadAsset<Mesh>("assets/pt/models/mirrortotem/mirrortotem_mesh.asset") : null;
            if (carved != null)
            {
                Material metal = null;
                // The first renderer under the model that has a material supplies it, and that
                // material is passed to ModelSwap.Material.
                foreach (MeshRenderer probe in model.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (probe.sharedMaterial != null)
                    {
                        metal = probe.sharedMaterial;
                        break;
                    }
                }
                // The identity matrix places the bundle mesh at the frame origin, with no source
                // transform.
                parts.Add((carved, new[] { ModelSwap.Material(metal, "mirrortotem", "Mirror") }, Matrix4x4.identity));
            }
            else
            {
                foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                        continue;
                    // Maps the renderer's mesh into the model's local space, so parts from nested
                    // children keep their layout relative to the model root.
                    parts.Add((filter.sharedMesh, renderer.sharedMaterials, source.worldToLocalMatrix * renderer.transform.localToWorldMatrix));
                }
            }
            // With no meshes, nothing is added to the holder.
            if (parts.Count == 0)
                return;

            /// The way the totem leans - the sideways one, longest across, stood up; one
            /// that already stands is left as it is - then scaled and set so its feet are
            /// on the ground and it sits where the holder is.
            Bounds lay = Box(Quaternion.identity);
            Quaternion lean = Quaternion.identity;
            // An x-longest model, for example of size (3, 1, 1), is turned 90 degrees about z so x
            // points up. A z-longest model is turned -90 degrees about x. On a tie, x wins over z.
            if (lay.size.x > lay.size.y && lay.size.x >= lay.size.z)
                lean = Quaternion.Euler(0f, 0f, 90f);
            else if (lay.size.z > lay.size.y && lay.size.z > lay.size.x)
                lean = Quaternion.Euler(-90f, 0f, 0f);

            Bounds standing = Box(lean);
            // Scales the upright height to Tall. For example, a standing height of 0.95 gives a
            // scale of 2. The 0.05 floor keeps a flat model from blowing up the scale.
            float scale = Tall / Mathf.Max(0.05f, standing.size.y);

            GameObject frame = new GameObject("carved");
            frame.transform.SetParent(holder.transform, false);
            frame.transform.localRotation = lean;
            frame.transform.localScale = Vector3.one * scale;
            // Moves the scaled box so its centre is over the holder in x and z and its lowest
            // point sits at the holder's origin.
            frame.transform.localPosition = new Vector3(-standing.center.x * scale, -standing.min.y * scale, -standing.center.z * scale);

            foreach (ValueTuple<Mesh, Material[], Matrix4x4> part in parts)
            {
                GameObject piece = new GameObject("part");
                piece.transform.SetParent(frame.transform, false);
                // The part matrix is split into position, rotation and scale, because the child
                // transform cannot take a matrix directly.
                piece.transform.localPosition = part.Item3.GetColumn(3);
                piece.transform.localRotation = part.Item3.rotation;
                piece.transform.localScale = part.Item3.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = part.Item1;
                Material[] looks = new Material[part.Item2.Length];
                for (int i = 0; i < looks.Length; i++)
                {
                    // Empty material slots stay null in the copied array.
                    if (part.Item2[i] == null)
                        continue;
                    // Each material is copied, so darkening or swapping never touches the shared
                    // source materials.
                    looks[i] = new Material(part.Item2[i]);
                    /// Only the vanilla meshes are darkened.
                    if (carved == null && looks[i].HasProperty("_Color"))
                        looks[i].color = looks[i].color * new Color(0.34f, 0.38f, 0.46f, 1f);
                }
                var renderer = piece.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = looks;
            }
        }

        static Shader MistShader()
        {
            Shader s = Bundles.Shader("Assets/PT/Shaders/PoVMirrorMist.shader", "PoV/MirrorMist");
            // Returns null when the shader is not loaded or not supported, and Haze then builds no
            // puffs.
            return s != null && s.isSupported ? s : null;
        }

        /// Mist puffs drifting round the totem: a wide thin band across its radius and
        /// a denser breath close about the body.
        void Haze()
        {
            Shader geometry = MistShader();
            if (geometry == null)
                return;
            Material mat = new Material(geometry) { name = "PoV_MirrorTotemHaze" };

            // Both systems share one material. The haze emits 0.5 × 60 / 36 + 0.1 ≈ 0.93 puffs a
            // second; the breath emits 3.2 × 22 / 36 + 0.64 ≈ 2.6.
            Puffs("haze", mat, MirrorTotem.Radius * 0.92f, most: 60, small: 4.5f, big: 8f, alpha: 0.16f, rate: 0.5f);
            Puffs("breath", mat, 1.6f, most: 22, small: 0.9f, big: Tall, alpha: 0.34f, rate: 3.2f);
        }

        /// A flat disc of slowly drifting puffs laid round the totem's foot.
        void Puffs(string name, Material mat, float radius, int most, float small, float big, float alpha, float rate)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(transform, false);
            holder.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            // The circle emitter lies in its local XY plane, so turning it -90 degrees about x
            // lays the disc flat round the foot.
            holder.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            // Kept inactive while it is configured, so play-on-awake starts the system with its
            // final settings when it is activated at the end.
            holder.SetActive(false);
            ParticleSystem ps = holder.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            // World simulation leaves puffs already emitted where they are, even while the body or
            // stand moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = most;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(small, big);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.62f, 0.7f, 0.78f, alpha), new Color(0.45f, 0.52f, 0.6f, alpha * 0.65f));
            var emission = ps.emission;
            emission.rateOverTime = rate * most / 9f / 4f + rate * 0.2f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = 1f;
            var drift = ps.velocityOverLifetime;
            drift.enabled = true;
            drift.space = ParticleSystemSimulationSpace.World;
            drift.x = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);
            drift.y = new ParticleSystem.MinMaxCurve(0.01f, 0.07f);
            drift.z = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);
            var grow = ps.sizeOverLifetime;
            grow.enabled = true;
            // Each puff grows from 0.6 to 1.4 times its start size over its life.
            grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(1, 1.4f)));
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient fold = new Gradient();
            fold.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0.8f, 0.65f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(fold);
            var roll = ps.rotationOverLifetime;
            roll.enabled = true;
            roll.z = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);

            ParticleSystemRenderer view = holder.GetComponent<ParticleSystemRenderer>();
            view.renderMode = ParticleSystemRenderMode.Billboard;
            view.sharedMaterial = mat;
            view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            view.receiveShadows = false;
            holder.SetActive(true);
        }

        /// A thin curtain hung round the full circle of the totem's radius, standing
        /// on the ground - or, inside, the floor - under each point.
        void Curtain()
        {
            Shader geometry = Bundles.Shader("Assets/PT/Shaders/PoVMirrorVeil.shader", "PoV/MirrorVeil");
            if (geometry == null || !geometry.isSupported)
            {
                PassiveTree.Plugin.Log?.LogWarning("[Mirror] shader PoV/MirrorVeil missing - the totem's ground has no edge");
                return;
            }

            float reach = MirrorTotem.Radius;
            Vector3 at = transform.position;
            // 160 sides give 161 rim points, because the first point is repeated at 360 degrees so
            // u can run 0 to 1 without a seam. That makes 322 vertices and 960 triangle indices.
            const int sides = 160;
            Vector3[] vertices = new Vector3[(sides + 1) * 2];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[sides * 6];
            for (int i = 0; i <= sides; i++)
            {
                float angle = i / (float)sides * Mathf.PI * 2f;
                Vector3 spot = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach;
                /// The floor under this point inside, the ground height outside; the
                /// totem's own height if neither is known.
                float ground = at.y;
                // Interior is tested once, at the stand's own position, and that answer picks the
                // method for every rim point.
                if (Character.InInterior(at))
                    ground = Floor.Under(new Vector3(spot.x, at.y, spot.z), 3f, 8f).y;
                else
                {
                    float map;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out map))
                        ground = map;
                }
                /// Dug, not banked - the edge dips a little into the ground at the rim.
                vertices[i * 2] = new Vector3(spot.x - at.x, ground - at.y - 0.25f, spot.z - at.z);
                vertices[i * 2 + 1] = vertices[i * 2] + Vector3.up * CurtainTall;
                /// Bottom of the band at v = 0, top at v = 1.
                uvs[i * 2] = new Vector2(i / (float)sides, 0f);
                uvs[i * 2 + 1] = new Vector2(i / (float)sides, 1f);
                if (i < sides)
                {
                    // Each side is a quad of two triangles. For example, side 0 uses (0, 1, 2) and
                    // (2, 1, 3).
                    int t = i * 6, v = i * 2;
                    triangles[t] = v;
                    triangles[t + 1] = v + 1;
                    triangles[t + 2] = v + 2;
                    triangles[t + 3] = v + 2;
                    triangles[t + 4] = v + 1;
                    triangles[t + 5] = v + 3;
                }
            }
            Mesh ring = new Mesh { name = "PoV_MirrorTotemCurtain", vertices = vertices, uv = uvs, triangles = triangles };
            ring.RecalculateBounds();

            curtain = new GameObject("PoV_MirrorTotemCurtain");
            // Left without a parent, so the ring stays in place while the body spins, and
            // OnDestroy removes it.
            curtain.transform.position = at;
            curtain.AddComponent<MeshFilter>().sharedMesh = ring;
            veil = new Material(geometry) { name = "PoV_MirrorTotemVeil" };
            MeshRenderer renderer = curtain.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = veil;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private void Update()
        {
            if (nview == null || !nview.IsValid())
                return;
            // Found runs through Safely, so an error in the check is logged and the frame goes on.
            if (Time.time >= lostCheck)
            {
                lostCheck = Time.time + 1f;
                Safely(Found);
            }

            if (nview.IsOwner())
            {
                // Fallback lift for a stand that is already full without a scheduled lift, for
                // example after a load or an ownership change.
                if (!Turning && liftAt < 0f && MirrorTotem.Full(Held, Level))
                    liftAt = Time.time + 1.5f;
                if (!Turning && liftAt >= 0f && Time.time >= liftAt)
                    nview.GetZDO().Set(FullKey, true);
                // Only the owner ends the turn, using its own timer, once that timer passes
                // TurnsIn.
                if (turning >= TurnsIn)
                {
                    Fall();
                    return;
                }
            }

            // Each instance starts its own timer on the frame it first sees the flag, so the
            // timers on different instances do not start together.
            if (Turning && turning < 0f)
            {
                turning = 0f;
                bool filled = MirrorTotem.Full(Held, Level);
                MirrorSound.Play(filled ? MirrorSound.TotemFull : MirrorSound.TotemLift, transform.position, 1f, 1f, 0f);
                MirrorSound.Play(MirrorSound.Spin, transform.position, 1f, 1f, 0.15f);
                // The first swish comes 0.35 seconds into the turn.
                swishAt = Hover;
                swishes = 0;
                /// Only for somebody near enough that this is their totem saying what
                /// it just did.
                Player near = Player.m_localPlayer;
                if (filled && near != null && Utils.DistanceXZ(near.transform.position, transform.position) < MirrorTotem.Radius * 2f)
                    near.Message(MessageHud.MessageType.Center, L.Id("enc.mirror.totem.full", "The totem has had its fill"));
            }
            if (turning >= 0f)
            {
                turning += Time.deltaTime;
                /// Its own swish, at the mouth - climbing in pitch and volume, and
                /// coming faster, as the turn goes on.
                if (turning >= swishAt && turning < TurnsIn)
                {
                    float p = Mathf.Clamp01(turning / TurnsIn);
                    MirrorSound.Play(MirrorSound.Swish, Mouth, 0.5f + 0.6f * p, 0.8f + 1.1f * p, 0f);
                    swishes++;
                    // The gap shrinks from 0.42 to 0.09 seconds as the turn goes on. For example,
                    // at p = 0.5 the next swish comes 0.255 seconds later.
                    swishAt = turning + Mathf.Lerp(0.42f, 0.09f, p);
                }
            }

            if (body == null)
                return;

            float time = Time.time + seed;
            // Room is floored at 1 before dividing, and the result is clamped to 0 to 1.
            float full = Mathf.Clamp01(Filled / Mathf.Max(1f, Room));
            if (shown < 0f)
                shown = full;
            // The displayed fill moves at 0.4 per second, so going from empty to full takes 2.5
            // seconds to show.
            shown = Mathf.MoveTowards(shown, full, Time.deltaTime * 0.4f);
            flare = Mathf.MoveTowards(flare, 0f, Time.deltaTime * 1.4f);
            float spin = turning >= 0f ? Mathf.Clamp01(turning / TurnsIn) : 0f;
            // The sine of the clamped flare times pi is zero at flare 1. The pulse therefore
            // swells as the flare decays: a flare of 0.5 gives 1 + 0.14 × 0.5 = 1.07.
            float beat = 1f + 0.14f * Mathf.Clamp01(flare) * Mathf.Sin(Mathf.Clamp01(flare) * Mathf.PI);

            // The bob fades as the spin grows, and the body rises by up to 1.6, reaching 0.35 +
            // 1.6 = 1.95 at the end of the turn.
            body.localPosition = new Vector3(0f, Hover + 0.09f * Mathf.Sin(time * 0.9f) * (1f - spin) + Mathf.SmoothStep(0f, 1f, spin) * 1.6f, 0f);
            // The extra yaw grows with the square of the spin, adding up to 1400 degrees on top of
            // the slow turn.
            body.localRotation = Quaternion.Euler(2.2f * Mathf.Sin(time * 0.6f), time * 9f + spin * spin * 1400f, 2f * Mathf.Sin(time * 0.5f + 2f));
            /// Smaller toward the end of the lift.
            body.localScale = Vector3.one * beat * (1f - 0.75f * spin * spin);

            if (lamp != null)
            {
                // The glow follows the displayed fill, the swallow flare and the spin, so it is
                // brightest at the end of the turn.
                lamp.intensity = 0.45f + 0.9f * shown + 0.08f * Mathf.Sin(time * 1.7f) + flare * 2.6f + spin * 5f;
                lamp.range = 4.5f + 3f * shown + flare * 4f + spin * 8f;
            }

            if (veil != null)
            {
                veil.SetFloat("_Pulse", Mathf.Clamp01(flare * 0.8f + spin));
                veil.SetFloat("_Fill", shown);
                // The veil's strength falls to zero as the spin reaches 1.
                veil.SetFloat("_Strength", 0.95f * (1f - spin));
            }
            if (shroud != null)
                shroud.SetFloat("_Veil", 0.2f + 0.3f * shown + Hover * Mathf.Clamp01(flare));
            if (hum != null)
            {
                // The pitch rises with the fill and reaches at least double the base at the end of
                // the spin.
                hum.pitch = MirrorSound.TotemHum.Pitch * (1f + Hover * shown + spin);
                hum.volume = MirrorSound.TotemHum.Volume * (1f + 0.8f * shown);
            }
        }
    }
}
