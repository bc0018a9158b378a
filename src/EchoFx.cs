/*
 * Plays short cosmetic cues and phantom-weapon ghosts on the local client, then mirrors them to
 * every other peer through two routed RPCs. Play and the ghost methods draw locally first, then
 * call Register, which binds both handlers once per ZRoutedRpc instance, and broadcast with target
 * 0L. The handlers drop packets sent by this peer, so the sender never draws twice. Each cue maps
 * to a recipe whose steps spawn their first resolvable prefab, after filtering by camera distance
 * and a per-cue repeat throttle. Harmony hooks clear the registration when a game starts, and
 * register and prewarm recipe prefabs when the local player spawns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class EchoFx
    {
        /// <summary>
        /// Count is a sentinel: its value sizes the throttle arrays and bounds Show's range check,
        /// so real cues must stay before it. Cues travel across the network as ints, so peers must
        /// agree on this order.
        /// </summary>
        public enum Cue
        {
            EchoAppear,
            EchoEmpowered,
            Rush,
            ParryCharge,
            Step,
            StepEnd,
            Anchor,
            Ring,
            Retarget,
            StepIn,
            EchoImpact,
            Count
        }

        /// <summary>
        /// Register binds handlers under these names and the senders invoke the same names.
        /// </summary>
        const string FxRpc = "PT_EchoFx";
        const string GhostRpc = "PT_EchoGhost";

        /// <summary>
        /// Tint replaces particle and light colours with this colour, and its 0.85 alpha caps
        /// particle alpha.
        /// </summary>
        public static readonly Color EchoCyan = new Color(0.45f, 0.95f, 0.9f, 0.85f);

        /// <summary>
        /// Each entry in Steps is an ordered list of fallback prefab names, and Show spawns at most
        /// one prefab per step. Volume and Scale at 1 leave the spawned object untouched, and Cyan
        /// triggers Tint.
        /// </summary>
        sealed class Recipe
        {
            public string[][] Steps;
            public float Volume = 1f;
            public float Scale = 1f;
            public bool Cyan;
        }

        /// <summary>
        /// A cue with no entry here, such as Count, is ignored by Show and skipped by the prewarm.
        /// For example, Rush plays "vfx_HitSparks" and then "sfx_battleaxe_swing_wosh", and it
        /// tries "sfx_sledge_swing" only if the first sound does not resolve.
        /// </summary>
        static readonly Dictionary<Cue, Recipe> recipes = new Dictionary<Cue, Recipe>
        {
            [Cue.EchoAppear] = new Recipe
            {
                Steps = new[] { new[] { "sfx_spear_poke" } },
                Volume = .45f
            },
            [Cue.EchoImpact] = new Recipe
            {
                Steps = new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_spear_hit" } },
                Volume = .5f, Scale = .35f, Cyan = true
            },
            [Cue.EchoEmpowered] = new Recipe
            {
                Steps = new[] { new[] { "fx_crit" }, new[] { "sfx_spear_hit" } },
                Scale = .3f, Cyan = true
            },
            [Cue.Rush] = new Recipe
            {
                Steps = new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_battleaxe_swing_wosh", "sfx_sledge_swing" } },
                Volume = .8f, Scale = .4f, Cyan = true
            },
            [Cue.ParryCharge] = new Recipe
            {
                Steps = new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_spear_poke" } },
                Volume = .5f, Scale = .25f, Cyan = true
            },
            [Cue.Step] = new Recipe
            {
                Steps = new[] { new[] { "fx_JotunWitch_Dodge", "fx_perfectdodge" }, new[] { "sfx_jotunwitch_dodge", "sfx_dodge" } },
                Volume = .8f
            },
            [Cue.StepEnd] = new Recipe
            {
                Steps = new[] { new[] { "fx_footstep_run" } }
            },
            [Cue.Anchor] = new Recipe
            {
                Steps = new[] { new[] { "vfx_RockHit" }, new[] { "sfx_spear_hit" } },
                Volume = .6f, Scale = .6f
            },
            [Cue.Ring] = new Recipe
            {
                Steps = new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_battleaxe_swing_wosh", "sfx_spear_poke" } },
                Volume = .45f, Scale = .25f, Cyan = true
            },
            [Cue.Retarget] = new Recipe
            {
                Steps = new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_spear_poke" } },
                Volume = .7f, Scale = .5f, Cyan = true
            },
            [Cue.StepIn] = new Recipe
            {
                Steps = new[] { new[] { "fx_JotunWitch_Dodge", "fx_perfectdodge" }, new[] { "sfx_dodge" } },
                Volume = .8f
            }
        };

        /// <summary>
        /// Show records each candidate it actually spawned per cue, up to 64 names. The counters
        /// below are incremented here on send and on receipt.
        /// </summary>
        public static readonly Dictionary<Cue, List<string>> Seen = new Dictionary<Cue, List<string>>();
        public static int GhostsSent, GhostsReceived, CuesReceived;

        /// <summary>
        /// Compared by reference, this lets Register bind once per instance and bind again when a
        /// new ZRoutedRpc appears. The Game.Start hook nulls it.
        /// </summary>
        static ZRoutedRpc registered;

        static void Register()
        {
            // Callers invoke Register repeatedly, so a call made before networking exists binds on
            // a later attempt.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;

            ZRoutedRpc.instance.Register<int, Vector3, Vector3, float>(FxRpc,
                (sender, cue, at, dir, size) =>
                {
                    // Play has already shown the cue locally, so a copy arriving from this peer is
                    // ignored.
                    if (sender == ZRoutedRpc.instance.m_id) return;
                    CuesReceived++;
                    // The int is cast without checking here, and Show's range check rejects
                    // out-of-range values.
                    Show((Cue)cue, at, dir, size);
                });

            ZRoutedRpc.instance.Register<ZPackage>(GhostRpc, (sender, pkg) =>
            {
                if (sender == ZRoutedRpc.instance.m_id) return;
                // A malformed remote package is logged through LogOnce instead of escaping into
                // the RPC dispatch.
                try { ReceiveGhost(pkg); }
                catch (Exception e) { LogOnce.Say("[Echo]", "echo ghost from another player: " + e.Message, true); }
            });

            registered = ZRoutedRpc.instance;
        }

        // ---------- cues ----------

        /// <summary>Показывает локально и рассылает всем остальным.</summary>
        public static void Play(Cue cue, Vector3 at, Vector3 dir = default, float size = 1f)
        {
            // The cue is shown before any network check, so it still appears offline. It is
            // broadcast only once an RPC instance exists.
            Show(cue, at, dir, size);
            Register();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxRpc, (int)cue, at, dir, size);
        }

        /// <summary>
        /// Throttle state indexed by cue value. Both arrays start at zero.
        /// </summary>
        static readonly float[] lastAt = new float[(int)Cue.Count];
        static readonly Vector3[] lastPos = new Vector3[(int)Cue.Count];
        /// <summary>
        /// Cloned item data keyed by prefab name, filled by Weapon.
        /// </summary>
        static readonly Dictionary<string, ItemDrop.ItemData> weapons =
            new Dictionary<string, ItemDrop.ItemData>();

        static void Show(Cue cue, Vector3 at, Vector3 dir, float size)
        {
            // Guards against cue numbers arriving from other peers.
            if ((int)cue < 0 || (int)cue >= (int)Cue.Count) return;
            Recipe recipe;
            if (!recipes.TryGetValue(cue, out recipe)) return;
            if (Env.Headless) return;

            GameCamera cam = GameCamera.instance;
            float audible = Tunables.Of("fx.audible");
            // Squared distances avoid a square root. With fx.audible at 40, anything farther than
            // 1600 squared metres from the camera is skipped, and with no camera nothing is
            // culled.
            if (cam != null && (cam.transform.position - at).sqrMagnitude > audible * audible) return;

            // Один и тот же сигнал в той же точке не повторяется чаще, чем раз в fx.repeat.
            int slot = (int)cue;
            // A cue is dropped only when both conditions hold: the same cue within fx.repeat
            // seconds and within 1 m. With repeat 0.2, a second Rush at t+0.1 and 0.5 m away is
            // dropped, while one 1.5 m away plays and takes over the slot. A dropped cue does not
            // refresh the timestamp.
            if (Time.time - lastAt[slot] < Tunables.Of("fx.repeat")
                && (lastPos[slot] - at).sqrMagnitude < 1f) return;
            lastAt[slot] = Time.time;
            lastPos[slot] = at;

            // LookRotation needs a non-zero vector, so the default dir falls back to identity.
            Quaternion rot = dir.sqrMagnitude > .0001f
                ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;

            List<string> hit;
            if (!Seen.TryGetValue(cue, out hit)) Seen[cue] = hit = new List<string>();

            // Unresolvable candidates fall through to the next name. A null from Fx.Local abandons
            // the whole step instead of trying the next candidate, and a success moves on to the
            // next step.
            foreach (string[] step in recipe.Steps)
                foreach (string candidate in step)
                {
                    GameObject prefab = WaveFx.Resolve(candidate);
                    if (prefab == null) continue;
                    GameObject made = Fx.Local(prefab, at, rot);
                    if (made == null) break;
                    // EchoImpact (scale 0.35) with size 2 gives 0.7. A size of 10 clamps to 3 and
                    // gives 1.05, and a size of 0.1 clamps to 0.2.
                    float sz = recipe.Scale * Mathf.Clamp(size, .2f, 3f);
                    if (!Mathf.Approximately(sz, 1f))
                    {
                        made.transform.localScale *= sz;
                        foreach (ParticleSystem p in made.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            ParticleSystem.MainModule m = p.main;
                            // Hierarchy mode makes the particles follow the enlarged or shrunken
                            // transform instead of keeping their authored size.
                            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                    }
                    // The modifier reaches every ZSFX below the spawned object, including inactive
                    // ones.
                    if (!Mathf.Approximately(recipe.Volume, 1f))
                        foreach (ZSFX sfx in made.GetComponentsInChildren<ZSFX>(true))
                            sfx.SetVolumeModifier(recipe.Volume);
                    if (recipe.Cyan) Tint(made);
                    if (hit.Count < 64) hit.Add(candidate);
                    break;
                }
        }

        static void Tint(GameObject go)
        {
            // Gradient or random start colours are replaced by one flat colour. Only single-colour
            // systems keep their own alpha, and then only if it is below 0.85.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                float a = m.startColor.mode == ParticleSystemGradientMode.Color
                    ? m.startColor.color.a : EchoCyan.a;
                m.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(EchoCyan.r, EchoCyan.g, EchoCyan.b, Mathf.Min(a, EchoCyan.a)));
            }
            // Свет тоже окрашивается и приглушается.
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.color = EchoCyan;
                // An intensity of 2 becomes 0.8.
                l.intensity = l.intensity * .4f;
            }
        }

        // ---------- ghosts ----------

        /// <summary>
        /// Локально + всем остальным.
        /// </summary>
        public static void Ghost(ItemDrop.ItemData weapon, Character attacker, Character target, float impactAt,
                                 int side, float scale)
        {
            // Наблюдателю на другом сокете этого хватает: дальше он сам считает
            // тот же отрезок пути.
            PhantomGhosts.Thrust(weapon, attacker, target, impactAt, side, scale);
            // The thrust is drawn before any check, so the attacker sees it even when nothing is
            // broadcast.
            Register();
            GameObject prefab = weapon?.m_dropPrefab;
            if (prefab == null || ZRoutedRpc.instance == null) return;

            ZNetView av = attacker.GetComponent<ZNetView>();
            ZNetView tv = target.GetComponent<ZNetView>();
            // Receivers find both characters by ZDO id, so each needs a valid ZNetView.
            if (av == null || tv == null || !av.IsValid() || !tv.IsValid()) return;

            // Field order must match mode 0 in ReceiveGhost: mode, attacker, target, prefab name,
            // lead, side, scale.
            ZPackage pkg = new ZPackage();
            pkg.Write(0);
            pkg.Write(av.GetZDO().m_uid);
            pkg.Write(tv.GetZDO().m_uid);
            pkg.Write(prefab.name);
            // Clocks differ between clients, so the absolute impact time is sent as a delay.
            // Impact at 12.4 with the time now 12.1 sends 0.3, and a past impact sends 0.
            pkg.Write(Mathf.Max(0f, impactAt - Time.time));
            pkg.Write(side);
            pkg.Write(scale);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, GhostRpc, pkg);
            GhostsSent++;
        }

        /// <summary>Кольцо призрачного оружия вокруг владельца.</summary>
        public static void RingOfWeapons(ItemDrop.ItemData weapon, Character owner, int count)
        {
            // Mode 1 carries the weapon name and count so receivers can rebuild the ring.
            DrawRing(weapon, owner, count);
            SendHeld(1, weapon, owner, count);
        }

        /// <summary>Призрачная дуга перед владельцем.</summary>
        public static void ArcInFront(ItemDrop.ItemData weapon, Character owner)
        {
            DrawStored(weapon, owner);
            // Mode 2 needs no weapon on the receiving side, which draws only the arc.
            SendHeld(2, weapon, owner, 1);
        }

        static void DrawRing(ItemDrop.ItemData weapon, Character owner, int count)
        {
            // Counts outside 3..8 are clamped. A forward vector pointing straight up or down falls
            // back to world forward.
            count = Mathf.Clamp(count, 3, 8);
            Vector3 fwd = owner.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < .0001f) fwd = Vector3.forward;
            fwd.Normalize();
            for (int i = 0; i < count; i++)
            {
                // Weapons are offset by half a slot so none sits dead ahead. A count of 4 gives
                // 45, 135, 225 and 315 degrees. Each weapon sits 0.35 m out and 1 m up, pointing
                // outward and tilted slightly down.
                Vector3 out_ = Quaternion.Euler(0f, 360f * i / count + 180f / count, 0f) * fwd;
                PhantomGhosts.HoldBeside(weapon, owner, out_ * .35f + Vector3.up,
                                         (out_ - Vector3.up * .12f).normalized, .75f, 1f);
            }
        }

        static void DrawStored(ItemDrop.ItemData weapon, Character owner)
        {
            Vector3 fwd = owner.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < .0001f) fwd = Vector3.forward;
            fwd.Normalize();
            PhantomGhosts.Arc(owner.GetCenterPoint() + Vector3.up * .15f, fwd, .95f, 110f, .16f);
        }

        static void SendHeld(int mode, ItemDrop.ItemData weapon, Character owner, int count)
        {
            Register();
            GameObject prefab = weapon?.m_dropPrefab;
            ZNetView ov = owner != null ? owner.GetComponent<ZNetView>() : null;
            // Only mode 2 may be sent without a prefab, and in that case an empty name is written.
            if ((prefab == null && mode != 2) || ZRoutedRpc.instance == null
                || ov == null || !ov.IsValid()) return;

            // Layout after the mode (owner, name, count) must match the shared tail read in
            // ReceiveGhost.
            ZPackage pkg = new ZPackage();
            pkg.Write(mode);
            pkg.Write(ov.GetZDO().m_uid);
            pkg.Write(prefab != null ? prefab.name : "");
            pkg.Write(count);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, GhostRpc, pkg);
            GhostsSent++;
        }

        static ItemDrop.ItemData Weapon(string name)
        {
            ItemDrop.ItemData data;
            // Lookup misses are not cached, so a later call retries ObjectDB.
            if (weapons.TryGetValue(name, out data) && data != null) return data;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            // The clone receives m_dropPrefab, leaving the prefab's own item data unchanged.
            data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            return weapons[name] = data;
        }

        static bool Near(Character c)
        {
            GameCamera cam = GameCamera.instance;
            // With no camera, every character counts as near.
            if (cam == null) return true;
            float audible = Tunables.Of("fx.audible");
            return (cam.transform.position - c.transform.position).sqrMagnitude <= audible * audible;
        }

        static void ReceiveGhost(ZPackage pkg)
        {
            int mode = pkg.ReadInt();
            // This counts every package, including those dropped below.
            GhostsReceived++;
            if (Env.Headless || ZNetScene.instance == null) return;

            if (mode == 0)
            {
                ZDOID from = pkg.ReadZDOID();
                ZDOID into = pkg.ReadZDOID();
                string name = pkg.ReadString();
                float lead = pkg.ReadSingle();
                int side = pkg.ReadInt();
                float size = pkg.ReadSingle();
                GameObject fromGo = ZNetScene.instance.FindInstance(from);
                GameObject intoGo = ZNetScene.instance.FindInstance(into);
                Character a = fromGo != null ? fromGo.GetComponent<Character>() : null;
                Character t = intoGo != null ? intoGo.GetComponent<Character>() : null;
                // The ghost is skipped when either character is not loaded on this client or is
                // beyond audible range.
                if (a == null || t == null || !Near(a)) return;
                ItemDrop.ItemData wpn = Weapon(name);
                if (wpn == null) return;
                // The lead is capped at 1 s and added to the local clock.
                PhantomGhosts.Thrust(wpn, a, t, Time.time + Mathf.Clamp(lead, 0f, 1f), side, size);
                return;
            }

            // All modes other than 0 share this layout. Mode 2 draws the arc, and any other mode
            // draws a ring.
            ZDOID actor = pkg.ReadZDOID();
            string weaponName = pkg.ReadString();
            int count = pkg.ReadInt();
            GameObject actorGo = ZNetScene.instance.FindInstance(actor);
            Character owner = actorGo != null ? actorGo.GetComponent<Character>() : null;
            if (owner == null || !Near(owner)) return;
            if (mode == 2)
            {
                DrawStored(null, owner);
                return;
            }

            ItemDrop.ItemData weaponData = Weapon(weaponName);
            if (weaponData == null) return;
            DrawRing(weaponData, owner, count);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class Hook
        {
            /// <summary>
            /// A new game session may bring a new RPC instance, so clearing this forces the next
            /// Register to bind again.
            /// </summary>
            static void Postfix() { EchoFx.registered = null; }
        }

        // При появлении локального игрока: регистрация RPC и прогрев эффектов.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Join
        {
            static void Postfix(Player __instance)
            {
                // Only the local player's spawn registers. On a headless host it still registers
                // but skips the prewarm.
                if (__instance != Player.m_localPlayer) return;
                EchoFx.Register();
                if (Env.Headless) return;
                List<GameObject> all = new List<GameObject>();
                foreach (EchoFx.Recipe r in EchoFx.recipes.Values)
                    foreach (string[] step in r.Steps)
                        foreach (string candidate in step)
                        {
                            // Like Show, the prewarm takes the first resolvable candidate of each
                            // step.
                            GameObject p = WaveFx.Resolve(candidate);
                            if (p != null) { all.Add(p); break; }
                        }
                Fx.Prewarm(all);
            }
        }
    }
}
