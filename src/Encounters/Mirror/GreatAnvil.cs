/*
 * Builds and drives a walk-blocking anvil for one mirror encounter, one per encounter, tracked in
 * a static list that Raise, Ring and OnDestroy keep current. Raise creates the object and Build
 * copies the forge_ext4 meshes, wraps them in a veil material, and adds a light, a hum loop and
 * two particle emitters. While the encounter waits, interacting opens the forge chest, and
 * LateUpdate ticks the offering window only while that chest is the open container. Update pulses
 * light, veil and motes, sparks while the encounter runs, and on clear runs a timed fade that ends
 * by destroying the object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// The anvil beyond the glass: forge_ext4's pieces rendered as cut silver under the
    /// mirror veil, with a cold light, a hum and mist over it. Interact opens the forge
    /// chest's offering window while the encounter waits. It strikes and sparks while the
    /// encounter runs, and fades away on the wind once it is cleared.
    /// </summary>
    internal sealed class GreatAnvil : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The encounter this anvil serves, set by Raise right after AddComponent; while it is
        /// null, Update and LateUpdate only close the window.
        /// </summary>
        private MirrorEncounter mirror;
        private GameObject iron;
        private Material veil;
        private Light glow;
        private AudioSource drone;
        private ParticleSystem motes;
        private ParticleSystem breath;
        /// <summary>
        /// Holds the single material from GreatLook.Make when GreatLook.Own is true, else stays
        /// empty; whether it is empty decides which fade path Update takes.
        /// </summary>
        private readonly List<Material> silver = new List<Material>();
        /// <summary>The materials made for the particle emitters; OnDestroy destroys them.</summary>
        private readonly List<Material> mist = new List<Material>();
        /// <summary>
        /// Flash strength added to light and material, set to 1.6 by Blow or 1.2 at clear and
        /// decayed by 1.8 per second, so a strike fades in about 0.9 s.
        /// </summary>
        private float bloom;
        /// <summary>
        /// Seconds since the clear began; the negative start marks that the one-time clear setup
        /// has not yet run.
        /// </summary>
        private float faded = -1f;
        private float nextSpark;
        private bool wasRunning;

        /// <summary>
        /// Registry of live anvils; entries are removed in OnDestroy, and the null checks skip
        /// destroyed components that Unity reports as null.
        /// </summary>
        private static readonly List<GreatAnvil> all = new List<GreatAnvil>();

        /// <summary>Stand this encounter's anvil up, once.</summary>
        internal static void Raise(MirrorRoom room, MirrorEncounter mirror)
        {
            // One anvil per encounter: a second Raise for the same encounter returns before
            // creating anything.
            foreach (GreatAnvil existing in all)
            {
                if (existing != null && existing.mirror == mirror) return;
            }
            GameObject go = new GameObject("Anvil beyond the glass");
            go.transform.SetParent(room.transform, true);
            go.transform.SetPositionAndRotation(mirror.ForgePosition, mirror.transform.rotation);
            go.AddComponent<MirrorOwn>();
            // A solid anvil, the player stops at it.
            go.layer = LayerMask.NameToLayer("static_solid");
            // The box spans 1.65 by 1.3 by 1.1 and is centred 0.6 up, so it covers from just below
            // the pivot to about 1.25 up.
            BoxCollider wall = go.AddComponent<BoxCollider>();
            wall.center = Vector3.up * 0.6f;
            wall.size = new Vector3(1.65f, 1.3f, 1.1f);
            GreatAnvil forge = go.AddComponent<GreatAnvil>();
            // Set before Build and before registering, so Ring and Update never see this anvil
            // without its encounter.
            forge.mirror = mirror;
            forge.Build();
            all.Add(forge);
        }

        /// <summary>An offering being taken: the encounter's anvil strikes.</summary>
        internal static void Ring(MirrorEncounter of)
        {
            // Every registered anvil of that encounter strikes, not just the first found.
            foreach (GreatAnvil forge in all) if (forge != null && forge.mirror == of) forge.Blow();
        }

        private void Blow()
        {
            bloom = 1.6f;
            MirrorSound.Play(MirrorSound.AnvilStrike, transform.position, 1f, 1f, 0f);
            MirrorSound.Play(MirrorSound.AnvilRing, transform.position, 1f, 1f, 0.12f);
            // The burst adds to the steady mote emission and is skipped when the mist shader was
            // unavailable and no emitters exist.
            if (motes != null) motes.Emit(36);
            Fx("vfx_HitSparks", transform.position + Vector3.up * 1.1f);
        }

        private static void Fx(string prefab, Vector3 at)
        {
            GameObject fab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // Only prefabs without a ZNetView are spawned, so the effect is a plain local object
            // and no networked instance is created.
            if (fab != null && fab.GetComponent<ZNetView>() == null)
                UnityEngine.Object.Instantiate(fab, at, Quaternion.identity);
        }

        private void Build()
        {
            // The anvil: silver copies of forge_ext4's mesh pieces (its intact-state mesh
            // when it has one, else the whole prefab).
            iron = new GameObject("Cut silver and rime");
            iron.transform.SetParent(transform, false);
            GameObject source = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("forge_ext4") : null;
            // With no ZNetScene or no forge_ext4 prefab the anvil has no visible pieces, but the
            // veil, light, sound and mist are still built.
            if (source != null)
            {
                WearNTear look0 = source.GetComponent<WearNTear>();
                // A WearNTear's m_new holds the intact look; without it the whole prefab's meshes
                // are copied.
                GameObject fresh = look0 != null ? look0.m_new : null;
                Transform src = fresh != null ? fresh.transform : source.transform;
                Material looking = GreatLook.Own ? GreatLook.Make(GreatLook.Silver, 0f) : null;
                if (looking != null) silver.Add(looking);
                MeshFilter[] mines = src.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < mines.Length; i++)
                {
                    MeshFilter one = mines[i];
                    MeshRenderer theirRenderer = one.GetComponent<MeshRenderer>();
                    // Pieces with no mesh, no renderer, or a disabled renderer are skipped, so
                    // hidden damage-state meshes are not copied.
                    if (one.sharedMesh == null || theirRenderer == null || !theirRenderer.enabled) continue;
                    GameObject copy = new GameObject("Hammered silver");
                    copy.transform.SetParent(iron.transform, false);
                    // Carry the piece's transform relative to the forge prefab in one matrix.
                    Matrix4x4 onThePad = source.transform.worldToLocalMatrix * one.transform.localToWorldMatrix;
                    // Column 3 of the matrix is the translation; rotation and lossyScale pull out
                    // the rest of the transform.
                    copy.transform.localPosition = (Vector3)onThePad.GetColumn(3);
                    copy.transform.localRotation = onThePad.rotation;
                    copy.transform.localScale = onThePad.lossyScale;
                    copy.AddComponent<MeshFilter>().sharedMesh = one.sharedMesh;
                    Material[] own = theirRenderer.sharedMaterials;
                    if (looking != null)
                    {
                        // Every submesh slot gets the silver material; at least one slot is kept
                        // even if the source listed no materials.
                        own = new Material[Mathf.Max(1, own.Length)];
                        for (int k = 0; k < own.Length; k++) own[k] = looking;
                    }
                    Renderer re = copy.AddComponent<MeshRenderer>();
                    re.sharedMaterials = own;
                    re.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            // Over the silver goes the mirror veil.
            if (MirrorShroud.Look != null)
            {
                // A per-anvil copy, so setting its colour, veil and rim here and in Update leaves
                // the shared MirrorShroud.Look untouched; OnDestroy destroys it.
                veil = new Material(MirrorShroud.Look);
                veil.SetColor("_Color", new Color(0.30f, 0.64f, 0.71f));
                veil.SetFloat("_Veil", GreatLook.Own ? 0.16f : 0.37f);
                veil.SetFloat("_Wisps", 1.3f);
                MirrorShroud.Wrap(iron, null, veil);
            }
            // The cold hearth light above it.
            GameObject fireless = new GameObject("Cold hearth");
            fireless.transform.SetParent(transform, false);
            fireless.transform.localPosition = Vector3.up * 1.3f;
            glow = fireless.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = GreatLook.Light;
            glow.range = 8f;
            glow.shadows = LightShadows.None;
            // The hum follows this transform; Update lowers its volume during the fade.
            drone = MirrorSound.Loop(MirrorSound.PlantHum, transform);
            // Motes above the anvil and a mist across its base.
            Shader puffSm = Bundles.Shader("Assets/PT/Shaders/PoVMirrorMist.shader", "PoV/MirrorMist");
            // When the shader is missing or unsupported, motes and breath stay null and every
            // particle step elsewhere skips them.
            if (puffSm != null && puffSm.isSupported)
            {
                // Motes: small, short-lived specks rising from a thin box 1.05 up, 7 per second at
                // rest and capped at 160.
                motes = Puffs("Motes", puffSm, Vector3.up * 1.05f, new Vector3(1.1f, 0.1f, 0.5f),
                    0.05f, 0.16f, 0.9f, 1.9f, 0.5f, 1.5f, 7f,
                    new Color(0.7f, 0.97f, 1f, 0.85f), new Color(0.45f, 0.88f, 1f, 0.6f), 160);
                // Breath: large slow puffs from a wide low box 0.25 up, 3 per second and capped at
                // 60.
                breath = Puffs("Breath", puffSm, Vector3.up * 0.25f, new Vector3(1.8f, 0.2f, 1.3f),
                    0.8f, 1.7f, 3.5f, 6f, 0.02f, 0.12f, 3f,
                    new Color(0.55f, 0.74f, 0.82f, 0.3f), new Color(0.40f, 0.56f, 0.64f, 0.2f), 60);
            }
        }

        /// <summary>A looping particle puff over the anvil.</summary>
        private ParticleSystem Puffs(string name, Shader shader, Vector3 at, Vector3 box,
            float sizeLow, float sizeHigh, float lifeLow, float lifeHigh, float upLow, float upHigh,
            float rate, Color a, Color b, int most)
        {
            // Parented to the anvil, so Destroy of the anvil also removes the emitter.
            GameObject pourer = new GameObject(name);
            pourer.transform.SetParent(transform, false);
            pourer.transform.localPosition = at;
            // Configured before it runs.
            pourer.SetActive(false);
            ParticleSystem smoke = pourer.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = smoke.main;
            main.loop = true;
            main.playOnAwake = true;
            // World space keeps emitted particles in place instead of moving with the emitter, and
            // the velocity set below is read in world axes.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = most;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeLow, lifeHigh);
            // Zero start speed leaves all motion to the velocity-over-lifetime curves: sideways
            // jitter of up to 0.1 and a rise between upLow and upHigh.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeLow, sizeHigh);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            ParticleSystem.EmissionModule emission = smoke.emission;
            emission.rateOverTime = rate;
            ParticleSystem.ShapeModule shape = smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;
            ParticleSystem.VelocityOverLifetimeModule drift = smoke.velocityOverLifetime;
            drift.enabled = true;
            drift.space = ParticleSystemSimulationSpace.World;
            drift.x = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
            drift.y = new ParticleSystem.MinMaxCurve(upLow, upHigh);
            drift.z = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
            ParticleSystem.ColorOverLifetimeModule fade = smoke.colorOverLifetime;
            fade.enabled = true;
            Gradient over = new Gradient();
            // Alpha rises from 0 to full at 20% of each particle's life and falls back to 0 at
            // death, so particles neither pop in nor out.
            over.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(over);
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which is why
            // GetComponent finds one here.
            ParticleSystemRenderer look = pourer.GetComponent<ParticleSystemRenderer>();
            look.renderMode = ParticleSystemRenderMode.Billboard;
            Material mistLook = new Material(shader) { name = "PoV_GreatAnvil" + name };
            mist.Add(mistLook);
            look.sharedMaterial = mistLook;
            look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            look.receiveShadows = false;
            pourer.SetActive(true);
            return smoke;
        }

        public float GetHoverOffset() => 0.8f;
        public string GetHoverName() => GreatText.Anvil;

        public string GetHoverText()
        {
            // The use prompt appears only while the encounter waits; running, cleared, or no
            // encounter shows the bare name.
            return mirror == null || mirror.Running || mirror.Cleared
                ? GetHoverName()
                : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + GreatText.Open);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use, other players, and any state but waiting are refused, as is a missing
            // chest.
            if (hold || user != Player.m_localPlayer || mirror == null || mirror.Running || mirror.Cleared
                || mirror.ForgeChest == null) return false;
            // Opening the chest is what makes LateUpdate start ticking the offering window,
            // because the inventory's current container then equals ForgeChest.
            return mirror.ForgeChest.Interact(user, false, false);
        }

        /// <summary>True once the anvil has faded out.</summary>
        internal bool Gone { get { return faded > 1.6f; } }

        private void Update()
        {
            // Outside the room or while it is being left, any open offering window is closed and
            // nothing else runs.
            if (mirror == null || MirrorRoom.Active == null || MirrorRoom.Active.Leaving)
            {
                Close();
                return;
            }
            bool calling = mirror.Running && !mirror.Cleared;
            // wasRunning is never reset, so only the first start of the encounter gives the
            // opening strike.
            if (calling && !wasRunning) { wasRunning = true; Blow(); }
            bloom = Mathf.MoveTowards(bloom, 0f, Time.deltaTime * 1.8f);
            if (mirror.Cleared)
            {
                if (faded < 0f)
                {
                    // This block runs once: faded leaves its negative start here.
                    faded = 0f;
                    Collider wall = GetComponent<Collider>();
                    // Turning off the box lets the player walk through the vanishing anvil.
                    if (wall != null) wall.enabled = false;
                    MirrorSound.Play(MirrorSound.AnvilGone, transform.position, 1f, 1f, 0f);
                    // The mist scatters down the wind.
                    Vector3 downWind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.right;
                    // Only the horizontal part of the wind is used; a missing or nearly vertical
                    // wind (horizontal length under 0.1) falls back to world right.
                    downWind.y = 0f;
                    if (downWind.sqrMagnitude < 0.01f) downWind = Vector3.right;
                    downWind.Normalize();
                    MirrorSound.Play(MirrorSound.Swish, transform.position, 1f, 0.7f, 0.25f);
                    MirrorSound.Play(MirrorSound.TotemDrop, transform.position, 1f, 1.2f, 1.1f);
                    foreach (ParticleSystem blown in new[] { breath, motes })
                    {
                        if (blown == null) continue;
                        ParticleSystem.VelocityOverLifetimeModule gust = blown.velocityOverLifetime;
                        // Particles now drift 1.6 to 3.6 units per second down the wind and rise
                        // more slowly than before.
                        gust.x = new ParticleSystem.MinMaxCurve(downWind.x * 1.6f, downWind.x * 3.6f);
                        gust.z = new ParticleSystem.MinMaxCurve(downWind.z * 1.6f, downWind.z * 3.6f);
                        gust.y = new ParticleSystem.MinMaxCurve(0.2f, 0.9f);
                        blown.Emit(blown == breath ? 45 : 90);
                        ParticleSystem.EmissionModule stopped = blown.emission;
                        // Emission is raised for the fade (breath 30, motes 60 per second) until
                        // the anvil is fully gone.
                        stopped.rateOverTime = blown == breath ? 30f : 60f;
                    }
                    bloom = 1.2f;
                }
                faded += Time.deltaTime;
                // The fade runs 1.6 s with eased ends; for example faded 0.8 gives t 0.5 and
                // SmoothStep gives 0.5, and from 1.6 on it stays at 1.
                float gone = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(faded / 1.6f));
                foreach (Material silvery in silver) GreatLook.Set(silvery, 1f, 0f, bloom, gone);
                // Without a silver material there is nothing to dissolve, so the pieces shrink and
                // slide instead.
                if (silver.Count == 0 && iron != null)
                {
                    // Without the silver material the pieces shrink and drift off on the wind.
                    Vector3 windFrom = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.right;
                    // At full fade the scale is zero; with wind along x the pieces end 1.2 across
                    // and 0.36 up from the anvil.
                    iron.transform.localScale = Vector3.one * (1f - gone);
                    iron.transform.position = transform.position
                        + new Vector3(windFrom.x, 0.3f, windFrom.z) * gone * 1.2f;
                }
                if (veil != null)
                    veil.SetFloat("_Veil", Mathf.Lerp(GreatLook.Own ? 0.16f : 0.37f, 1f, gone));
                // The activeSelf check makes this run once, when the fade first reaches 1.
                if (gone >= 1f && iron != null && iron.activeSelf)
                {
                    iron.SetActive(false);
                    // The mist stops; its live particles fade out.
                    foreach (ParticleSystem parting in new[] { breath, motes })
                    {
                        if (parting == null) continue;
                        ParticleSystem.EmissionModule stopping = parting.emission;
                        stopping.rateOverTime = 0f;
                    }
                }
                if (drone != null) drone.volume = Mathf.MoveTowards(drone.volume, 0f, Time.deltaTime);
                if (glow != null) glow.intensity = (1f - gone) * 2f + bloom;
                // Destruction waits until 7 s after the clear, about 5.4 s past the end of
                // emission, giving the live particles time to fade before the object and its
                // particles, light and sound go.
                if (faded > 7f) Destroy(gameObject);
                Close();
                return;
            }
            // beat runs from 0 to 1 and back, about every 2 s while running and about every 4.7 s
            // while waiting.
            float beat = 0.5f + 0.5f * Mathf.Cos(Time.time * (calling ? 3.2f : 1.35f));
            // While running the light swings between 0.7 and 2.8, while waiting between 0.7 and
            // 1.3, plus 2.5 times the current bloom.
            if (glow != null) glow.intensity = 0.7f + beat * (calling ? 2.1f : 0.6f) + bloom * 2.5f;
            if (veil != null) veil.SetFloat("_Rim", 0.4f + beat * (calling ? 1.2f : 0.4f));
            foreach (Material silvery in silver) GreatLook.Set(silvery, calling ? 1f : 0.55f + 0.2f * beat, 0f, bloom, 0f);
            if (motes != null)
            {
                // Thicker motes while the encounter runs.
                ParticleSystem.EmissionModule thicker = motes.emission;
                thicker.rateOverTime = calling ? 34f : 7f;
            }
            // nextSpark starts at 0, so the first spark comes on the first running frame, then
            // every 0.7 to 1.6 s at a jittered spot above the anvil.
            if (calling && Time.time >= nextSpark)
            {
                nextSpark = Time.time + Random.Range(0.7f, 1.6f);
                Fx("vfx_HitSparks", transform.position + new Vector3(Random.Range(-0.5f, 0.5f), 1.1f, Random.Range(-0.3f, 0.3f)));
            }
        }

        private void LateUpdate()
        {
            InventoryGui bar = InventoryGui.instance;
            // The window is ticked only while the encounter waits, the inventory is shown, and the
            // container open in it is this encounter's forge chest; any other case closes it every
            // frame.
            if (mirror != null && MirrorRoom.Active != null && !MirrorRoom.Active.Leaving && !mirror.Running
                && !mirror.Cleared && bar != null && InventoryGui.IsVisible()
                && mirror.ForgeChest != null && bar.m_currentContainer == mirror.ForgeChest)
            {
                GreatAnvilWindow.Tick(mirror);
                return;
            }
            Close();
        }

        /// <summary>Ticks the offering window. True while the window is shown.</summary>
        internal bool ShowOffering()
        {
            // Unlike LateUpdate, this ticks without checking the room or the open container.
            if (mirror != null) GreatAnvilWindow.Tick(mirror);
            return GreatAnvilWindow.Visible;
        }

        /// <summary>Picks an offering and a count and strikes; true if the encounter is then running.</summary>
        internal bool TestStrike(int chosen, int many)
        {
            GreatAnvilWindow.PickAt(chosen);
            GreatAnvilWindow.SetCount(many);
            // Strike is attempted only when CanStrike allows it, and success also needs the
            // encounter to have started running.
            return GreatAnvilWindow.CanStrike && GreatAnvilWindow.Strike() && mirror.Running;
        }

        private void Close()
        {
            if (mirror != null) GreatAnvilWindow.Close(mirror);
        }

        private void OnDestroy()
        {
            // Leaving the registry lets a later Raise for the same encounter build a new anvil.
            all.Remove(this);
            Close();
            if (veil != null) UnityEngine.Object.Destroy(veil);
            // Only materials made for this anvil are destroyed; the source meshes and shared
            // materials copied in Build are left alone.
            foreach (Material silvery in silver) if (silvery != null) UnityEngine.Object.Destroy(silvery);
            foreach (Material puff in mist) if (puff != null) UnityEngine.Object.Destroy(puff);
        }
    }
}
