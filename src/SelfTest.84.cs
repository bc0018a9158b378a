/*
 * Runs coroutine self-tests and records data for arena reviews. The retired-loot step plants
 * retired alloy rows at heavy weight into the shared loot catalogue. It then draws chest, event
 * and currency rewards with fixed seeds, checks that none of them is retired, and removes the
 * planted rows in a finally block. The other methods are Harmony prefixes and postfixes that write
 * projectiles, hits, staggers, area-attack probes and spy allocations into shared static fields
 * while a review runs. ReviewA patches, runs its three arena checks in a fixed order, then
 * unpatches and writes the report. The remaining helpers spawn, pin, freeze, aim and hit test
 * creatures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    static System.Collections.IEnumerator RetiredLoot1210Step(Player p)
    {
        // ErrStart here and ErrStop in the last line bracket the step, so the summary reports only
        // errors logged during it; acBad is reset for the same reason.
        ErrStart();
        acBad = 0;
        Clear(p);
        yield return W(.1f);

        // The retired alloys and their ores keep their prefabs for old saves. The catalogue
        // must name none of them, and nothing that hands out treasure may give one out —
        // Materialize included, because a reward can be built anywhere and still arrive there.
        LootCatalog.Ensure();
        var db = ObjectDB.instance;

        // Each retired alloy gives two ids, itself and its ore, so the expected count of six means
        // three retired alloys.
        List<string> ores = Defs.Alloys.Where(a => a.Retired).SelectMany(a => new[] { a.Id, a.Ore }).ToList();
        Ac(ores.Count == 6 && ores.All(RetiredItems.Is) && ores.All(id => db.GetItemPrefab(id) != null),
           $"{ores.Count} retired items, prefabs kept for old saves: {string.Join(AgComma, ores)}");
        // The active alloy is the control: if the lookup returned null for everything, the first
        // half alone would pass.
        Ac(ores.All(id => LootDrops.ItemPrefab(id) == null) && LootDrops.ItemPrefab("PT_AlloyThunderCopper") != null,
           "the loot's item lookup has none of them, an active alloy it has");

        // Builds "table:id", "currency:id" and "unique:id" labels so a failure message shows where
        // each retired id is listed.
        var named = LootCatalog.Tables.SelectMany(t => t.Entries.Where(e => RetiredItems.Is(e.Id)).Select(e => $"{t.Id}:{e.Id}"))
            .Concat(LootCatalog.Currency.Where(c => RetiredItems.Is(c.Id)).Select(c => "currency:" + c.Id))
            .Concat(LootCatalog.Uniques.Where(u => RetiredItems.Is(u.Id)).Select(u => "unique:" + u.Id)).ToList();
        Ac(named.Count == 0, "the catalogue names none of them (" + string.Join(AgComma, named) + ")");

        // Plant the retired rows at top weight wherever rewards are drawn; the finally block takes them out again.
        var family = LootDrops.TreasureTable("alloys");
        // The probe table is used only by the event draw below; it makes 40 attempts at chance 1
        // with the quantity and rarity extras switched off.
        var plantedTable = new LootCatalog.TableDef
        {
            Id = "retired-probe",
            Events = new[] { "retired-probe" },
            Attempts = 40,
            Chance = 1,
            QuantityAttempts = false,
            RarityChance = false
        };
        var plantedCurrency = new List<LootCatalog.CurrencyDef>();
        // The original entry count lets finally strip exactly the appended rows; for example, 12
        // entries plus 6 planted gives RemoveRange(12, 6).
        int keepEntries = family?.Entries.Count ?? 0;
        try
        {
            foreach (string id in ores)
            {
                // With no alloy family, nothing is planted there, and the chest check fails
                // through its family != null clause instead of throwing.
                if (family != null)
                    family.Entries.Add(new LootCatalog.EntryDef
                    { Id = id, Weight = 5000, StackMin = 1, StackMax = 2 });
                plantedTable.Entries.Add(new LootCatalog.EntryDef
                {
                    Id = id,
                    Weight = 5000
                });
                // Each planted currency instance is kept in plantedCurrency, so finally removes
                // these objects and nothing else with the same id.
                var c = new LootCatalog.CurrencyDef { Id = id, Family = "alloys", Weight = 50000, Tier = 1 };
                plantedCurrency.Add(c);
                LootCatalog.Currency.Add(c);
            }

            // One active row at weight 10 against six retired rows at 5000 each is 10 of 30010
            // weight, so without filtering almost every event draw would be retired.
            plantedTable.Entries.Add(new LootCatalog.EntryDef
            {
                Id = "PT_AlloyThunderCopper",
                Weight = 10
            });
            LootCatalog.Tables.Add(plantedTable);

            // A single context, a chest at level 60 in Mountain gated by the player, is shared by
            // every draw below, so the checks differ only in the table drawn from.
            var ctx = new LootDrops.Context
            {
                Source = "chest",
                Level = 60,
                Biome = "Mountain",
                Pos = p.transform.position,
                Gate = p
            };
            int items = 0, retired = 0;
            int alloys = 0;
            // Thirty seeds, 1210 to 1239, make the chest draws repeatable. Rewards, retired
            // prefabs and active alloys are counted separately, so an empty result cannot pass as
            // zero retired.
            for (int seed = 0; seed < 30; seed++)
            {
                var got = LootDrops.TreasureRewards("alloys", ctx, new System.Random(1210 + seed));
                items += got.Count;
                retired += got.Count(r => RetiredItems.Is(r.Prefab?.name));
                alloys += got.Count(r => r.Prefab != null && Defs.Alloy(r.Prefab.name) != null);
            }
            Ac(family != null && items > 0 && alloys > 0 && retired == 0,
               $"alloy treasure chests with retired rows planted: {items} rewards in 30 chests, {alloys} active alloys, {retired} retired");

            // The event half of the same invariant.
            var eventRewards = LootDrops.EventRewards("retired-probe", ctx, new System.Random(7));
            Ac(eventRewards.Count > 0
               && eventRewards.All(r => r.Prefab != null && r.Prefab.name == "PT_AlloyThunderCopper"),
               $"an event table of retired rows and one active row gives the active one only: {eventRewards.Count} rewards");

            // Three hundred rolls share one Random seeded 12. A null roll gives nothing and is not
            // counted, so drawn > 0 proves at least one real reward was checked.
            int drawn = 0, bad = 0;
            var random = new System.Random(12);
            for (int i = 0; i < 300; i++)
            {
                var r = LootDrops.CurrencyFor(ctx, random);
                if (r == null)
                    continue;
                drawn++;
                if (RetiredItems.Is(r.Prefab?.name))
                    bad++;
            }
            Ac(drawn > 0 && bad == 0, $"currency rolls with retired rows planted at the top weight: {drawn} rewards, {bad} retired");

            var halls = Encounters.Halls.HallsBoons.Pool(320);
            Ac(halls.Count > 0 && halls.All(b => !RetiredItems.Is(b.Id)), $"halls promises draw no retired currency ({halls.Count} rows)");

            // These rewards skip the tables entirely, so only Materialize's own check can drop the
            // six retired prefabs; exactly one drop, the active alloy, must come out.
            var loose = ores.Select(id => new LootDrops.Reward { Prefab = db.GetItemPrefab(id), Stack = 1 }).ToList();
            loose.Add(new LootDrops.Reward { Prefab = db.GetItemPrefab("PT_AlloyThunderCopper"), Stack = 1 });
            var made = LootDrops.Materialize(ctx, loose, new System.Random(3));
            Ac(made.Count == 1 && made[0].m_dropPrefab?.name == "PT_AlloyThunderCopper",
               "Materialize makes no retired item from a reward built elsewhere: "
               + string.Join(AgComma, made.Select(m => m.m_dropPrefab?.name)));
        }
        finally
        {
            // The finally block also runs if a check throws, so planted rows are never left in the
            // catalogue used by normal play.
            LootCatalog.Tables.Remove(plantedTable);
            if (family != null) family.Entries.RemoveRange(keepEntries, family.Entries.Count - keepEntries);
            foreach (var c in plantedCurrency) LootCatalog.Currency.Remove(c);
        }

        Clear(p);
        yield return W(.1f);
        Line("  retiredloot1210: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // While recording, notes every projectile that is set up: where it was born, whether the
    // local player owns it, whether it is a continuation, and the weapon that fired it.
    static void R22Setup(Projectile __instance)
    {
        if (!r22Rec || __instance == null) return;
        // r22Born and r22Kind are appended together, so index i in each list describes the same
        // projectile.
        r22Born.Add((__instance, __instance.transform.position));
        r22Kind.Add((__instance.m_owner == Player.m_localPlayer, ProjMods.IsContinuation(__instance),
            __instance.m_weapon?.m_shared?.m_name ?? "-"));
    }

    static void R22Kill(IEnumerable<Projectile> list)
    {
        foreach (var p in list)
        {
            if (p == null) continue;
            var nview = p.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // Ownership is claimed before ZNetScene.Destroy on networked projectiles;
                // projectiles without a valid view are destroyed as plain Unity objects.
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(p.gameObject);
            }
            else UnityEngine.Object.Destroy(p.gameObject);
        }
    }

    // Totals the fire damage of every hit that reaches the watched monster.
    static void BlastProbe(Character __instance, HitData hit)
    {
        // Only the fire part of each hit is added, and only while blastOn is set and matches the
        // damaged character.
        if (blastOn != null && __instance == blastOn && hit != null) blastFire += hit.m_damage.m_fire;
    }

    // Patched Player.FindHoverObject: hands back the fake hover object while one is set.
    static bool HoverPrefix(ref GameObject __result)
    {
        // Returning true runs the original method. Returning false skips it and hands back
        // fakeHover as the result.
        if (fakeHover == null) return true;
        __result = fakeHover;
        return false;
    }

    static void T1630Throw(Player __instance)
    {
        // The throw happens only for the local player and only while the flag is set.
        if (t1630Throw && __instance == Player.m_localPlayer)
            throw new InvalidOperationException("selftest t1630: a broken step before UpdateTeleport");
    }

    static void T1630Lift(Hud __instance)
    {
        // The offset is added on every call, so the bar keeps rising for as long as t1630Lift is
        // non-zero.
        if (t1630Lift != 0f && __instance.m_eitrBarRoot != null)
            __instance.m_eitrBarRoot.position += Vector3.up * t1630Lift;
    }

    // ---------- review A: strikes, slams, created targets ----------
    static void RaRecord(Character __instance, HitData hit)
    {
        // Only hits dealt by the local player to someone other than themselves are recorded.
        if (hit == null || __instance == null || hit.GetAttacker() != Player.m_localPlayer || __instance == Player.m_localPlayer) return;
        raHits.Add(new RaHit
        {
            C = __instance,
            Tags = CriticalHits.TagsOf(hit),
            Total = hit.GetTotalDamage(),
            Slash = hit.m_damage.m_slash,
            Poison = hit.m_damage.m_poison,
            Frost = hit.m_damage.m_frost,
            Stagger = hit.m_staggerMultiplier,
            T = Time.time,
            Skill = hit.m_skill
        });
    }

    static void RaStagger(Character __instance)
    {
        if (__instance == null) return;
        // TryGetValue leaves count at 0 for an unseen character, so the first stagger stores 1.
        raStaggers.TryGetValue(__instance, out int count);
        raStaggers[__instance] = count + 1;
    }

    static void RaArea(Attack __instance)
    {
        if (__instance == null || __instance.m_character != Player.m_localPlayer) return;
        raRay = __instance.m_attackRayWidth;
        raAreas++;
        var me = __instance.m_character.transform;
        raCentre = Slams.SlamPoint(__instance);
        Vector3 off = raCentre - me.position;
        // Counts colliders on the listed layers within the attack ray width of the slam point.
        int colliders = Physics.OverlapSphere(raCentre, __instance.m_attackRayWidth, LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
            "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle")).Length;
        var near = new List<string>();
        foreach (var c in Character.GetAllCharacters())
        {
            // Creatures are picked by their position within ray width plus 3 m, but the reported
            // distance is to their centre point, so it can exceed the width.
            if (c != null && c != __instance.m_character && Vector3.Distance(c.transform.position, raCentre) < __instance.m_attackRayWidth + 3f)
                near.Add(Vector3.Distance(c.GetCenterPoint(), raCentre).ToString("0.0"));
        }
        // Dot products split the offset along the player's facing. A centre 2 m ahead and 0.5 m
        // lower reads "2.0 ahead/0.0 right/-0.5 up".
        raProbe = "centre " + Vector3.Dot(off, me.forward).ToString("0.0") + " ahead/"
            + Vector3.Dot(off, me.right).ToString("0.0") + " right/"
            + off.y.ToString("0.0") + " up, r " + __instance.m_attackRayWidth.ToString("0.0")
            + "+" + __instance.m_attackRayWidthCharExtra.ToString("0.0")
            + ", colliders " + colliders + "/128, creatures at [" + string.Join(" ", near.ToArray()) + "] m";
    }

    static void RaAreaPre(Attack __instance)
    {
        // This runs as a priority-800 prefix, capturing created-target distances from the slam
        // point before the area attack resolves. An owner is shown only when it is not the local
        // player.
        if (__instance == null || __instance.m_character != Player.m_localPlayer) return;
        Vector3 point = Slams.SlamPoint(__instance);
        long me = Player.m_localPlayer.GetPlayerID();
        string[] created = CreatedTargets.All.Where(c => c != null)
            .Select(c => c.Kind + " " + Vector3.Distance(c.transform.position, point).ToString("0.0") + " m"
                + (c.Owner == me ? "" : " (owner " + c.Owner + ")"))
            .ToArray();
        raBefore = "r " + __instance.m_attackRayWidth.ToString("0.0") + ", created [" + string.Join(AgComma, created) + "]";
    }

    /// <summary>
    /// Every frame for the given seconds, each living creature is put back at its position; at must
    /// hold a position for every index in list.
    /// </summary>
    static System.Collections.IEnumerator RaPin(List<Character> list, List<Vector3> at, float seconds)
    {
        float t = 0f;
        while (t < seconds)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) PutAt(list[i], at[i]);
            yield return null;
            t += Time.deltaTime;
        }
    }

    static void RaHold(List<Character> list)
    {
        Calm(list);
        foreach (var c in list)
        {
            var ai = c != null ? c.GetComponent<MonsterAI>() : null;
            if (ai != null) ai.enabled = false;
        }
    }

    static void RaAim(Player p, Vector3 at0, Vector3 fwd)
    {
        Move(p, at0);
        p.transform.rotation = Quaternion.LookRotation(fwd);
        p.SetLookDir(fwd, 0f);
    }

    /// <summary>
    /// Flattens the facing. When the player looks almost straight up or down, it falls back to
    /// world forward rather than normalising a near-zero vector.
    /// </summary>
    static Vector3 RaFwd(Player p)
    {
        Vector3 f = p.transform.forward;
        f.y = 0f;
        return f.sqrMagnitude < 0.0001f ? Vector3.forward : f.normalized;
    }

    static Vector3 RaGround(Vector3 at)
    {
        // A result different from the input means a floor was found; otherwise the zone's solid
        // height is used, and failing that the point is left unchanged.
        Vector3 floor = Floor.Under(at, 2f, 40f);
        if (floor != at) return floor;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float height, 1000))
            at.y = height;
        return at;
    }

    /// <summary>
    /// Logs a missing prefab and returns null. Spawns on the ground with 100000 health by default;
    /// an hp of zero or less keeps the prefab's own health.
    /// </summary>
    static Character RaMob(string prefab, Vector3 at, float hp = 100000f)
    {
        var go = ZNetScene.instance.GetPrefab(prefab);
        if (go == null)
        {
            Line("  ! no prefab " + prefab);
            return null;
        }
        var c = UnityEngine.Object.Instantiate(go, RaGround(at), Quaternion.identity).GetComponent<Character>();
        if (c != null && hp > 0f)
        {
            c.SetMaxHealth(hp);
            c.SetHealth(hp);
        }
        return c;
    }

    static void RaClearCreated()
    {
        // The loop runs over a snapshot of All, so Fade calls do not act on the list being
        // enumerated.
        foreach (var c in CreatedTargets.All.ToList())
            if (c != null) CreatedTargets.Fade(c, false);
    }

    static int RaCount(CreatedKind k) => CreatedTargets.All.Count(c => c != null && c.Kind == k);

    static void RaHitAt(Player p, Destructible d, float blunt, Skills.SkillType skill = Skills.SkillType.None, short tier = 100)
    {
        // A downward blunt hit at the destructible's own position, with tool tier 100 unless told
        // otherwise.
        var hit = new HitData
        {
            m_point = d.transform.position,
            m_dir = Vector3.down,
            m_toolTier = tier,
            m_skill = skill,
            m_hitType = HitData.HitType.PlayerHit
        };
        hit.m_damage.m_blunt = blunt;
        hit.SetAttacker(p);
        d.Damage(hit);
    }

    static void RaHurt(Player p, Character c, HitData.DamageTypes dmg)
    {
        if (c == null) return;
        Vector3 dir = c.transform.position - p.transform.position;
        dir.y = 0f;
        // The horizontal direction from the player is used; if the two stand on the same spot,
        // world forward is used instead. The hit lands on the near side of the body: centre minus
        // direction times radius.
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        var hit = new HitData
        {
            m_point = c.GetCenterPoint() - dir * c.GetRadius(),
            m_dir = dir,
            m_hitType = HitData.HitType.PlayerHit,
            m_damage = dmg
        };
        hit.SetAttacker(p);
        c.Damage(hit);
    }

    static bool RaSwing(Player p, bool secondary)
    {
        // The current attack is cleared and stamina and eitr are topped up before each swing; the
        // result is StartAttack's answer.
        p.m_currentAttack = null;
        p.AddStamina(999f);
        p.AddEitr(999f);
        return p.StartAttack(null, secondary);
    }

    static float RaFreezing(Character c)
        => Mathf.Min(EnemyDifficulty.BaseMaxHealth(c) * Ailments.Full * 1.4f, c.GetHealth() * LumShare);

    static string RaHp(Character c)
        => c == null ? "gone" : c.IsDead() ? "dead" : c.GetHealth().ToString("0");

    static System.Collections.IEnumerator ReviewA(Player p)
    {
        // The report path defaults to a config-folder base unless Out is set; StringBuilder and
        // base survive between calls.
        if (nt == null) nt = new StringBuilder();
        if (string.IsNullOrEmpty(ntBase))
            ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-review-a") : Out;
        p.SetGodMode(true);
        ErrStart();
        // Each patch records only while this review runs: Damage feeds raHits, Stagger feeds
        // raStaggers, and DoAreaAttack feeds the probe strings.
        var h = new Harmony("pov.selftest.reviewa");
        h.Patch(AccessTools.Method(typeof(Character), "Damage"),
            postfix: new HarmonyMethod(typeof(SelfTest), nameof(RaRecord)));
        h.Patch(AccessTools.Method(typeof(Character), "Stagger", new[] { typeof(Vector3) }),
            postfix: new HarmonyMethod(typeof(SelfTest), nameof(RaStagger)));
        h.Patch(AccessTools.Method(typeof(Attack), "DoAreaAttack"),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(RaAreaPre)) { priority = 800 },
            postfix: new HarmonyMethod(typeof(SelfTest), nameof(RaArea)));
        try
        {
            yield return ToArena(p);
            yield return Safe("t922 Strikes", RaStrikes(p));
            // Between checks, rows are flushed, the arena is cleared and there is a half-second
            // real-time pause, so hits from one check don't count in the next.
            Rows();
            Clear(p);
            yield return new WaitForSecondsRealtime(.5f);
            yield return ToArena(p);
            yield return Safe("t921 Slams", RaSlams(p));
            Rows();
            Clear(p);
            RaClearCreated();
            yield return new WaitForSecondsRealtime(.5f);
            yield return ToArena(p);
            yield return Safe("t923 Spores / ice crystals / armour shards", RaCreated(p));
        }
        finally
        {
            // The finally block runs when the coroutine ends, throws or is disposed, so the
            // patches never outlive the review and recorded state starts empty next time.
            h.UnpatchSelf();
            Rows();
            RaClearCreated();
            raHits.Clear();
            raStaggers.Clear();
        }
        Line("  errors: " + ErrStop());
        // A failed write is swallowed so the review still finishes.
        try { File.WriteAllText(ntBase + "-review-a.txt", nt.ToString()); } catch { }
    }

    static void EnduranceIn(HitData hit, bool forecast)
    {
        // Forecast calls are ignored, so only real damage totals are kept.
        if (!forecast && hit != null) enduranceIn = hit.GetTotalDamage();
    }

    static void EnduranceOut(HitData hit, bool forecast)
    {
        if (!forecast && hit != null) enduranceOut = hit.GetTotalDamage();
    }

    // ---------- review B: triggers, glances, evasion, allocation spy ----------
    static void RbFire(Trigger t)
        => rbFired[t] = (rbFired.TryGetValue(t, out int n) ? n : 0) + 1;

    static void RbStagger(Character __instance)
    {
        if (__instance != null) rbStaggered.Add(__instance);
    }

    static void RbRoll(float __result)
    {
        rbRolls++;
        // Every roll is counted, and only a positive result counts as a glance.
        if (__result > 0f) rbGlances++;
    }

    static void RbEvade(bool __result)
    {
        if (!__result) return;
        rbEvades++;
        rbLastEvade = Time.time;
    }

    static bool RbChoose(Progress __instance, int index, ref bool __result)
    {
        // Only for the spy instance while interception is on: the chosen index is recorded and
        // success is reported without running the original.
        if (!rbIntercept || rbSpy == null || __instance != rbSpy) return true;
        rbSpyChose.Add(index);
        __result = true;
        return false;
    }

    static bool RbAfterChange(Progress __instance) => rbSpy == null || __instance != rbSpy;

    /// <summary>
    /// Unlike RbChoose, this answers true for the spy whether or not interception is on.
    /// </summary>
    static bool RbCanAllocate(Progress __instance, ref bool __result)
    {
        if (rbSpy == null || __instance != rbSpy) return true;
        __result = true;
        return false;
    }

    static int Fired(Trigger t) => rbFired.TryGetValue(t, out int n) ? n : 0;

    static Mod[] Quiet(params Mod[] more)
    {
        // Two mods lowering GlancingChance and EvasionRatingPct always come first, followed by the
        // caller's mods.
        var mods = new List<Mod> { new Mod(Stat.GlancingChance, -5f, false), new Mod(Stat.EvasionRatingPct, -1f, true) };
        mods.AddRange(more);
        return mods.ToArray();
    }

    static Mod Off(Stat s) => new Mod(s, -1f, true);

    static Mod OnEvent(Stat s, float v, Trigger t, params Subject[] over)
    {
        var mod = new Mod(s, v, false);
        // Overs is set only when subjects are given; the gate fires on trigger t.
        if (over.Length != 0) mod.Overs = over;
        mod.Gates = new Gate[] { Gate.On(t, 0f, Subject.None) };
        return mod;
    }

    static Vector3 Fwd(Player p)
    {
        Vector3 f = p.transform.forward;
        f.y = 0f;
        return f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
    }

    /// <summary>
    /// The cross product of up and a flattened forward gives the horizontal right-hand direction.
    /// </summary>
    static Vector3 Right(Player p) => Vector3.Cross(Vector3.up, Fwd(p));

    static List<Character> Spawn(string prefab, params Vector3[] at)
    {
        var list = new List<Character>();
        var go = ZNetScene.instance.GetPrefab(prefab);
        // Positions are used as given, with no grounding, unlike RaMob; instances without a
        // Character are dropped from the list.
        foreach (var pos in at)
        {
            var c = UnityEngine.Object.Instantiate(go, pos, Quaternion.identity).GetComponent<Character>();
            if (c != null) list.Add(c);
        }
        return list;
    }

    static void Still(List<Character> list)
    {
        Calm(list);
        foreach (var c in list)
        {
            if (c == null) continue;
            // Each creature gets 5000 health and its AI switched off, so it stays put and survives
            // the test's hits.
            c.SetMaxHealth(5000f);
            c.SetHealth(5000f);
            var ai = c.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
        }
    }
}
