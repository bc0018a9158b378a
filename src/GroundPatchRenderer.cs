using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    // The floor patch: one pooled component renders a patch's look.
    //
    // SCALING. The mesh is a grid: vertices every ~0.45m, each stamped with the surface height in place (read once up
    // front, not per frame), so the look covers the whole footprint.
    //
    // DRESS. Past a viewer distance the particle feeds ease out; the queue cap is a backstop, not the budget.
    //
    // FADE. A patch that has ended fades its look away; the particle feeds stop first, and the leftover particles
    // finish on their own before the renderer goes back to the pool.
    public sealed class GroundPatchRenderer : MonoBehaviour
    {
        public static IReadOnlyList<GroundPatchRenderer> Living => living;

        public GroundPatch Patch => patch;
        public Mesh       Mesh  => mesh;
        public float ShownRadius => shownRadius;
        public int Triangles => tris.Count / 3;
        public int Layers    => typeCount;
        public int Particles
        {
            get
            {
                var n = 0;
                for (var i = 0; i < ems.Count; i++) if (ems[i].Ps != null) n += ems[i].Ps.particleCount;
                return n;
            }
        }
        public int Emitters => ems.Count;
        public int Crystals => shardCount;

        // The first instant a patch is seen: its opening flourish and sound, once.
        public static void Onset(GroundPatch g)
        {
            if (g == null || g.LayerCount == 0) return;
            var look = GroundLooks.Of(g.Dominant);
            WaveFx.Play(look.Onset, g.transform.position + Vector3.up * 0.2f, Vector3.up,
                Mathf.Clamp(g.Radius * 0.35f, 0.4f, 1.4f));
        }

        public static GroundPatchRenderer Take(GroundPatch g)
        {
            if (g == null || Env.Headless) return null;
            if (GroundLooks.MaterialFor(g.Dominant) == null) return null;
            GroundPatchRenderer r = null;
            while (spare.Count > 0 && r == null) r = spare.Pop();
            if (r == null)
            {
                var go = new GameObject("PT_GroundLook");
                DontDestroyOnLoad(go);
                r = go.AddComponent<GroundPatchRenderer>();
                r.mesh = new Mesh { name = "PT_GroundLook" };
                r.mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = r.mesh;
                r.skin = go.AddComponent<MeshRenderer>();
                r.skin.shadowCastingMode = ShadowCastingMode.Off;
                r.skin.receiveShadows = false;
                r.skin.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.skin.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                var sr = new GameObject("PT_GroundShards");
                DontDestroyOnLoad(sr);
                r.shardRoot = sr.transform;
            }
            // Property ids and the single property block are shared by every renderer and made on
            // the first Take only; Paint clears and refills the block per material slot.
            if (block == null)
            {
                block = new MaterialPropertyBlock();
                idOpacity = Shader.PropertyToID("_Opacity");
                idSeed = Shader.PropertyToID("_Seed");
                idPull = Shader.PropertyToID("_DepthPull");
                idColor = Shader.PropertyToID("_Color");
                idReveal = Shader.PropertyToID("_Reveal");
                idPart = Shader.PropertyToID("_Part");
                idRim = Shader.PropertyToID("_Rim");
            }
            GroundFx.Wake();
            r.patch = g;
            r.type = g.Dominant;
            r.tone = GroundLooks.Of(r.type).Tone;
            r.born = g.Born;
            r.end = g.End;
            // Hashes the patch's sequence, impact and owner into a per-patch shader seed below 97,
            // so two patches of the same type don't share one pattern. The 9973 modulus keeps the
            // product before the golden-ratio step small enough for float precision.
            r.seed = Mathf.Abs((int)((g.Seq * 7919L + g.Impact * 104729L + g.Owner % 100003L) % 9973L)) * 0.6180339f % 97f;
            r.nextAccent = Time.time + UnityEngine.Random.Range(0.6f, 1.6f);
            r.nextArc = Time.time + UnityEngine.Random.Range(0.1f, 0.4f);
            r.nextPop = Time.time + UnityEngine.Random.Range(0.5f, 2f);
            r.shownRadius = g.Radius;
            r.skin.enabled = true;
            r.gameObject.SetActive(true);
            r.shardRoot.gameObject.SetActive(true);
            // Drape comes before the shard layout, which samples the height grid that Drape
            // stamps.
            r.Drape(g.transform.position, g.Radius);
            // Forces Layout below to run in full; -1 never equals a real mask, so LateUpdate also
            // sees a change until Layout stores the patch's own.
            r.typeMask = -1;
            // Layout must run before LayoutShards and Paint: both read types, shares and typeCount
            // that it fills.
            r.Layout();
            r.LayoutShards();
            living.Add(r);
            r.Paint();
            return r;
        }

        public void Release()
        {
            // Only the first call stamps the time; a second Release keeps the fade running from
            // where it began rather than restarting it.
            if (released < 0) released = Time.time;
            patch = null;   // from here the look runs its own course: the drain, then Return
        }

        void Return()
        {
            // Every emitter's system goes back to GroundFx and its holder to the local spare
            // stack, so the next Take of this renderer starts with no emitters.
            living.Remove(this);
            for (var i = 0; i < ems.Count; i++)
            {
                GroundFx.Give(ems[i].Spec, ems[i].Ps);
                ems[i].Ps = null;
                ems[i].Spec = null;
                emSpare.Push(ems[i]);
            }
            ems.Clear();
            for (var i = 0; i < shardPool.Count; i++) shardPool[i].gameObject.SetActive(false);
            shardCount = 0;
            patch = null;
            // Both markers back to -1, the "not yet" value that LateUpdate and Paint test with < 0
            // and >= 0.
            released = -1; drainFrom = -1;
            LightLevel = 0; LoopLevel = 0; LoopNames = null;
            gameObject.SetActive(false);
            shardRoot.gameObject.SetActive(false);
            // Pushed only after deactivation; Take turns the object and shard root back on.
            spare.Push(this);
        }

        void OnDestroy()
        {
            living.Remove(this);
            if (mesh != null) Destroy(mesh);
            for (var i = 0; i < ems.Count; i++)
                if (ems[i].Ps != null) Destroy(ems[i].Ps.gameObject);
            if (shardRoot != null) Destroy(shardRoot.gameObject);
        }

        // The grid. float.NaN where there is no ground.
        void Drape(Vector3 at, float radius)
        {
            var surf = GroundSurface.At(at);
            var root = new Vector3(at.x, surf.Reference, at.z);
            transform.SetPositionAndRotation(root, Quaternion.identity);
            transform.localScale = Vector3.one;
            drapedRadius = radius;
            // The shader's depth pull: deeper on mountain and deep-north ground, shallow everywhere else.
            var world = WorldGenerator.instance;
            var biome = world != null ? world.GetBiome(root.x, root.z, 0.02f, false) : Heightmap.Biome.Meadows;
            pull = biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth
                ? 0.4f : 0.03f;
            var extent = radius * 2f;
            // Cell count per side is held to 8..36 so small patches still drape smoothly and large
            // ones stay bounded. Example: radius 3 gives extent 6, 6 / 0.45 rounds up to 14 cells,
            // 225 vertices.
            var n = Mathf.Clamp(Mathf.CeilToInt(extent / Cell), 8, 36);
            var count = (n + 1) * (n + 1);
            // Arrays are reused while the vertex count stays the same, so a redrape at a similar
            // size allocates nothing.
            if (verts == null || verts.Length != count) { verts = new Vector3[count]; uvs = new Vector2[count]; heights = new float[count]; }
            var step = extent / n;
            gridN = n; gridStep = step;
            for (var j = 0; j <= n; j++)
            for (var i = 0; i <= n; i++)
            {
                var k = j * (n + 1) + i;
                var lx = -radius + i * step;
                var lz = -radius + j * step;
                var h = surf.Height(root + new Vector3(lx, 0, lz));
                // Heights are kept relative to the root and without Lift, so HeightAtWorld adds
                // transform.position.y back and matches the ground itself.
                heights[k] = float.IsNaN(h) ? float.NaN : h - root.y;
                verts[k] = new Vector3(lx, float.IsNaN(h) ? float.NaN : h - root.y + Lift, lz);
                uvs[k] = new Vector2(i / (float)n, j / (float)n);
            }
            // A triangle whose corners differ in height by more than this is dropped, so the mesh
            // does not stretch over cliffs. Example: step 0.45 allows 0.965m.
            var maxR = step * 1.7f + 0.2f;
            // Squared keep radius: cells whose centre lies more than a step and a half past the
            // circle are skipped, so the mesh stays round, not square.
            var keep = (radius + step * 1.5f) * (radius + step * 1.5f);
            tris.Clear();
            for (var j = 0; j < n; j++)
            for (var i = 0; i < n; i++)
            {
                var a = j * (n + 1) + i;
                var b = a + 1;
                var d = a + n + 1;
                var e = d + 1;
                var cx = -radius + (i + 0.5f) * step;
                var cz = -radius + (j + 0.5f) * step;
                if (cx * cx + cz * cz > keep) continue;
                // Each cell splits into two triangles, each tested on its own, so a cliff or gap
                // costs half a cell at most.
                Tri(a, d, b, maxR);
                Tri(b, d, e, maxR);
            }
            // Nothing may hand the mesh an invalid vertex, not even one that no triangle uses.
            for (var k = 0; k < verts.Length; k++) if (float.IsNaN(verts[k].y)) verts[k].y = 0f;
            mesh.Clear();
            mesh.vertices = verts;
            mesh.uv = uvs;
            // Not SetTriangles(tris.ToArray(), 0): the list overload needs no fresh array on every redrape.
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        void Tri(int a, int b, int c, float spread)
        {
            float ha = verts[a].y, hb = verts[b].y, hc = verts[c].y;
            // A NaN corner means no ground there, so the triangle is left out rather than drawn
            // across the hole.
            if (float.IsNaN(ha) || float.IsNaN(hb) || float.IsNaN(hc)) return;
            if (Mathf.Max(ha, Mathf.Max(hb, hc)) - Mathf.Min(ha, Mathf.Min(hb, hc)) > spread) return;
            tris.Add(a); tris.Add(b); tris.Add(c);
        }

        // Bilinear read of the grid, so feeds between vertices match the mesh.
        float HeightAtWorld(Vector2 off)
        {
            if (heights == null || gridN <= 0) return float.NaN;
            var fx = (off.x + drapedRadius) / gridStep;
            var fz = (off.y + drapedRadius) / gridStep;
            // Outside the grid there is nothing to read; callers treat NaN as "don't place here".
            if (fx < 0 || fz < 0 || fx >= gridN || fz >= gridN) return float.NaN;
            var x = (int)fx; var z = (int)fz;
            var tx = fx - x; var tz = fz - z;
            // Index of the cell's lower-left vertex; the grid rows are gridN + 1 wide, so the
            // other corners lie at +1, +gridN+1 and +gridN+2.
            var row = z * (gridN + 1) + x;
            float h00 = heights[row], h10 = heights[row + 1];
            float h01 = heights[row + gridN + 1], h11 = heights[row + gridN + 2];
            if (float.IsNaN(h00) || float.IsNaN(h10) || float.IsNaN(h01) || float.IsNaN(h11)) return float.NaN;
            return transform.position.y + Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
        }

        void LateUpdate()
        {
            // Refresh is only called while the patch is set and valid; once Release clears the
            // patch this branch never runs again.
            if (patch != null && patch.Valid && patch.Refresh())
            {
                end = patch.End;
                var r = patch.Radius;
                // The look grows into its new size rather than jumping to it.
                shownRadius = Mathf.Lerp(shownRadius, r, 1f - Mathf.Exp(-10f * Time.deltaTime));
                // Growth re-stamps the grid with fresh heights and rebuilds it.
                if (Mathf.Abs(r - drapedRadius) > Mathf.Max(0.25f, drapedRadius * 0.15f)) Drape(patch.transform.position, r);
                if (patch.TypeMask != typeMask) Layout();
            }
            else if (patch != null && released < 0) Release();   // the area cleared outside OnRelease

            // The drain starts the first frame the patch can't be painted any more.
            if (drainFrom < 0 && !Paint())
            {
                drainFrom = Time.time;
                // Mesh, light, hum and shards go off at once; only leftover particles remain for
                // the drain.
                skin.enabled = false;
                LightLevel = 0;
                LoopLevel = 0;
                for (var i = 0; i < shardCount; i++) shardPool[i].gameObject.SetActive(false);
            }
            if (drainFrom >= 0)
            {
                // Particles left are lifetimes only, so they finish on their own; Return happens then, and a cap keeps
                // a lingering one from holding the object past anything sensible.
                if (Particles == 0 || Time.time - drainFrom > Drain) Return();
                return;
            }

            var cam = GameCamera.instance;
            var dist = cam != null ? Vector3.Distance(cam.transform.position, transform.position) : 0f;
            Feed(dist);
            Shards(dist);
            Arcs(dist);
            Pops(dist);
            // The accents are a fallback: they fire only for looks that carry no particle emitter.
            if (ems.Count == 0) Accent();
        }

        bool Paint()   // false once the look has faded out and can start leaving the ground
        {
            var now = GroundEffects.Now;
            // Age and time left use the game clock, so pausing the game holds the fade; the
            // release fade uses Time.time.
            var age = (float)(now - born);
            var left = (float)(end - now);
            // Example: 0.1s after birth opacity is 0.4, full at 0.25s.
            opacity = Mathf.Clamp01(age / FadeIn);
            // 'reveal' drives the emerging front of the patch in the shader.
            var reveal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / Spread));
            float intensity = 1f;
            if (left < PullIn)
            {
                // Over the last PullIn seconds opacity falls to 0 and intensity to 0.85, which
                // shrinks the drawn scale by up to 15%.
                var out_ = Mathf.Clamp01(1f - left / PullIn);
                opacity *= 1f - out_;
                intensity = 1f - 0.15f * out_;
            }
            if (released >= 0)
            {
                var rel = Mathf.Clamp01((Time.time - released) / PullIn);
                opacity *= 1f - rel;
                intensity *= 1f - 0.15f * rel;
                // Once the release fade reaches zero, Paint reports the look gone and LateUpdate
                // starts the drain.
                if (rel >= 1f) return false;
            }
            // The end timer is a drain of last resort only.
            if (left < -0.2f && released < 0) return false;
            // The mesh stays at its draped size and is scaled to the shown radius; intensity
            // shrinks it while fading out.
            var s = drapedRadius > 0.01f ? shownRadius / drapedRadius * intensity : intensity;
            transform.localScale = new Vector3(s, 1, s);
            var fog = GroundLooks.Surface == null && GroundTelegraph.Shared == null;
            var remainingBand = -1f;
            float used = 0f;
            for (var i = 0; i < typeCount; i++)
            {
                used += shares[i];
                // The last layer is a clean full-radius base; the others live in bands inside it.
                var band = i == typeCount - 1
                    ? 2f
                    : 0.15f + 0.7f * used;
                block.Clear();
                block.SetFloat(idOpacity, opacity);
                block.SetFloat(idSeed, seed);
                block.SetFloat(idPull, pull);
                block.SetFloat(idReveal, reveal);
                block.SetFloat(idRim, i == 0 ? GroundLooks.Of(types[i]).Rim : 0f);
                // Each layer gets the ring from the previous layer's edge to its own; a single
                // layer covers everything.
                block.SetVector(idPart, typeCount > 1
                    ? new Vector4(remainingBand, band, 0f, 0f)
                    : new Vector4(-1f, 2f, 0f, 0f));
                if (fog)
                {
                    var t = GroundLooks.Of(types[i]).Tone;
                    t.a = Spread * opacity;
                    block.SetColor(idColor, t);
                }
                skin.SetPropertyBlock(block, i);
                // This band becomes the inner edge of the next layer.
                remainingBand = band;
            }
            flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 6f);
            // Blends the leading light's share 40% toward full, so a minor light type is still
            // seen. Example: share 0.2 gives 0.52 of opacity.
            LightLevel = lightType >= 0 ? opacity * Mathf.Lerp(lightShare, 1f, 0.4f) : 0f;
            // The look's own sound, while the look is on.
            LoopLevel = LoopNames != null ? opacity : 0f;
            return true;
        }

        void Feed(float dist)
        {
            if (ems.Count == 0) return;
            var rad = drapedRadius * transform.localScale.x;
            var area = Mathf.PI * rad * rad;
            // The feed eases out between the near and far range rather than hitting zero at a line.
            var dFeed = dist < 20f ? 1f : Mathf.Lerp(1f, 0.25f, (dist - 20f) / 25f);
            var lookFade = Mathf.Clamp01(opacity) * (released >= 0 ? 0f : 1f);
            var dt = Mathf.Min(Time.deltaTime, 0.1f);   // a slow frame mustn't dump a second's worth
            // Every emitter feeds from the one circle, weighted by its share. An emitter whose prefab did not
            // resolve just catches nothing.
            for (var i = 0; i < ems.Count; i++)
            {
                var em = ems[i];
                var spec = em.Spec;
                // Past the spec's range or while fading out the accumulator resets, so returning
                // doesn't burst a backlog.
                if (dist > spec.Far || lookFade <= 0f) { em.Acc = 0; continue; }
                if (em.Ps == null)
                {
                    em.Ps = GroundFx.Take(spec);
                    if (em.Ps == null) continue;
                }
                // Fractional particles carry over in Acc, so low rates still emit over a few
                // frames.
                em.Acc += spec.Rate * area * em.Share * dFeed * lookFade * dt;
                var n = (int)em.Acc;
                if (n <= 0) continue;
                em.Acc -= n;
                var cap = Mathf.Max(2f, spec.Cap * em.Share * Mathf.Clamp(area / 14f, 0.3f, 1f) * (0.5f + 0.5f * dFeed));
                // No more than 6 per frame and none past the cap; if the system is already over
                // the cap n goes negative and nothing is emitted.
                n = Mathf.Min(n, Mathf.Min(6, (int)cap - em.Ps.particleCount));
                for (var k = 0; k < n; k++)
                {
                    var u = UnityEngine.Random.value;
                    // Edge 0 gives uniform spread over the disk (square root of u); edge 1 packs
                    // particles into the outer quarter of the radius.
                    var rr = Mathf.Lerp(Mathf.Sqrt(u), 0.75f + 0.25f * u, spec.Edge) * rad * 0.93f;
                    var a = UnityEngine.Random.value * Mathf.PI * 2f;
                    var off = new Vector2(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr);
                    var gy = HeightAtWorld(off);
                    if (float.IsNaN(gy)) continue;
                    var at = new Vector3(transform.position.x + off.x, gy + spec.Lift, transform.position.z + off.y);
                    GroundFx.Emit(em.Ps, spec, at, lookFade);
                }
            }
        }

        void Shards(float dist)
        {
            if (shardCount == 0) return;
            // Hidden past 70m and outside the shown radius.
            var want = dist < 70f;
            var age = (float)(GroundEffects.Now - born);
            var dt = Time.deltaTime;
            var clear = shownRadius * 0.93f;
            for (var i = 0; i < shardCount; i++)
            {
                var t = shardPool[i];
                // A shard grows in over 0.35s after its own delay, scaled by opacity, and shrinks
                // back when out of range or past the shown radius.
                var target = want && shardOff[i].magnitude < clear
                    ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - shardDelay[i]) / 0.35f)) * opacity : 0f;
                // Showing moves at most 4 per second, so a shard takes about a quarter second to
                // grow or vanish.
                shardShow[i] = Mathf.MoveTowards(shardShow[i], target, dt * 4f);
                var show = shardShow[i] > 0.01f;
                if (t.gameObject.activeSelf != show) t.gameObject.SetActive(show);
                if (show) t.localScale = shardScale[i] * shardShow[i];
            }
        }

        void Arcs(float dist)
        {
            if (Time.time < nextArc) return;
            // The first standing type whose look has arcs.
            int type = -1;
            for (int i = 0; i < typeCount; i++) if (GroundLooks.Of(types[i]).Arcs) { type = i; break; }
            // No type has arcs: the timer is parked so this search is not repeated until Layout
            // resets nextArc.
            if (type < 0) { nextArc = float.MaxValue; return; }
            var r = shownRadius;
            var area = Mathf.PI * r * r;
            var share = typeCount > 1 ? Mathf.Lerp(shares[type], 1f, 0.25f) : 1f;
            // Bigger patches and larger arc shares arc more often: from 0.5s down to 0.13s by 30
            // m², divided by share, jittered ±40%.
            nextArc = Time.time + Mathf.Lerp(0.5f, 0.13f, Mathf.Clamp01(area / 30f)) / share
                * UnityEngine.Random.Range(0.6f, 1.4f);
            // The timer is advanced before this test, so a distant or fading patch keeps its
            // rhythm instead of bursting when back in view.
            if (dist > 45f || opacity < 0.3f || released >= 0) return;
            var off0 = UnityEngine.Random.insideUnitCircle * r * 0.8f;
            var off1 = off0 + UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.7f, Mathf.Min(2.6f, r * 1.4f));
            // Both ends are held inside 90% of the radius so the bolt stays over the patch.
            if (off1.magnitude > r * 0.9f) off1 = off1.normalized * r * 0.9f;
            var y0 = HeightAtWorld(off0);
            var y1 = HeightAtWorld(off1);
            if (float.IsNaN(y0) || float.IsNaN(y1)) return;
            var o = transform.position;
            var p0 = new Vector3(o.x + off0.x, y0 + 0.14f, o.z + off0.y);
            var p1 = new Vector3(o.x + off1.x, y1 + 0.14f, o.z + off1.y);
            // A bright core inside a darker glow.
            var core = new Color(0.78f, 0.9f, 1f, opacity);
            var atmo = new Color(0.45f, 0.65f, 1f, 0.8f * opacity);
            Smite.DrawBolt(p0, p1, core, atmo, 0.08f, 0.03f);
            if (UnityEngine.Random.value < 0.35f)
            {
                var bp0 = Vector3.Lerp(p0, p1, UnityEngine.Random.Range(0.3f, 0.7f));
                var boff = new Vector2(bp0.x - o.x, bp0.z - o.z) + UnityEngine.Random.insideUnitCircle * Mathf.Min(1.2f, r * 0.5f);
                if (boff.magnitude > r * 0.9f) boff = boff.normalized * r * 0.9f;
                var by = HeightAtWorld(boff);
                if (!float.IsNaN(by)) Smite.DrawBolt(bp0, new Vector3(o.x + boff.x, by + 0.1f, o.z + boff.y), core, atmo, 0.05f, 0.02f);
            }
            // The flash drives the brief light spike for light type 2 in Light and decays at 6 per
            // second in Paint.
            flash = 1f;
            var look = GroundLooks.Of(types[type]);
            if (look.Pops != null && UnityEngine.Random.value < 0.33f)
                GroundFx.Shot(look.Pops, p0, 0.18f);
        }

        // The pops that raise no bolt, for looks without arcs.
        void Pops(float dist)
        {
            if (Time.time < nextPop) return;
            // The fallback retry when no type pops; a type that does pop overwrites it with its
            // own interval.
            nextPop = Time.time + UnityEngine.Random.Range(0.7f, 1.4f) * 3f;
            if (dist > 20f || released >= 0 || opacity < 0.5f) return;      // quiet while it drains away
            // One type per pass: the first standing type with a pop of its own owns this pass.
            for (int i = 0; i < typeCount; i++)
            {
                var look = GroundLooks.Of(types[i]);
                if (look.Arcs || look.Pops == null) continue;
                nextPop = Time.time + look.PopsEvery * UnityEngine.Random.Range(0.7f, 1.5f);
                var off = UnityEngine.Random.insideUnitCircle * shownRadius * 0.7f;
                GroundFx.Shot(look.Pops, transform.position + new Vector3(off.x, 0.1f, off.y), 0.14f);
                return;
            }
        }

        void Layout()
        {
            if (patch == null) return;
            typeMask = patch.TypeMask;
            typeCount = 0;
            float total = 0f;
            for (var i = 0; i < patch.LayerCount; i++)
            {
                var layer = patch.Layers[i];
                // Damage weighs fully, build up by half; the 0.01 keeps a layer with neither from
                // a zero share.
                var share = Mathf.Max(0f, layer.Dps) + Mathf.Max(0f, layer.Build) * 0.5f + 0.01f;
                var found = -1;
                // Layers of the same type merge into one slot.
                for (var k = 0; k < typeCount; k++) if (types[k] == layer.Type) found = k;
                if (found < 0)
                {
                    // More types than material slots: keep the ones that came first.
                    if (typeCount >= MaxTypes) continue;
                    found = typeCount++;
                    types[found] = layer.Type;
                    shares[found] = 0f;
                }
                shares[found] += share;
                total += share;
            }
            // With no layer at all the dominant type still gets a single full layer, so the
            // renderer always has a material.
            if (typeCount == 0)
            {
                types[0] = patch.Dominant;
                shares[0] = 1f;
                typeCount = 1;
                total = 1f;
            }
            // Insertion sort, biggest share first: slot 0 carries the rim and the main tone, and
            // the last slot is the full-radius base.
            for (var i = 1; i < typeCount; i++)
            {
                for (var j = i; j > 0 && shares[j] > shares[j - 1]; j--)
                {
                    var type = types[j];
                    types[j] = types[j - 1];
                    types[j - 1] = type;

                    var share = shares[j];
                    shares[j] = shares[j - 1];
                    shares[j - 1] = share;
                }
            }
            float progressive = 0f;
            for (var i = 0; i < typeCount; i++)
            {
                // Every type gets at least 20% before the total is renormalised to 1. Example: 0.9
                // and 0.1 become 0.9 and 0.2, then about 0.82 and 0.18.
                shares[i] = Mathf.Max(0.2f, shares[i] / total);
                progressive += shares[i];
            }
            for (var i = 0; i < typeCount; i++) shares[i] /= progressive;
            type = types[0];
            tone = GroundLooks.Of(type).Tone;
            // One shared array per count; Unity copies sharedMaterials on assignment.
            var mats = matSets[typeCount] ?? (matSets[typeCount] = new Material[typeCount]);
            for (var i = 0; i < typeCount; i++) mats[i] = GroundLooks.MaterialFor(types[i]);
            skin.sharedMaterials = mats;

            // Old-type particles drain naturally while new-type particles form.
            for (var i = 0; i < ems.Count; i++)
            {
                GroundFx.Give(ems[i].Spec, ems[i].Ps);
                ems[i].Ps = null;
                emSpare.Push(ems[i]);
            }
            ems.Clear();
            // Every standing type's particle recipe, each weighted by its share.
            for (var i = 0; i < typeCount; i++)
            {
                var sp = GroundLooks.Of(types[i]).Fx;
                if (sp == null) continue;
                foreach (var spec in sp)
                {
                    var em = emSpare.Count > 0 ? emSpare.Pop() : new Em();
                    em.Spec = spec;
                    em.Ps = null;
                    // Minor types are lifted 25% toward full so they still show.
                    em.Share = typeCount > 1 ? Mathf.Lerp(shares[i], 1f, 0.25f) : 1f;
                    em.Acc = 0f;
                    ems.Add(em);
                }
            }
            // The first type with a loop owns the hum; the first with a light owns the light.
            LoopNames = null;
            lightType = -1;
            // Resets the arc timer, which Arcs may have parked at float.MaxValue for the old
            // types.
            nextArc = Time.time + UnityEngine.Random.Range(0.1f, 0.4f);
            for (var i = 0; i < typeCount; i++)
            {
                var look = GroundLooks.Of(types[i]);
                if (LoopNames == null && look.Loop != null)
                {
                    LoopNames = look.Loop;
                    // While several types stand, the hum is quieter.
                    LoopVolume = look.LoopVolume * (typeCount > 1 ? 0.8f : 1f);
                }
                // Stores the type's enum value, not its slot; Light picks the flicker by that
                // value.
                if (lightType < 0 && look.LightIntensity > 0) { lightType = (int)types[i]; lightShare = shares[i]; }
            }
        }

        // The floor crystals: clusters of shards from the first standing type that has a shard recipe, pooled
        // across patches. Each grows in on its own delay, outskirts after the core.
        void LayoutShards()
        {
            shardCount = 0;
            shardSpec = null;
            var specShare = 0f;
            for (var i = 0; i < typeCount; i++)
            {
                if (GroundLooks.Of(types[i]).Shards != null)
                {
                    shardSpec = GroundLooks.Of(types[i]).Shards;
                    specShare = shares[i];
                    break;
                }
            }
            for (var i = 0; i < shardPool.Count; i++) shardPool[i].gameObject.SetActive(false);
            if (shardSpec == null || !GroundFx.Ready(shardSpec)) return;
            var r = shownRadius;
            // Shard count follows area times density, held between the spec's min and max and
            // never above the pooled 24.
            var wanted = Mathf.Clamp(
                Mathf.RoundToInt(Mathf.PI * r * r * shardSpec.PerM2 * (typeCount > 1 ? Mathf.Lerp(specShare, 1f, 0.25f) : 1f)),
                Mathf.RoundToInt(shardSpec.Min), Mathf.Min(MaxShards, Mathf.RoundToInt(shardSpec.Max)));
            // Roughly five shards per cluster. Example: 12 shards make 3 clusters.
            var clusters = 1 + wanted / 5;
            var origin = transform.position;
            var axis = shardSpec.Axis == 2 ? Vector3.forward : shardSpec.Axis == 1 ? Vector3.up : Vector3.right;
            var along = Mathf.Max(0.001f, shardSpec.Extent[shardSpec.Axis]);
            var across = Mathf.Max(0.001f, Mathf.Max(shardSpec.Axis == 0 ? shardSpec.Extent.y : shardSpec.Extent.x,
                shardSpec.Axis == 2 ? shardSpec.Extent.y : shardSpec.Extent.z));
            for (var k = 0; k < clusters && shardCount < wanted; k++)
            {
                var angle = UnityEngine.Random.value * Mathf.PI * 2f;
                // With more than two clusters the first sits near the core; the rest ring the
                // outskirts at 62–84% of the radius.
                var reach = r * (k == 0 && clusters > 2 ? UnityEngine.Random.Range(0.1f, 0.45f) : UnityEngine.Random.Range(0.62f, 0.84f));
                var centre = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
                // The last cluster takes all that remain, so skipped spots don't shrink the total
                // beyond NaN ground.
                var inCluster = Mathf.Min(wanted - shardCount, k == clusters - 1 ? wanted - shardCount : UnityEngine.Random.Range(3, 7));
                for (var p = 0; p < inCluster && shardCount < wanted; p++)
                {
                    var off = centre + UnityEngine.Random.insideUnitCircle * Mathf.Min(0.45f, r * 0.22f);
                    if (off.magnitude > r * 0.86f) off = off.normalized * r * 0.86f;
                    var gy = HeightAtWorld(off);
                    if (float.IsNaN(gy)) continue;
                    // Each shard leans away from its cluster's centre.
                    var lean = new Vector3(off.x - centre.x, 0f, off.y - centre.y);
                    if (lean.sqrMagnitude < 0.0001f) lean = UnityEngine.Random.insideUnitSphere;
                    lean.y = 0f;
                    var up = (Vector3.up + lean.normalized * UnityEngine.Random.Range(0.15f, 0.75f)).normalized;
                    var rot = Quaternion.FromToRotation(axis, up) * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), axis);
                    var length = UnityEngine.Random.Range(shardSpec.Length.x, shardSpec.Length.y) * (p == 0 ? 1.25f : 1f);
                    // Visible height is the length over 0.6; thickness is 30% of the length, each
                    // divided by the mesh's own extent on that axis.
                    var tall = length / 0.6f;
                    var alongScale = tall / (2f * along);
                    var thick = length * 0.3f / (2f * across);
                    var scale = new Vector3(thick, thick, thick);
                    scale[shardSpec.Axis] = alongScale;
                    // Lifted a tenth of its height along its lean and offset by the mesh's scaled,
                    // rotated centre, so the base sits on the ground.
                    var at = new Vector3(origin.x + off.x, gy, origin.z + off.y) + up * (tall * 0.1f)
                        - rot * Vector3.Scale(shardSpec.Centre, scale);
                    var slot = shardCount++;
                    shardAt[slot] = at;
                    shardRot[slot] = rot;
                    shardScale[slot] = scale;
                    shardOff[slot] = off;
                    // Later delay further out, so the outskirts grow after the core.
                    shardDelay[slot] = UnityEngine.Random.Range(0f, 0.3f) + off.magnitude * 0.06f;
                    shardShow[slot] = 0f;
                    while (shardPool.Count <= slot)
                    {
                        var go = new GameObject("PT_GroundShard");
                        go.transform.SetParent(shardRoot, false);
                        go.AddComponent<MeshFilter>();
                        var mr = go.AddComponent<MeshRenderer>();
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        mr.receiveShadows = true;
                        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
                        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
                        shardPool.Add(go.transform);
                    }
                    var t = shardPool[slot];
                    t.GetComponent<MeshFilter>().sharedMesh = shardSpec.Mesh;
                    t.GetComponent<MeshRenderer>().sharedMaterial = shardSpec.Material;
                    t.SetPositionAndRotation(at, rot);
                    // Starts at zero scale; Shards grows it in.
                    t.localScale = Vector3.zero;
                    t.gameObject.SetActive(true);
                }
            }
        }

        internal void Light(Light l)
        {
            // With no light type this reads type 0's look, but LightLevel is 0 then, so intensity
            // stays 0.
            var look = GroundLooks.Of((GroundType)Mathf.Max(0, lightType));
            var tt = Time.time;
            var flick = lightType == 0 ? 0.78f + 0.22f * Mathf.PerlinNoise(tt * 5f, seed)
                : lightType == 2 ? 0.45f + 0.9f * flash + 0.1f * Mathf.Sin(tt * 1.6f + seed)
                : 0.85f + 0.15f * Mathf.Sin(tt * 1.3f + seed);
            l.transform.position = transform.position + Vector3.up * (0.5f + 0.15f * shownRadius);
            l.color = look.LightColor;
            l.range = shownRadius * 1.8f + 2f;
            l.intensity = look.LightIntensity * LightLevel * flick;
            // Off rather than intensity 0: a disabled light is skipped entirely.
            l.enabled = l.intensity > 0.01f;
        }

        void Accent()
        {
            // Accents over the patch, refreshed while it stands, for looks that have them.
            if (released >= 0 || Time.time < nextAccent) return;
            var cam = GameCamera.instance;
            var dist = cam != null ? (cam.transform.position - transform.position).sqrMagnitude : 0f;
            // Beyond 16m accents come half as often; the timer runs whether or not one is spawned.
            nextAccent = Time.time + UnityEngine.Random.Range(1.8f, 3.2f) * (dist > 16f * 16f ? 2f : 1f);
            if (cam == null || dist > AccentRange * AccentRange) return;
            var look = GroundLooks.Of(type);
            if (look.Accents == null) return;
            GameObject prefab = null;
            foreach (var name in look.Accents) { prefab = WaveFx.Resolve(name); if (prefab != null) break; }
            if (prefab == null) return;
            var off = UnityEngine.Random.insideUnitCircle * shownRadius * 0.8f;
            var at = transform.position + new Vector3(off.x, 0f, off.y);
            // Sat on the floor, not on the patch's mesh centre.
            var gy = GroundSurface.At(at).Reference;
            if (!float.IsNaN(gy)) at.y = gy + Lift;
            Fx.Local(prefab, at, Quaternion.identity, null);
        }

        static readonly Stack<GroundPatchRenderer> spare = new Stack<GroundPatchRenderer>();
        static readonly List<GroundPatchRenderer> living = new List<GroundPatchRenderer>();
        /// <summary>
        /// Index is the layer count, 1..MaxTypes.
        /// </summary>
        static readonly Material[][] matSets = new Material[GroundPatchRenderer.MaxTypes + 1][];   // shared per layer count

        GroundPatch patch;
        Mesh mesh;
        MeshRenderer skin;
        Vector3[] verts;
        Vector2[] uvs;
        readonly List<int> tris = new List<int>();
        float[] heights;
        int gridN;
        float gridStep;
        float drapedRadius;
        float shownRadius;
        float seed;
        // The shader's depth pull, set per biome in Drape.
        float pull;
        float released = -1;
        float nextAccent;
        float opacity;
        float nextArc, nextPop;
        float flash;
        double born;
        double end;
        float drainFrom = -1;
        GroundType type;
        Color tone;
        int typeCount;
        const int MaxTypes = 5;       // material slots in the shared renderer
        const int MaxShards = 24;     // pooled shard renderers kept per patch
        // What the renderer actually draws, and what its emitters share the feed by. lightType is the type whose
        // light leads; -1 means no type carries one.
        int typeMask = -1;
        readonly GroundType[] types = new GroundType[MaxTypes];
        readonly float[] shares = new float[MaxTypes];
        int lightType = -1;
        float lightShare = 1f;
        // One emitter per particle recipe of every standing type: its spec, its system, the share it contributes,
        // and its own accumulator.
        readonly List<Em> ems = new List<Em>();
        readonly Stack<Em> emSpare = new Stack<Em>();
        static MaterialPropertyBlock block;
        static int idOpacity, idSeed, idPull, idColor, idReveal, idPart, idRim;

        readonly List<Transform> shardPool = new List<Transform>();
        readonly Vector3[] shardAt = new Vector3[MaxShards];
        readonly Quaternion[] shardRot = new Quaternion[MaxShards];
        readonly Vector3[] shardScale = new Vector3[MaxShards];
        readonly float[] shardDelay = new float[MaxShards];
        readonly float[] shardShow = new float[MaxShards];
        readonly Vector2[] shardOff = new Vector2[MaxShards];
        Transform shardRoot;
        int shardCount;
        GroundShardSpec shardSpec;
        internal float LightLevel;
        internal string[] LoopNames;   // the dominant type's hum, while this patch runs one
        internal float LoopLevel;      // 0..1, the hum's level
        internal float LoopVolume;     // that type's own ceiling on it (GroundLooks.Look.LoopVolume)
        const float Lift = 0.05f;         // above the draped grid
        const float Cell = 0.45f;         // grid spacing, whatever the radius: the footprint scales, the cost doesn't
        const float FadeIn = 0.25f;       // opacity emerges rather than snaps on
        const float Spread = 0.55f;       // the emerging front's duration
        const float PullIn = 0.6f;        // the fade-out's duration
        const float AccentRange = 32f;
        const float Drain = 4f;           // the longest the particle tails may hold the renderer after the look is gone

        sealed class Em
        {
            public GroundFxSpec Spec;
            public ParticleSystem Ps;
            public float Share;
            public float Acc;
        }
    }
}
