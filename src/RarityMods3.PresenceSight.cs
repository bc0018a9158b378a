/*
 * Shows and runs the rare modifiers that monsters carry, and changes their fights. Each sight
 * pass, Presence reads flags that other code keeps on the monster's ZDO: the shield, the magma
 * stage and fill, and the hidden flag. From these it adds or removes shells, fades the body into a
 * ghost copy, lays aura rings and ward bubbles, and grows the body. ChooseWards picks the nearby
 * monsters this one links to and writes them back to the ZDO. Harmony patches zero or shrink hits
 * taken, multiply hits dealt, shorten AI attack waits, hide cloaked monsters from the enemy HUD
 * and strip minions of loot and death records. Static sets such as Cloaked, Still and Returning
 * connect Presence to those patches, and they are cleared when the scene ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods3
    {
        public sealed partial class Presence : MonoBehaviour
        {
            /// <summary>
            /// The monster's own renderers, switched off while it is cloaked and switched back on
            /// by Uncloak.
            /// </summary>
            private readonly List<Renderer> body = new List<Renderer>();
            /// <summary>
            /// The copies drawn with the ghost material in place of the body; they are destroyed in
            /// Uncloak.
            /// </summary>
            private readonly List<Renderer> ghost = new List<Renderer>();

            /// <summary>
            /// One bubble for each sealed character, including this monster itself, so each is
            /// drawn once and retired once.
            /// </summary>
            private readonly Dictionary<Character, Bubble> wardShells = new Dictionary<Character, Bubble>();
            /// <summary>
            /// The monsters currently linked. It is trimmed nearest first and is what ChooseWards
            /// writes to the ZDO.
            /// </summary>
            private readonly List<Character> warded = new List<Character>();
            /// <summary>
            /// When each warded monster first dropped out of sight. An entry is removed once that
            /// monster is seen again or unlinked.
            /// </summary>
            private readonly Dictionary<Character, float> wardSightLost = new Dictionary<Character, float>();

            /// <summary>
            /// Scratch lists shared by every instance. Each is cleared before it is used, so no new
            /// list is made per pass.
            /// </summary>
            private static readonly List<Character> gone = new List<Character>();
            private static readonly List<Character> wardCandidates = new List<Character>();

            /// <summary>The animators kept awake while the body is hidden, with the culling each had.</summary>
            private readonly List<KeyValuePair<Animator, AnimatorCullingMode>> culling = new List<KeyValuePair<Animator, AnimatorCullingMode>>();

            /// <summary>The size the monster was grown to, kept so the scaling put on under it can be
            /// taken off before a bigger one is put on rather than stacked.</summary>
            private float grown = 1f;

            /// <summary>
            /// Keeps up to the configured number of links. Links that no longer shelter, that move
            /// past reach plus WardHold, or that stay out of sight are dropped. The rest are
            /// trimmed to the nearest, and after the relink wait the nearest visible new candidates
            /// are added. Keeping links out to findable but adding them only within reach stops a
            /// link from flickering at the edge. For example, with reach 10 and WardHold 3, a
            /// linked monster stays until it is past 13 m, but a new one must be within 10 m.
            /// </summary>
            void ChooseWards(ZDO zdo)
            {
                float reach = ModifierTuning.DeathwardReach.Value, findable = reach + WardHold;
                // A tunable that is negative or rounds to zero gives 0, which drops every link.
                int links = Mathf.Max(0, Mathf.RoundToInt(Tunables.Of("deathward.links")));
                Vector3 at = transform.position;
                Vector3 mind = me.GetCenterPoint();

                // The loop runs backwards so that RemoveAt does not skip the entry that slides
                // into the removed slot.
                for (int i = warded.Count - 1; i >= 0; --i)
                {
                    Character c = warded[i];
                    if (!Shelters(this, c) || (c.transform.position - at).sqrMagnitude > findable * findable ||
                        !StillSeen(c, mind)) { warded.RemoveAt(i); wardSightLost.Remove(c); }
                }
                if (warded.Count > links)
                {
                    // Sorted by squared distance so the farthest are last, and those are cut from
                    // the end.
                    warded.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));
                    while (warded.Count > links)
                    {
                        wardSightLost.Remove(warded[warded.Count - 1]);
                        warded.RemoveAt(warded.Count - 1);
                    }
                }

                long now = NetMs();
                // The relink time is kept on the ZDO in milliseconds, with 0 as the default, so a
                // fresh ZDO may link at once.
                if (warded.Count < links && now >= zdo.GetLong(WardRelinkKey, 0))
                {
                    int before = warded.Count;
                    wardCandidates.Clear();
                    foreach (Character c in RarityMods2.Around(at, reach))
                        if (c != null && c.m_nview != null && c.m_nview.IsValid() && !warded.Contains(c) && Shelters(this, c))
                            wardCandidates.Add(c);
                    wardCandidates.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));
                    foreach (Character c in wardCandidates)
                    {
                        if (warded.Count >= links) break;
                        if (InSight(mind, c.GetCenterPoint())) warded.Add(c);
                    }
                    wardCandidates.Clear();
                    // The wait starts only when something was actually added, so a search that
                    // found nothing is tried again on the next pass. Seconds are turned into
                    // milliseconds to match NetMs.
                    if (warded.Count > before) zdo.Set(WardRelinkKey, now + (long)(ModifierTuning.DeathwardRelink.Value * 1000));
                }

                byte[] mine = WardBytes(warded), held = zdo.GetByteArray(WardKey, null);
                // The ZDO is written only when the link bytes differ, so an unchanged list sends
                // no update.
                if (held == null || !held.SequenceEqual(mine)) zdo.Set(WardKey, mine);
            }

            /// <summary>
            /// Gives a brief grace period before a warded monster that drops out of sight is
            /// counted as gone. If it is in sight, the timer is cleared. On the first miss, the
            /// time is recorded and it still counts as seen. After that it counts as seen until
            /// WardSightGrace seconds pass. For example, with a grace of 2 and the first miss at
            /// 10.0, it is still seen at 11.5 and gone at 12.0.
            /// </summary>
            private bool StillSeen(Character c, Vector3 from)
            {
                if (InSight(from, c.GetCenterPoint())) { wardSightLost.Remove(c); return true; }
                float lost;
                if (!wardSightLost.TryGetValue(c, out lost)) { wardSightLost[c] = Time.time; return true; }
                return Time.time - lost < WardSightGrace;
            }

            /// <summary>Puts the halo and the area ring on a monster, takes the halo off one that no longer shelters.</summary>
            private void Sight()
            {
                // With Env.Headless set, nothing is drawn at all.
                if (Env.Headless)
                {
                    return;
                }
                // An invalid view is treated as missing, so no ZDO is read from it.
                ZNetView view = me.m_nview != null && me.m_nview.IsValid() ? me.m_nview : null;
                ZDO zdo = view?.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                // The frost shell shows only while a Totemic monster's shield flag is set on its
                // ZDO.
                Shell(ref frostShell, (worn & RarityMods.Mod.Totemic) != 0 && zdo.GetBool(ShieldKey), Tone.Frost, 1f);
                // The stage is read only for Magmatic monsters. Stages 1 and 2 show the shell, and
                // stage 2 also warns.
                int stage = (worn & RarityMods.Mod.Magmatic) != 0 ? zdo.GetInt(StageKey) : 0;
                Shell(ref magmaShell, stage == 1 || stage == 2, Tone.Magma, 1.1f);
                if (magmaShell != null)
                {
                    magmaShell.Warns = stage == 2;
                    float filled = Mathf.Clamp01(zdo.GetFloat(FillKey));
                    // At stage 2 the swell pulses between 0.4 and 0.65. Otherwise it follows the
                    // fill: a fill of 0.5 gives 0.15.
                    magmaShell.Swell = stage == 2 ? 0.4f + 0.25f * Mathf.PingPong(Time.time * 6f, 1f) : 0.3f * filled;
                    // The shell shakes hard at stage 2, faintly once the fill passes 0.75, and not
                    // at all otherwise.
                    magmaShell.Shake = stage == 2 ? .14f : filled > .75f ? .03f : 0f;
                    RarityMods4.Fire.MagmaLook(me, zdo, magmaShell);
                }

                // Cloak runs before Rings and Wards because it updates Cloaked, which both of them
                // check on this same pass.
                Cloak((worn & RarityMods.Mod.Unseen) != 0 && zdo.GetBool(HideKey));

                Rings();
                Wards();
                Grow();
                RarityMods4.Packs.Show(me, zdo);
                Links.Tick();
            }

            /// <summary>
            /// Makes the shell once, sized from BodyRadius, and retires it as soon as it is no
            /// longer wanted. Calling it again while the wish is unchanged does nothing.
            /// </summary>
            private void Shell(ref Bubble shell, bool want, Tone tone, float size)
            {
                if (want && shell == null) shell = Bubble.Put(me, tone, BodyRadius() * size);
                else if (!want && shell != null) { shell.Retire(); shell = null; }
            }

            /// <summary>Whether the camera is near enough to be looking at this body at all.</summary>
            private bool Near(float metres)
            {
                Camera cam = Utils.GetMainCamera();
                // Squared distances are compared so no square root is taken; 70 m becomes 4900.
                return cam != null && (cam.transform.position - transform.position).sqrMagnitude < metres * metres;
            }

            /// <summary>Lays each area-of-effect mod's ring on the ground around the monster, and takes them up the moment it dies.</summary>
            private void Rings()
            {
                // Most monsters carry none of these.
                if ((worn & (RarityMods.Mod.Warcaller | RarityMods.Mod.Windcaller | RarityMods.Mod.Bloodcaller | RarityMods.Mod.Stonecaller)) == 0 || !Near(70f)) return;
                // Rings are also skipped when aura radii are switched off or while the monster is
                // cloaked.
                if (!ShowAuraRadius || Cloaked.Contains(me)) return;

                Vector3 at = transform.position;
                // Each mod adds its own offset to ringId, so all four rings can be shown at once
                // without replacing one another.
                if ((worn & RarityMods.Mod.Warcaller) != 0) AuraFx.Ring(ringId, at, ModifierTuning.WarReach.Value, new Color(1f, .32f, .2f), ModGlow.Of(at, GlowKind.Effect, ModifierTuning.WarReach.Value, .25f));
                if ((worn & RarityMods.Mod.Windcaller) != 0) AuraFx.Ring(ringId + 1, at, ModifierTuning.WindReach.Value, new Color(.4f, 1f, .8f), ModGlow.Of(at, GlowKind.Effect, ModifierTuning.WindReach.Value, .25f));
                if ((worn & RarityMods.Mod.Bloodcaller) != 0) AuraFx.Ring(ringId + 2, at, ModifierTuning.BloodReach.Value, new Color(.86f, .1f, .34f), ModGlow.Of(at, GlowKind.Effect, ModifierTuning.BloodReach.Value, .25f));
                if ((worn & RarityMods.Mod.Stonecaller) != 0) AuraFx.Ring(ringId + 3, at, ModifierTuning.StoneReach.Value, new Color(.84f, .68f, .42f), ModGlow.Of(at, GlowKind.Effect, ModifierTuning.StoneReach.Value, .25f));
            }

            /// <summary>What this monster is currently warding.</summary>
            internal List<Character> Warded { get { return warded; } }

            /// <summary>Lays the ward bubble over each monster this one is shielding, and takes it off one that is no longer.</summary>
            private void Wards()
            {
                // Ward visuals show only for a Deathward monster that is within 70 m of the camera
                // and not cloaked.
                bool watching = (worn & RarityMods.Mod.Deathward) != 0 && Near(70f) && !Cloaked.Contains(me);

                if (watching)
                {
                    // The bearer seals itself first, so it wears a bubble as well as the monsters
                    // it wards.
                    Seal(me);
                    Vector3 hand = me.GetCenterPoint();
                    int cues = 0;
                    foreach (Character c in warded)
                    {
                        if (c == null || c.IsDead()) continue;
                        Seal(c);
                        // Only the first CueLand links get a drawn line. The line's id is the two
                        // instance ids combined with XOR.
                        if (cues++ < CueLand) Links.Draw(GetInstanceID() ^ c.GetInstanceID(), hand, c.GetCenterPoint(), Beige, .45f, .12f);
                    }
                }

                if (wardShells.Count == 0) return;
                gone.Clear();
                // Bubbles to remove are collected first, because a dictionary cannot be changed
                // while it is being enumerated. A shell goes when watching stops, when its owner
                // is dead, when the owner is neither this monster nor warded, or when WardLocked
                // with true fails.
                foreach (var shellRow in wardShells)
                    if (!watching || shellRow.Key == null || shellRow.Key.IsDead() ||
                        ((shellRow.Key != me && !warded.Contains(shellRow.Key)) || !WardLocked(shellRow.Key, true))) gone.Add(shellRow.Key);
                foreach (Character c in gone) { Bubble b; if (wardShells.TryGetValue(c, out b) && b != null) b.Retire(); wardShells.Remove(c); }
            }

            /// <summary>Puts the lit sphere round one warded monster, once.</summary>
            private void Seal(Character c)
            {
                // A character already in wardShells is skipped, so each one gets a single bubble.
                // Adding one needs WardLocked with false, while removal tests it with true.
                if (wardShells.ContainsKey(c) || !WardLocked(c, false)) return;
                // The size is the larger of 1.25 times the height and 3 times the radius, held
                // between 1.4 and 12. A monster 2 high with radius 0.5 gets 2.5.
                Bubble shell = Bubble.Put(c, Tone.Ward, Mathf.Clamp(Mathf.Max(c.GetHeight() * 1.25f, c.GetRadius() * 3f), 1.4f, 12f));
                if (shell != null) wardShells[c] = shell;
            }

            /// <summary>Eases the body into and out of the haze, and lays the thing that is still there.</summary>
            private void Cloak(bool want)
            {
                // Moves the cloak value by one unit per 0.45 s, so a full fade in or out takes
                // about 0.45 s.
                cloak = Mathf.MoveTowards(cloak, want ? 1f : 0f, Time.deltaTime / 0.45f);
                // At zero everything is restored once. When nothing is left to undo, the method
                // just returns.
                if (cloak <= 0f) { if (ghost.Count > 0 || bodyOff) Uncloak(); return; }
                // If no ghost could be built, the method returns and tries again on the next call.
                if (ghost.Count == 0 && !BuildGhost()) return;

                // The body goes off once the shape behind it has eaten far enough in.
                bool bodyGone = cloak >= 0.55f;
                if (bodyGone != bodyOff)
                {
                    bodyOff = bodyGone;
                    // The body's renderers are switched off rather than disabled, so their objects
                    // and components keep running.
                    foreach (Renderer r in body) if (r != null) r.forceRenderingOff = bodyGone;
                    KeepAnimating(bodyGone);
                    // Cloaked is the shared set that the HUD patch, Rings and Wards read.
                    if (bodyGone) Cloaked.Add(me); else Cloaked.Remove(me);
                }

                // The sine rises from 0 to a peak at cloak 0.5 and falls back to 0, so the glow is
                // brightest mid-fade. At 0.5, the core is 0.262 times place.
                float lit = Mathf.Sin(cloak * Mathf.PI), place = ModGlow.Of(me.GetCenterPoint(), GlowKind.Area, 1f, 0f);
                ghostBlock.SetFloat("_Core", (.012f + .25f * lit) * place);
                ghostBlock.SetFloat("_RimGlow", (.12f + 1.1f * lit) * place);
                foreach (Renderer r in ghost) if (r != null) r.SetPropertyBlock(ghostBlock);
            }

            /// <summary>
            /// Builds a ghost copy of each body mesh that uses the ghost material. It returns false
            /// when the material is missing or no mesh was found.
            /// </summary>
            private bool BuildGhost()
            {
                Material m = GhostMaterial();
                if (m == null) return false;
                if (ghostBlock == null) ghostBlock = new MaterialPropertyBlock();

                body.Clear();
                foreach (Renderer r in me.GetComponentsInChildren<Renderer>(true))
                {
                    // The mod's own bubble objects are left out, so they are neither hidden nor
                    // copied.
                    if (r == null || r.gameObject.name.StartsWith("PT_RarityBubble", StringComparison.Ordinal)) continue;
                    body.Add(r);
                    // Other PT_Rarity objects are hidden with the body, but they get no ghost
                    // copy.
                    if (r.gameObject.name.StartsWith("PT_Rarity", StringComparison.Ordinal)) continue;
                    SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
                    MeshFilter filter = skin == null ? r.GetComponent<MeshFilter>() : null;
                    Mesh mesh = skin != null ? skin.sharedMesh : filter != null ? filter.sharedMesh : null;
                    if (mesh == null) continue;

                    // The geometry sits where the body's renderer sits, under the same parent,
                    // so the shape covers it with no tracking of its own.
                    GameObject shape = new GameObject("PT_RarityBubbleGhost");
                    shape.transform.SetParent(r.transform.parent, false);
                    shape.transform.localPosition = r.transform.localPosition;
                    shape.transform.localRotation = r.transform.localRotation;
                    shape.transform.localScale = r.transform.localScale;
                    shape.layer = r.gameObject.layer;

                    Renderer copy;
                    if (skin != null)
                    {
                        SkinnedMeshRenderer s = shape.AddComponent<SkinnedMeshRenderer>();
                        s.sharedMesh = mesh;
                        // The copy shares the original's bones and root, so it moves with the
                        // animated skeleton.
                        s.bones = skin.bones;
                        s.rootBone = skin.rootBone;
                        s.localBounds = skin.localBounds;
                        copy = s;
                    }
                    else
                    {
                        shape.AddComponent<MeshFilter>().sharedMesh = mesh;
                        copy = shape.AddComponent<MeshRenderer>();
                    }

                    // Every material slot of the original is filled with the ghost material, with
                    // at least one slot.
                    Material[] mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                    for (int s = 0; s < mats.Length; ++s) mats[s] = m;
                    copy.sharedMaterials = mats;
                    copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    copy.receiveShadows = false;
                    ghost.Add(copy);
                }
                // An empty result leaves ghost empty, which makes Cloak try again.
                return ghost.Count > 0;
            }

            /// <summary>So a body held off the screen still animates.</summary>
            private void KeepAnimating(bool hidden)
            {
                // Unity animators can stop updating when their renderers are not seen. While the
                // body is hidden, each one is set to always animate, and the mode it had is saved.
                if (hidden)
                {
                    // A second call while hidden returns early. Otherwise it would save
                    // AlwaysAnimate in place of the true original modes.
                    if (culling.Count > 0) return;
                    foreach (Animator a in me.GetComponentsInChildren<Animator>(true))
                        if (a != null) { culling.Add(new KeyValuePair<Animator, AnimatorCullingMode>(a, a.cullingMode)); a.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
                }
                else
                {
                    foreach (KeyValuePair<Animator, AnimatorCullingMode> a in culling)
                        if (a.Key != null) a.Key.cullingMode = a.Value;
                    culling.Clear();
                }
            }

            /// <summary>
            /// Undoes every part of the cloak: animator culling, body rendering, ghost objects,
            /// flags and the monster's entry in Cloaked.
            /// </summary>
            private void Uncloak()
            {
                KeepAnimating(false);
                foreach (Renderer r in body) if (r != null) r.forceRenderingOff = false;
                foreach (Renderer r in ghost) if (r != null) Destroy(r.gameObject);
                body.Clear(); ghost.Clear();
                bodyOff = false;
                cloak = 0f;
                if (me != null) Cloaked.Remove(me);
            }

            /// <summary>
            /// Retires every shell and bubble and forgets all links and cloak state, then tells
            /// Packs the monster is gone.
            /// </summary>
            private void ClearSight()
            {
                if (frostShell != null) { frostShell.Retire(); frostShell = null; }
                if (magmaShell != null) { magmaShell.Retire(); magmaShell = null; }
                foreach (Bubble b in wardShells.Values)
                    if (b != null) b.Retire();
                wardShells.Clear(); warded.Clear(); wardSightLost.Clear();
                Uncloak();
                RarityMods4.Packs.Gone(me);
            }

            /// <summary>Lets a monster that eats souls grow one notch per victim.</summary>
            private void Grow()
            {
                if ((worn & RarityMods.Mod.SoulEater) == 0) return;
                // For example, with 3 eaten and a growth of 0.1, the scale is 1.3. Going from 1.2
                // to 1.3 multiplies the current scale by 1.3/1.2, so other scaling underneath is
                // kept.
                float scale = 1f + Eaten(me) * ModifierTuning.SoulGrowth.Value;
                if (Mathf.Approximately(scale, grown)) return;

                transform.localScale *= scale / grown;
                grown = scale;
            }

            /// <summary>Brings a Totemic monster that strays from its totems back to their ground.</summary>
            private void Leash()
            {
                // Uses Returning as the record of monsters on their way back. It is removed when
                // there is no totem ground.
                Vector3 ground;
                float range;
                if (!TotemGround(me, out ground, out range))
                {
                    Returning.Remove(me);
                    return;
                }

                float by = Utils.DistanceXZ(me.transform.position, ground);
                bool onWay = Returning.ContainsKey(me);
                // A monster that is not returning is left alone inside the range. One that is
                // returning must get back within range minus half of TotemStray before it counts
                // as home.
                if (!onWay && by <= range) return;
                if (onWay && by <= range - ModifierTuning.TotemStray.Value * .5f)
                {
                    Returning.Remove(me);
                    return;
                }

                Vector3 spot;
                if (!onWay)
                {
                    strayedAt = Time.time;
                    // On the first stray, the time is noted and destroyed entries are pruned. A
                    // copy of the keys is iterated, because the dictionary is changed in the loop.
                    foreach (Character c in new List<Character>(Returning.Keys)) if (c == null) Returning.Remove(c);
                }
                Returning[me] = ground;
                // Nothing moves until 8 s after the stray began, or while the monster is already
                // back inside the range.
                if (Time.time - strayedAt < 8f || by <= range) return;

                // The monster is placed halfway out from the ground toward where it stands, on the
                // solid height there, or at its current height if none is found.
                spot = ground + (me.transform.position - ground).normalized * (range * .5f);
                ZoneSystem zones = ZoneSystem.instance;
                float height;
                if (zones != null && zones.GetSolidHeight(spot, out height, 1000))
                    spot.y = height + .15f;
                else
                    spot.y = me.transform.position.y;
                me.transform.position = spot;

                // The timer restarts, so the next move comes at least 8 s later.
                strayedAt = Time.time;
            }

            /// <summary>Raises totems when a target is in reach, with a wait after each
            /// try, and drops the shield once the totems are gone.</summary>
            private void Totems(ZDO zdo, Character target)
            {
                // While the shield flag is set, the monster is leashed as long as its totems
                // stand. When none are left, the shield drops, the totem wait restarts and a cue
                // plays.
                if (zdo.GetBool(ShieldKey))
                {
                    shielded = true;
                    if (TotemsOf(me) > 0) { Leash(); return; }
                    zdo.Set(ShieldKey, false);
                    shielded = false;
                    Returning.Remove(me);
                    nextTotem = Time.time + Cd(me, ModifierTuning.TotemEvery.Value);
                    RarityMods2.Visual.Cue(CueShellDown, me.GetCenterPoint(), Mathf.Max(1.4f, BodyRadius()),
                               .7f, RarityMods2.Element.Physical);
                    return;
                }
                // A new try needs a target within TotemCalls and the wait to have passed. Tamed
                // monsters never raise totems.
                if (target == null || Time.time < nextTotem) return;
                if (Vector3.Distance(transform.position, target.transform.position) > ModifierTuning.TotemCalls.Value) return;

                if (me.IsTamed())
                    return;

                // If fewer than two totems rise, any this monster did raise are destroyed, matched
                // by its ZDOID, and it waits 6 s. A copy of Totem.All is iterated.
                if (RaiseTotems(me) < 2) { nextTotem = Time.time + 6f; foreach (var t in Totem.All.ToArray()) if (t != null && t.Of == me.GetZDOID()) ZNetScene.instance.Destroy(t.gameObject); return; }
                zdo.Set(ShieldKey, true);
            }

            internal void PacksStill(float seconds)
            {
                // A positive time starts a cast. Otherwise a cast under way ends now.
                if (seconds > 0f) Cast(seconds);
                else if (castUntil > 0f) castUntil = Time.time;
            }

            internal string PullSaid = "", HoleSaid = "", LeapSaid = "", RootSaid = "";
        }

        /// <summary>Holds a monster that is kept still from running its AI.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class MonsterAI_UpdateAI_Still
        {
            /// <summary>
            /// For a monster in Still, it stops movement and returns false, so the original
            /// UpdateAI is skipped and reports true.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                if (Still.Count == 0 || !Still.Contains(__instance.m_character)) return true;
                __instance.StopMoving();
                __result = true;
                return false;
            }
        }

        /// <summary>A hit landed on a monster whose own mod shrugs some of it off.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Struck
        {
            /// <summary>
            /// The higher priority runs this before the prefix of priority 50 below. A shielded hit
            /// is zeroed before any attacker multiplier is applied to it, and a multiplied zero
            /// stays zero.
            /// </summary>
            [HarmonyPriority(150)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // This is the one every blow here crosses, and it is dealt for every monster taken
                // on: picking out the owned ones before anything is looked at is what keeps that
                // cheap, since most of them carry no mod at all.
                if (__instance == null || hit == null || __instance is Player || IncomingHit.Avoided || !RarityMods2.Owner(__instance)) return;

                RarityMods.Mod worn = RarityMods.On(__instance);
                // A monster under Totemic and still shielded takes nothing through.
                if ((worn & RarityMods.Mod.Totemic) != 0 && __instance.m_nview.GetZDO().GetBool(ShieldKey))
                {
                    // Damage, push, stagger and status effect are all cleared, so the hit carries
                    // nothing.
                    hit.m_damage = default;
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    hit.m_statusEffectHash = 0;
                    // nextShellHit is shared by all monsters, so the shell-hit cue plays at most
                    // every 0.25 s.
                    if (Time.time >= nextShellHit)
                    {
                        nextShellHit = Time.time + .25f;
                        RarityMods2.Visual.Cue(CueShellHit, hit.m_point, .6f, .3f, RarityMods2.Element.Physical);
                    }
                    return;
                }

                if ((worn & RarityMods.Mod.Magmatic) != 0) Presence.Of(__instance)?.Swallow(hit);

                // A share below 1 scales every damage type by it. A share of 1 or more is left
                // alone.
                float share = TakenShare(__instance);
                if (share < 1f) hit.m_damage.Modify(share);
            }
        }

        /// <summary>A hit dealt by a modded monster, before its damage is worked out.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Blow
        {
            /// <summary>
            /// Everything below multiplies in turn. A Root minion's hit that also crits, for
            /// example, gets RootDamage times the crit multiplier.
            /// </summary>
            [HarmonyPriority(50)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Same reasoning as the hit taken above: the common case is a monster with nothing
                // of ours on it, decided before anything else is looked at.
                if (__instance == null || hit == null || IncomingHit.Avoided || !RarityMods2.Owner(__instance)) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker is Player) return;

                if (IsMinion(attacker))
                    hit.m_damage.Modify(IsRoot(attacker) ? ModifierTuning.RootDamage.Value : ModifierTuning.LeadMinionDamage.Value);

                if (IsMinion(attacker)) RarityMods4.Packs.RootBlow(hit, attacker);

                RarityMods.Mod worn = RarityMods.On(attacker);

                // A hit landed by a might carrier hits harder.
                float striking = Might(attacker);
                if (striking > 1f) hit.m_damage.Modify(striking);

                if ((worn & RarityMods.Mod.Backstabber) != 0 && (FromBehind(__instance, hit, attacker) || RarityMods4.Moves.OutOfUnseen(attacker)))
                {
                    hit.m_damage.Modify(ModifierTuning.BackstabBlow.Value);
                    RarityMods2.Visual.Cue(CueStab, hit.m_point, .6f, .4f, RarityMods2.Element.Physical);
                }

                float chance = (worn & RarityMods.Mod.Critical) != 0 ? ModifierTuning.CritChance.Value : 0f;
                float multiplier = ModifierTuning.CritBlow.Value;
                // CritAura may raise the chance and the multiplier, even for an attacker that is
                // not Critical itself.
                CritAura(attacker, ref chance, ref multiplier, (worn & RarityMods.Mod.Critical) != 0);
                if ((worn & RarityMods.Mod.Critical) != 0 && RarityFusion.Has(attacker, RarityFusion.Fuse.Executioner))
                    chance = RarityMods4.Strikes.ExecutionChance(__instance, chance);
                // The chance is clamped to 0..1 before it is compared with Random.value, so values
                // over 1 always crit.
                if (chance > 0f && UnityEngine.Random.value < Mathf.Clamp01(chance))
                { hit.m_damage.Modify(multiplier); RarityMods2.Visual.Cue(CueCrit, hit.m_point, .6f, .4f, RarityMods2.Element.Physical); }
            }
        }

        /// <summary>A monster Quickened by its mod swings more often.</summary>
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class Attack_Start_Quickened
        {
            /// <summary>
            /// For example, with an AI interval of 2 s and a QuickRate of 2, one second is taken
            /// off, so the next swing may come after about 1 s.
            /// </summary>
            private static void Postfix(Humanoid character, ItemDrop.ItemData weapon, bool __result)
            {
                if (!__result || character == null || weapon == null || character is Player) return;
                if (!RarityMods.Has(character, RarityMods.Mod.Quickened)) return;

                // Setting the last attack time back takes a share off the pause before the
                // monster's AI may swing this weapon again.
                weapon.m_lastAttackTime -= weapon.m_shared.m_aiAttackInterval * (1f - 1f / QuickRate);
            }
        }

        /// <summary>
        /// Cloaked monsters never show the enemy HUD.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        private static class EnemyHud_TestShow_Unseen
        {
            private static void Postfix(Character c, ref bool __result)
            {
                if (__result && Cloaked.Contains(c)) __result = false;
            }
        }


        /// <summary>Registers this mod's clauses with the world as it loads.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class WorldStart
        {
            /// <summary>
            /// Runs after the game has started.
            /// </summary>
            private static void Postfix()
            {
                RegisterCurses();
            }
        }

        /// <summary>Forgets the monsters still standing and cloaked, as the world is left.</summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneEnd
        {
            /// <summary>
            /// Static sets outlive a scene, so clearing them here keeps references from one world
            /// out of the next.
            /// </summary>
            private static void Postfix()
            {
                Still.Clear();
                Cloaked.Clear();
                Leaping.Clear();
                Bearers.Clear();
                Totem.All.Clear();
                kin.Clear();
                shooters.Clear();
                ForgetCursesRpc();
                Gravity.Clear();
            }
        }

        /// <summary>
        /// A dying minion keeps no last hit and leaves no attacker records on its ZDO.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_Minion
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance)
            {
                if (!IsMinion(__instance))
                    return;

                // Dropping the last hit happens before OnDeath runs, at first priority, so the
                // death is not credited to it.
                __instance.m_lastHit = null;

                if (ZNet.instance == null)
                    return;
                ZDO zdo = __instance.m_nview.GetZDO();
                // Clears the attacker count and each listed player's attacker flag on the minion's
                // ZDO.
                zdo.Set(ZDOVars.s_attackers, 0, false);
                foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
                    zdo.Set("" + ZDOVars.s_attackers + p.m_name, false);
            }
        }

        /// <summary>
        /// A minion drops nothing.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "Start")]
        private static class CharacterDrop_Start_Minion
        {
            private static bool Prefix(CharacterDrop __instance)
            {
                Character c = __instance.GetComponent<Character>();
                if (!IsMinion(c))
                    return true;
                // The drop component is destroyed and its Start is skipped, so a minion drops
                // nothing.
                UnityEngine.Object.Destroy(__instance);
                return false;
            }
        }

        /// <summary>
        /// Every minion carries the life clock that watches it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Character_Awake_Minion
        {
            private static void Postfix(Character __instance)
            {
                // Added after Character.Awake, so IsMinion is checked on a woken character.
                if (IsMinion(__instance))
                    __instance.gameObject.AddComponent<MinionLife>();
            }
        }

        /// <summary>
        /// A minion's hover name is tagged as a minion.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class Character_GetHoverName_Minion
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                // The tag text comes from L.Id, which is given "Minion" as its fallback.
                if (IsMinion(__instance))
                    __result = __result + " (" + L.Id("mod.tag.minion", "Minion") + ")";
            }
        }

        /// <summary>What watches a minion. A Root loses its timed destruction and is made larger.</summary>
        private sealed partial class MinionLife : MonoBehaviour
        {
            private Character me;

            private void Awake()
            {
                me = GetComponent<Character>();
                if (!IsRoot(me)) return;

                // CancelInvoke stops the pending invokes on the timed destruction component, so a
                // Root is not destroyed by it.
                GetComponent<CharacterTimedDestruction>()?.CancelInvoke();
                base.transform.localScale *= ModifierTuning.RootSize.Value;
            }
        }
    }
}
