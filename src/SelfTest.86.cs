/*
 * Runs scripted review passes as coroutines. ReviewC and ReviewD move the player to an arena, run
 * each group of checks through Safe, and reset stat rows between groups, logging each observed
 * value beside its expected one. ReviewD installs temporary Harmony prefixes and postfixes that
 * append projectile setups, explosions, hits on others, hits on the player and health drops to
 * shared lists. It can also override run input and body armour through dRun and dArmourOn, and its
 * finally block clears both and unpatches. The remaining helpers place and aim creatures, start
 * attacks with stamina and eitr topped up, wait for attacks to end, and fire projectiles directly,
 * setting dFiring so those shots can be told apart from copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Builds a 10-blunt, blockable and dodgeable enemy hit placed 0.4 m in front of the player's
    /// centre and pointing back at the player. It returns true only when rcBlocks has grown by the
    /// time Damage returns. The tweak runs last, so it can override any of these defaults or the
    /// attacker.
    /// </summary>
    private static bool RcHitFront(Player p, Character from, Action<HitData> tweak = null)
    {
        int before = rcBlocks;
        var hit = new HitData
        {
            m_point = p.GetCenterPoint() + p.transform.forward * 0.4f,
            m_dir = -p.transform.forward,
            m_blockable = true,
            m_dodgeable = true,
            m_hitType = HitData.HitType.EnemyHit
        };
        hit.m_damage.m_blunt = 10f;
        if (from != null) hit.SetAttacker(from);
        tweak?.Invoke(hit);
        p.Damage(hit);
        // A block counted later, after Damage has returned, does not show in this result.
        return rcBlocks > before;
    }

    /// <summary>
    /// Polls InAttack every 0.1 s for at most max seconds (30 polls at the default 3), then waits
    /// 0.15 s more. t adds the nominal step rather than measured time, and the method returns even
    /// if the attack is still running.
    /// </summary>
    private static IEnumerator RcAttackEnd(Player p, float max = 3f)
    {
        float t = 0f;
        while (p.InAttack() && t < max)
        {
            t += 0.1f;
            yield return RcWait(0.1f);
        }
        yield return RcWait(0.15f);
    }

    /// <summary>
    /// Waits up to 8 s, then forces the loaded state through the private SetWeaponLoaded, whether
    /// or not the wait ended on time, and fills stamina.
    /// </summary>
    private static IEnumerator RcLoaded(Player p, ItemDrop.ItemData xbow)
    {
        // && binds tighter than ||, so the loop waits while a minor action runs, or while the
        // weapon is unloaded and actions are still queued.
        for (float t = 0f; t < 8f && (p.InMinorAction() || !p.IsWeaponLoaded() && p.m_actionQueue.Count > 0); t += 0.1f)
            yield return RcWait(0.1f);
        if (xbow != null)
            Traverse.Create(p).Method("SetWeaponLoaded", new[] { typeof(ItemDrop.ItemData) }, null).GetValue(new object[] { xbow });
        p.AddStamina(999f);
        // One fixed update lets the forced loaded state and the stamina be seen before the caller
        // fires.
        yield return new WaitForFixedUpdate();
    }

    /// <summary>
    /// Eats the listed foods in order and stops as soon as max eitr reaches 60, so a player already
    /// at 60 eats nothing. If all three are eaten and max eitr is still lower, the method goes on
    /// anyway. The final AddEitr fills the pool to whatever maximum was reached.
    /// </summary>
    private static void RcEitr(Player p)
    {
        foreach (string food in new[] { "YggdrasilPorridge", "MushroomMagecap", "MushroomJotunPuffs" })
        {
            if (p.GetMaxEitr() >= 60f) break;
            var item = GiveRaw(p, food);
            if (item != null)
            {
                p.EatFood(item);
                p.GetInventory().RemoveItem(item);
            }
        }
        p.AddEitr(999f);
    }

    /// <summary>
    /// Returns null, without equipping anything, when Give produces no item.
    /// </summary>
    private static ItemDrop.ItemData RcEquip(Player p, string prefab)
    {
        var item = Give(p, prefab);
        if (item != null) p.EquipItem(item, true);
        return item;
    }

    private static void RcAmmo(Player p, string prefab, int n)
    {
        // Adds n of the prefab straight into the inventory, stamped with the player's id and name
        // as crafter.
        p.GetInventory().AddItem(prefab, n, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
    }

    /// <summary>
    /// Returns zero when the player has no rigidbody.
    /// </summary>
    private static Vector3 RcVel(Player p) => p.m_body != null ? p.m_body.linearVelocity : Vector3.zero;

    /// <summary>
    /// Fixed strings, so log lines compare word for word with the "expected True/False" text.
    /// </summary>
    private static string B(bool v) => v ? "True" : "False";

    /// <summary>
    /// Every group follows the same cycle: ToArena, the guarded check, RcRelease, then empty rows,
    /// so buttons and modifiers from one group do not carry into the next.
    /// </summary>
    private static IEnumerator ReviewC(Player p)
    {
        if (nt == null) nt = new StringBuilder();
        // An existing ntBase is kept. Otherwise Out is used when set, or else a folder under the
        // BepInEx config path.
        if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-reviewc") : Out;
        p.SetGodMode(true);
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
        ErrStart();
        yield return ToArena(p); yield return Safe("t918 Auras", RcAuras(p)); RcRelease(); Rows(Array.Empty<Mod>());
        yield return ToArena(p); yield return Safe("t920 Companion and horn", RcCompanion(p)); RcRelease(); Rows(Array.Empty<Mod>());
        yield return ToArena(p); yield return Safe("t926 Shield charge and shield masteries", RcShields(p)); RcRelease(); Rows(Array.Empty<Mod>());
        yield return ToArena(p); yield return Safe("t929 Movement", RcMovement(p)); RcRelease(); Rows(Array.Empty<Mod>());
        Line("  reviewc: OK (observations above; read each line against its expectation)");
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Checks auras in four phases: eitr reservation, which allies are inside the radius, the
    /// block-triggered pulse, and a remote bearer through an ally link. It cleans up links, the
    /// aura, rows and spawned creatures at the end.
    /// </summary>
    private static IEnumerator RcAuras(Player p)
    {
        Clear(p);
        RcRelease();
        RcEitr(p);
        var made = new List<Character>();
        Auras.EnsureTest();
        Auras.Stop("test");
        AllyLinks.Clear();
        // burstUntil and burstReady are private, so reflection sets both to 0. No earlier pulse is
        // then active, and a new one is not held back by a ready time.
        var auras = Traverse.Create(typeof(Auras));
        auras.Field("burstUntil").SetValue(0f);
        auras.Field("burstReady").SetValue(0f);
        Rows(Array.Empty<Mod>());
        yield return RcWait(0.5f);

        // Read before the efficiency row is applied, so the log shows whether starting the aura
        // changes max eitr.
        float max0 = p.GetMaxEitr();
        Rows(new[] { new Mod(Stat.ReservationEfficiencyPct, 0.25f, false) });
        yield return RcWait(0.5f);
        bool ok = Auras.Start("test", out string why);
        yield return RcWait(ArenaFlat);
        Line(string.Format("  t918 eitr handling: started {0}{1}, reserved {2:0.#}%, efficiency {3:0.##}, max eitr {4:0} -> {5:0} with ReservationEfficiencyPct=0.25 (expected per current code: auras never reserve eitr - reserved 0%, max eitr unchanged, the efficiency row does nothing for auras)",
            B(ok), why != null ? " (" + why + ")" : "", Auras.Reserved * 100f, Auras.Efficiency(Progress.Current.Stats), max0, p.GetMaxEitr()));

        Vector3 ahead = RcOpen(p, 16f);
        // Cross(up, ahead) gives the horizontal right-hand direction; with ahead = (0,0,1) it is
        // (1,0,0).
        Vector3 right = Vector3.Cross(Vector3.up, ahead);
        // Layout: a wolf 3 m ahead, a wolf 14 m ahead and a boar 3 m behind, all facing the
        // player. Only the near wolf later becomes a companion.
        var wolf = RcSpawn("Wolf", p.transform.position + ahead * 3f, -ahead);
        made.Add(wolf);
        var farWolf = RcSpawn("Wolf", p.transform.position + ahead * 14f, -ahead);
        made.Add(farWolf);
        var boar = RcSpawn("Boar", p.transform.position - ahead * 3f, ahead);
        made.Add(boar);
        yield return RcWait(1f);
        // Both wolves are tamed, so the far wolf tests distance alone while the boar stays wild.
        foreach (var tamed in new[] { wolf, farWolf })
            tamed?.GetComponent<Tameable>()?.Tame();
        yield return RcWait(0.5f);
        if (wolf != null) Companions.MakeCompanion(wolf, "Auric");
        Calm(made);
        yield return RcWait(1.5f);

        var defs = auras.Field("defs").GetValue<Dictionary<string, Auras.AuraDef>>();
        // Writes -1 when the "test" definition is absent, which shows up in the logged radius.
        float radius = defs != null && defs.TryGetValue("test", out var def) ? Auras.Radius(def, Progress.Current.Stats) : -1f;
        Line(string.Format("  t918 allies in radius ({0:0.#} m): companion wolf at 3 m {1}, tamed wolf at 14 m {2}, wild boar at 3 m {3}, you {4}; wolf tamed {5}, companion {6} (expected True, False, False, True)",
            radius, B(RcHasAura(wolf)), B(RcHasAura(farWolf)), B(RcHasAura(boar)), B(RcHasAura(p)), B(wolf != null && wolf.IsTamed()), B(Companions.Mine() == wolf)));
        yield return Shot("t918-aura", 0.2f);

        Rows(new[] { new Mod(Stat.ReservationEfficiencyPct, 0.25f, false), new Mod(Stat.MasteryAuras2, 1f, false) });
        auras.Field("burstUntil").SetValue(0f);
        auras.Field("burstReady").SetValue(0f);
        // A buckler and club are equipped and given 1.6 s, so the block that follows uses a
        // shield.
        RcEquip(p, "ShieldBronzeBuckler");
        RcEquip(p, "Club");
        yield return RcWait(1.6f);
        bool before = RcHasAura(wolf);
        RcBtn("Block", true);
        // 0.45 s lets the guard come up before the frontal hit from the boar.
        yield return RcWait(0.45f);
        bool blocked = RcHitFront(p, boar, null);
        yield return RcWait(0.8f);
        bool after = RcHasAura(wolf);
        float mult = RcAuraRegen(wolf);
        RcBtn("Block", false);
        // Waits the configured burst length plus ArenaFlat, so the pulse is expected to have
        // lapsed when checked again.
        yield return RcWait(Tunables.Of("aura.burst-seconds") + ArenaFlat);
        bool later = RcHasAura(wolf);
        Line(string.Format("  t918 Guarding Pulse: ally has the aura before the block {0}, block landed {1}, after the block {2} (regen x{3:0.00}), {4:0.#} s later {5} (expected False, True, True x{6:0.00}, False)",
            B(before), B(blocked), B(after), mult, Tunables.Of("aura.burst-seconds"), B(later), 1f + 0.25f * Tunables.Of("aura.burst-strength")));

        Rows(new[] { new Mod(Stat.MasteryAuras1, 1f, false), new Mod(Stat.MasteryLink2, 1f, false), new Mod(Stat.LinkPersistence, 1f, false) });
        p.AddEitr(999f);
        // Moves the companion 10 m to the side, outside the radius around the player, before the
        // link contacts.
        RcPut(wolf, p.transform.position + right * 10f);
        // Eight contacts 0.25 s apart, about 2 s in all, with 5 eitr added each time.
        for (int i = 0; i < 8; i++)
        {
            if (wolf != null) AllyLinks.Contact(p, wolf);
            p.AddEitr(5f);
            yield return RcWait(0.25f);
        }
        var bearer = Auras.Bearer();
        // The link is matched by the wolf's ZDOID.
        bool linked = wolf != null && AllyLinks.Bonds.Any(b => b.Target == wolf.GetZDOID());
        bool wolfHas = RcHasAura(wolf);
        bool youHave = RcHasAura(p);
        float dist = wolf != null ? Vector3.Distance(wolf.transform.position, p.transform.position) : -1f;
        Line(string.Format("  t918 Remote Bearer: link to the companion {0}, bearer {1}, companion {2:0} m away has the aura {3}, you {4} (expected True, companion, True, False - you are outside the radius around the companion)",
            B(linked), bearer == null ? AgNone : bearer == wolf ? "companion" : bearer == p ? "you" : bearer.m_name, dist, B(wolfHas), B(youHave)));
        yield return Shot("t918-remote-bearer", 0.2f);

        AllyLinks.Clear();
        Auras.Stop("test");
        Rows(Array.Empty<Mod>());
        Gone(made);
        yield return RcWait(0.5f);
    }

    private static float RcPower(ItemDrop.ItemData sh) => ShieldOps.Power(Progress.Current.Stats, sh);

    /// <summary>
    /// Holds Forward and Run and counts fixedDeltaTime once per fixed update, adding 5 stamina each
    /// step. Both buttons stay pressed after it returns.
    /// </summary>
    private static IEnumerator RcRun(Player p, float seconds)
    {
        RcBtn("Forward", true);
        RcBtn("Run", true);
        float t = 0f;
        while (t < seconds)
        {
            p.AddStamina(5f);
            yield return new WaitForFixedUpdate();
            t += Time.fixedDeltaTime;
        }
    }

    /// <summary>
    /// Polls IsOnGround every 0.1 s for up to max seconds, then waits ArenaBumpsMax so the landing
    /// can settle.
    /// </summary>
    private static IEnumerator RcLand(Player p, float max = 4f)
    {
        float t = 0f;
        while (!p.IsOnGround() && t < max)
        {
            t += 0.1f;
            yield return RcWait(0.1f);
        }
        yield return RcWait(ArenaBumpsMax);
    }

    /// <summary>
    /// Postfix on Projectile.Setup that records only the local player's projectiles. Copy is true
    /// unless Shoot is firing, because Shoot sets dFiring around its own Setup call. Power is the
    /// original hit's total damage, or 0 when there is none.
    /// </summary>
    private static void DSetupPost(Projectile __instance, Character owner)
    {
        if (owner == null || owner != Player.m_localPlayer || __instance == null) return;
        dShots.Add(new DShot
        {
            P = __instance,
            Pos = __instance.transform.position,
            Vel = __instance.m_vel,
            T = Time.time,
            Ttl = __instance.m_ttl,
            Copy = !dFiring,
            Power = __instance.m_originalHitData != null ? __instance.m_originalHitData.m_damage.GetTotalDamage() : 0f
        });
    }

    /// <summary>
    /// Prefix on SpawnOnHit that records only the local player's projectiles carrying a
    /// spawn-on-hit object. Power is -1 when there is no original hit data.
    /// </summary>
    private static void DBoomPre(Projectile __instance)
    {
        if (__instance == null || __instance.m_owner != Player.m_localPlayer || __instance.m_spawnOnHit == null) return;
        dBooms.Add(new DBoom
        {
            T = Time.time,
            Pos = __instance.transform.position,
            Power = __instance.m_originalHitData != null ? __instance.m_originalHitData.m_damage.GetTotalDamage() : -1f
        });
    }

    /// <summary>
    /// Prefix on RPC_Damage that records hits the local player deals to other characters, with
    /// their damage, push, stagger and flags.
    /// </summary>
    private static void DHitPre(Character __instance, HitData hit)
    {
        if (__instance == null || hit == null || __instance == Player.m_localPlayer || hit.GetAttacker() != Player.m_localPlayer) return;
        dHits.Add(new DHit
        {
            C = __instance,
            T = Time.time,
            D = hit.m_damage,
            Push = hit.m_pushForce,
            Stagger = hit.m_staggerMultiplier,
            Flags = HitFlags.Of(hit)
        });
    }

    /// <summary>
    /// Registered as a prefix of DoAreaAttack in DPatch. It keeps only the latest area attack,
    /// replacing dArea each time. Ahead and Side project the slam point onto the player's forward
    /// and right axes; a point 2 m ahead and 0.5 m to the right gives 2 and 0.5.
    /// </summary>
    private static void DAreaPost(Attack __instance)
    {
        if (__instance?.m_character != Player.m_localPlayer) return;
        var self = __instance.m_character.transform;
        Vector3 toSlam = Slams.SlamPoint(__instance) - self.position;
        dArea = new DArea
        {
            Width = __instance.m_attackRayWidth,
            Extra = __instance.m_attackRayWidthCharExtra,
            Range = __instance.m_attackRange,
            Height = __instance.m_attackHeight,
            Offset = __instance.m_attackOffset,
            Ahead = Vector3.Dot(toSlam, self.forward),
            Side = Vector3.Dot(toSlam, self.right)
        };
    }

    /// <summary>
    /// Prefix on RPC_Damage that logs every hit the local player receives, with its type, attacker
    /// name (or "-") and total damage.
    /// </summary>
    private static void DSelfHit(Character __instance, HitData hit)
    {
        if (__instance != Player.m_localPlayer || hit == null) return;
        var from = hit.GetAttacker();
        dSelf.Add("hit " + hit.m_hitType + " from " + (from != null ? from.m_name : "-") + " " + F(hit.GetTotalDamage(), "0.#"));
    }

    /// <summary>
    /// Prefix on SetHealth, where health is the new value. It logs drops with up to three calling
    /// methods, and stops once the shared list holds more than 40 entries.
    /// </summary>
    private static void DSelfHealth(Character __instance, float health)
    {
        if (__instance != Player.m_localPlayer || dSelf.Count > 40) return;
        float now = __instance.GetHealth();
        // Only drops of at least 0.5 are kept: 100 to 99.6 is ignored, while 100 to 99.5 is logged
        // as "-0.5".
        if (health > now - 0.5f) return;
        // Skipping one frame leaves out this prefix, and frames named SetHealth are dropped, so
        // the chain starts at the real caller.
        var callers = (new StackTrace(1, false).GetFrames() ?? new StackFrame[0])
            .Select(f => f.GetMethod())
            .Where(m => m != null && m.Name != "SetHealth")
            .Take(3)
            .Select(m => (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name);
        dSelf.Add("-" + F(now - health, "0.#") + " via " + string.Join(" < ", callers.ToArray()));
    }

    /// <summary>
    /// Prefix on SetControls that, while dRun is set, rewrites the ref arguments so the local
    /// player moves forward and runs.
    /// </summary>
    private static void DRunCtl(Player __instance, ref Vector3 movedir, ref bool run)
    {
        if (!dRun || __instance != Player.m_localPlayer) return;
        movedir = Vector3.forward;
        run = true;
    }

    /// <summary>
    /// Postfix on GetBodyArmor that replaces the result with dArmour for the single character in
    /// dArmourOn.
    /// </summary>
    private static void DArmourPost(Character __instance, ref float __result)
    {
        if (dArmourOn != null && __instance == dArmourOn) __result = dArmour;
    }

    /// <summary>
    /// Harmony runs higher priorities first, so on RPC_Damage DHitPre (200) runs before DSelfHit
    /// (0). Each patch is found by its method name on SelfTest. A wrong name or target throws here,
    /// and ReviewD catches and logs the exception.
    /// </summary>
    private static void DPatch(Harmony h)
    {
        Post(AccessTools.Method(typeof(Projectile), "Setup"), "DSetupPost", 0);
        Pre(AccessTools.Method(typeof(Projectile), "SpawnOnHit"), "DBoomPre", 400);
        Pre(AccessTools.Method(typeof(Character), "RPC_Damage"), "DHitPre", 200);
        Post(AccessTools.Method(typeof(Character), "Damage"), "TagRecord", 400);
        Pre(AccessTools.Method(typeof(Attack), "DoAreaAttack"), "DAreaPost", 100);
        Pre(AccessTools.Method(typeof(Player), "SetControls"), "DRunCtl", 0);
        Post(AccessTools.Method(typeof(Character), "GetBodyArmor"), "DArmourPost", 0);
        Pre(AccessTools.Method(typeof(Character), "RPC_Damage"), "DSelfHit", 0);
        Pre(AccessTools.Method(typeof(Character), "SetHealth"), "DSelfHealth", 0);

        void Post(MethodInfo target, string patch, int priority) =>
            h.Patch(target, postfix: new HarmonyMethod(typeof(SelfTest), patch) { priority = priority });
        void Pre(MethodInfo target, string patch, int priority) =>
            h.Patch(target, prefix: new HarmonyMethod(typeof(SelfTest), patch) { priority = priority });
    }

    /// <summary>
    /// A modifier gated on trigger t. Overs is left null when no subjects are passed.
    /// </summary>
    private static Mod Ev(Stat s, float v, Trigger t, params Subject[] chips) =>
        new Mod(s, v, false) { Overs = chips.Length != 0 ? chips : null, Gates = new[] { Gate.On(t, 0f, Subject.None) } };

    /// <summary>
    /// A modifier limited to the given subjects, with no gate.
    /// </summary>
    private static Mod Chip(Stat s, float v, params Subject[] chips) => new Mod(s, v, false) { Overs = chips };

    /// <summary>
    /// A realtime wait, so it is not slowed or sped up by Time.timeScale.
    /// </summary>
    private static WaitForSecondsRealtime W(float s) => new WaitForSecondsRealtime(s);

    /// <summary>
    /// Horizontal forward. It falls back to world forward when the horizontal part is shorter than
    /// 0.1, for example when the player faces almost straight up or down.
    /// </summary>
    private static Vector3 Fw(Player p)
    {
        Vector3 f = p.transform.forward;
        f.y = 0f;
        return f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
    }

    /// <summary>
    /// The horizontal right-hand direction, built the same way as in RcAuras.
    /// </summary>
    private static Vector3 Rt(Player p) => Vector3.Cross(Vector3.up, Fw(p));

    private static Vector3 GroundAt(Vector3 at) => Floor.Under(at, 2f, 40f);

    /// <summary>
    /// Logs and returns null when the prefab is unknown. The spawned creature faces the player
    /// horizontally, or keeps identity rotation when it spawns within 0.1 m of the player. The
    /// result is null if the prefab has no Character.
    /// </summary>
    private static Character Mob(Player p, string prefab, Vector3 at)
    {
        var source = ZNetScene.instance.GetPrefab(prefab);
        if (source == null)
        {
            Line("  ! no prefab " + prefab);
            return null;
        }
        Vector3 toPlayer = p.transform.position - at;
        toPlayer.y = 0f;
        return Object.Instantiate(source, at, toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity).GetComponent<Character>();
    }

    /// <summary>
    /// Calms the creatures, then disables each MonsterAI so they stay still; null entries are
    /// skipped.
    /// </summary>
    private static void Hold(List<Character> list)
    {
        Calm(list);
        foreach (var c in list)
        {
            var ai = c != null ? c.GetComponent<MonsterAI>() : null;
            if (ai != null) ai.enabled = false;
        }
    }

    /// <summary>
    /// Moves both the transform and the rigidbody and zeroes velocity, so the body does not keep
    /// moving with its old speed.
    /// </summary>
    private static void PutAt(Character c, Vector3 at)
    {
        if (c == null) return;
        c.transform.position = at;
        var body = c.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = at;
            body.linearVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Ignores targets within 0.1 m horizontally. Otherwise it sets the rotation, m_lookDir and
    /// SetLookDir to the same direction.
    /// </summary>
    private static void Look(Player p, Vector3 at)
    {
        Vector3 dir = at - p.transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f) return;
        p.transform.rotation = Quaternion.LookRotation(dir);
        p.m_lookDir = dir.normalized;
        p.SetLookDir(dir.normalized, 0f);
    }

    /// <summary>
    /// Drops the current attack and fills stamina and eitr, then returns whatever StartAttack
    /// reports.
    /// </summary>
    private static bool Swing(Player p, Character target, bool secondary)
    {
        if (target != null) Look(p, target.transform.position);
        p.m_currentAttack = null;
        p.AddStamina(999f);
        p.AddEitr(999f);
        return p.StartAttack(null, secondary);
    }

    /// <summary>
    /// Returns an empty string when nothing blocks the player; otherwise the reasons are joined,
    /// e.g. "in attack/cannot move".
    /// </summary>
    private static string Busy(Player p)
    {
        var why = new List<string>();
        if (p.InAttack()) why.Add("in attack");
        if (p.InDodge()) why.Add("in dodge");
        if (!p.CanMove()) why.Add("cannot move");
        if (p.IsKnockedBack()) why.Add("knocked back");
        if (p.IsStaggering()) why.Add("staggering");
        if (p.InMinorAction()) why.Add("minor action");
        return string.Join("/", why.ToArray());
    }

    /// <summary>
    /// First waits up to patience real seconds for Busy to clear, and continues even if it never
    /// does. It then retries StartAttack every frame for about one more second. The result goes
    /// into dGo and dWhy for Started.
    /// </summary>
    private static IEnumerator Go(Player p, Character target, bool secondary, float patience = 4f, bool topUp = true)
    {
        dGo = false;
        dWhy = "";
        float t0 = Time.realtimeSinceStartup;
        while (Busy(p).Length > 0 && Time.realtimeSinceStartup - t0 < patience)
            yield return null;
        float t1 = Time.realtimeSinceStartup;
        while (true)
        {
            if (target != null) Look(p, target.transform.position);
            var weapon = p.GetCurrentWeapon();
            var attack = weapon == null ? null : secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
            float staminaCost = 0f;
            float eitrCost = 0f;
            if (attack != null)
            {
                // Costs come from a clone bound to this player and weapon, so the weapon's shared
                // attack object is not modified.
                var probe = attack.Clone();
                probe.m_character = p;
                probe.m_weapon = weapon;
                staminaCost = probe.GetAttackStamina();
                eitrCost = probe.GetAttackEitr();
            }
            if (topUp)
            {
                p.AddStamina(999f);
                // Stamina is kept at least twice the cost plus 1; a cost of 20 forces at least 41
                // even when AddStamina left less.
                if (p.GetStamina() < staminaCost * 2f + 1f) p.m_stamina = staminaCost * 2f + 1f;
                p.AddEitr(999f);
                // Eitr is raised only for attacks that cost some.
                if (eitrCost > 0f && p.GetEitr() < eitrCost * 2f + 1f) p.m_eitr = eitrCost * 2f + 1f;
            }
            if (p.StartAttack(null, secondary))
            {
                dGo = true;
                yield break;
            }
            string busy = Busy(p);
            dWhy = (weapon == null ? "no weapon" : busy.Length > 0 ? busy : "refused")
                + ", stamina " + F(p.GetStamina(), "0") + "/" + F(p.GetMaxStamina(), "0") + " cost " + F(staminaCost, "0.#")
                + ", eitr " + F(p.GetEitr(), "0") + "/" + F(p.GetMaxEitr(), "0") + " cost " + F(eitrCost, "0.#");
            // The retry window starts after the busy wait, so a long wait does not shorten it. On
            // giving up, dGo stays false and dWhy holds the last reason.
            if (Time.realtimeSinceStartup - t1 > 1f) yield break;
            yield return null;
        }
    }

    /// <summary>
    /// Skips one frame so an attack started just before shows as running. It then waits while the
    /// attack is active or unfinished, for up to max real seconds, plus 0.15 s.
    /// </summary>
    private static IEnumerator Done(Player p, float max = 4f)
    {
        float t0 = Time.realtimeSinceStartup;
        yield return null;
        while ((p.InAttack() || p.m_currentAttack != null && !p.m_currentAttack.IsDone()) && Time.realtimeSinceStartup - t0 < max)
            yield return null;
        yield return W(0.15f);
    }

    private static string Started() => dGo ? "True" : "False (" + dWhy + ")";

    /// <summary>
    /// Spawns the prefab turned along vel and builds a player hit from the weapon plus the ammo's
    /// damage. It then calls Setup directly, returning null if the prefab has no Projectile.
    /// </summary>
    private static Projectile Shoot(Player p, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, GameObject prefab, Vector3 from, Vector3 vel)
    {
        if (prefab == null || weapon == null)
        {
            Line("  ! nothing to shoot");
            return null;
        }
        var go = Object.Instantiate(prefab, from, Quaternion.LookRotation(vel.normalized));
        var proj = go.GetComponent<Projectile>();
        if (proj == null)
        {
            ZNetScene.instance.Destroy(go);
            Line("  ! " + prefab.name + " has no Projectile");
            return null;
        }
        var hit = new HitData
        {
            m_damage = weapon.GetDamage(),
            m_skill = weapon.m_shared.m_skillType,
            m_pushForce = weapon.m_shared.m_attackForce,
            m_hitType = HitData.HitType.PlayerHit,
            m_dodgeable = true,
            m_blockable = true,
            m_backstabBonus = weapon.m_shared.m_backstabBonus
        };
        if (ammo != null) hit.m_damage.Add(ammo.GetDamage(), 1);
        hit.SetAttacker(p);
        // dFiring marks this Setup as a direct shot for DSetupPost. The finally block clears it
        // even if Setup throws.
        dFiring = true;
        try
        {
            proj.Setup(p, vel, -1f, hit, weapon, ammo);
        }
        finally
        {
            dFiring = false;
        }
        return proj;
    }

    /// <summary>
    /// For every recorded projectile that still exists, tracks whether it is returning and its
    /// closest distance to the player's centre. The time it first got stuck is recorded once.
    /// </summary>
    private static void DPoll(Player p)
    {
        foreach (var shot in dShots)
        {
            if (shot.P == null) continue;
            var mods = shot.P.GetComponent<ProjMods>();
            if (mods != null && mods.Returning)
            {
                shot.Returning = true;
                shot.Closest = Mathf.Min(shot.Closest, Vector3.Distance(shot.P.transform.position, p.GetCenterPoint()));
            }
            if (!shot.Stuck && ProjectileOps.IsStuck(shot.P))
            {
                shot.Stuck = true;
                shot.StuckAt = Time.time;
            }
        }
    }

    /// <summary>
    /// Polls once per frame for the given span of scaled game time, not real time.
    /// </summary>
    private static IEnumerator Watch(Player p, float seconds)
    {
        float end = Time.time + seconds;
        while (Time.time < end)
        {
            DPoll(p);
            yield return null;
        }
    }

    /// <summary>
    /// Returns -1 for a missing character, so it is never mistaken for a real health value.
    /// </summary>
    private static float Hp(Character c) => c != null ? c.GetHealth() : -1f;

    /// <summary>
    /// Formats with the current culture.
    /// </summary>
    private static string F(float v, string f = "0.##") => v.ToString(f);

    /// <summary>
    /// Sums every recorded hit on c since dHits was last cleared.
    /// </summary>
    private static float Took(Character c) => dHits.Where(h => h.C == c).Sum(h => h.D.GetTotalDamage());

    /// <summary>
    /// Reads the private static "patches" field of AilmentOps; the result is null if the field is
    /// not an IList.
    /// </summary>
    private static IList Pools() => Traverse.Create(typeof(AilmentOps)).Field("patches").GetValue() as IList;

    /// <summary>
    /// Uses its own Harmony id, so UnpatchSelf removes only these patches. Between groups it resets
    /// rows, clears the player and turns god mode back on.
    /// </summary>
    private static IEnumerator ReviewD(Player p)
    {
        if (nt == null) nt = new StringBuilder();
        if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
        p.SetGodMode(true);
        ErrStart();
        var h = new Harmony("pov.selftest.reviewd");
        try
        {
            try
            {
                DPatch(h);
            }
            catch (Exception e)
            {
                // A patching failure is logged and the checks still run, with whichever patches
                // were applied.
                Line("  ! patches: " + e.Message);
            }
            yield return ToArena(p);
            yield return Safe("t930 Projectiles and bombs", T930(p));
            Rows(Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
            yield return ToArena(p);
            yield return Safe("t931 Ailments", T931(p));
            Rows(Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
            // Turned off before the attack group, so forced running from earlier groups cannot
            // affect it.
            dRun = false;
            yield return ToArena(p);
            yield return Safe("t932 Attacks and stagger", T932(p));
            Rows(Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
            yield return ToArena(p);
            yield return Safe("t933 Resources, healing, oils", T933(p));
            Rows(Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
            // The craft curve needs no arena, so it runs where the player stands.
            yield return Safe("t894 Craft level curve", T894());
        }
        finally
        {
            // The finally block runs when the iterator finishes or is disposed, clearing the input
            // and armour overrides and removing the patches.
            dRun = false;
            dArmourOn = null;
            h.UnpatchSelf();
            Rows(Array.Empty<Mod>());
        }
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Logs the cost at levels 1, 2, 100 and 250 beside the expected values. The 250/1 ratio
    /// divides by at least 1, so a zero or negative level-1 cost cannot cause a division by zero.
    /// </summary>
    private static IEnumerator T894()
    {
        int[] levels = { 1, 2, 100, 250 };
        Line("  t894 craft level cost: "
            + string.Join(AgComma, levels.Select(n => "level " + n + " " + CraftLevelCost(n).ToString("0")).ToArray())
            + ", ratio 250/1 " + (CraftLevelCost(250) / Math.Max(1d, CraftLevelCost(1))).ToString("0.###")
            + " (expected " + string.Join(AgComma, levels.Select(n => ExpectedCraftLevelCost(n).ToString("0.#")).ToArray())
            + " from Linear + Quadratic x (2n-1), ratio ~3)");
        yield break;
    }
}
