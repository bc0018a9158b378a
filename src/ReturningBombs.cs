/*
 * Gives each local-player bomb a one-use ticket when it is set up, and exposes that ticket to
 * blasts created while the bomb's hit is being processed. The first such blast to fire spends the
 * ticket to spawn a return bomb. The return bomb flies straight back to the thrower under its own
 * movement code and, on arrival, spawns a copy of the blast marked as an echo. Blasts configured
 * here can also hit their owner. Configure only links a blast to a ticket while a bomb's OnHit is
 * running, since that is the only time a ticket is current.
 */
using HarmonyLib;
using UnityEngine;
namespace PassiveTree
{
// Bomb hits hand a ticket to the blasts they cause.
// One thrown bomb therefore creates one delayed return bomb while extra echoes remain normal AoE.
public static partial class ReturningBombs
{
    /// <summary>
    /// Start returns true only on its first call, so however many blasts share a ticket, only one
    /// of them can launch a return bomb.
    /// </summary>
    internal sealed class Ticket { public bool Started; public GameObject ProjectilePrefab; public bool Start() { if (Started) return false; Started = true; return true; } }
    /// <summary>
    /// Ticket of the bomb whose OnHit is running, and null outside that call; being thread-static,
    /// each thread sees its own value.
    /// </summary>
    [System.ThreadStatic] private static Ticket current;
    private sealed class BombSource : MonoBehaviour { public Ticket Value; }
    private sealed class Dangerous : MonoBehaviour { }
    public sealed class ReturnEcho : MonoBehaviour { }
    /// <summary>
    /// False when there is no current progress.
    /// </summary>
    private static bool Enabled { get { return Progress.Current?.Stats.Has(Stat.BombReturnBlast) ?? false; } }

    /// <summary>
    /// Only the local player's own bomb-kind throws get a ticket. Projectiles that already carry
    /// BombFlight are skipped, so a return bomb never earns a ticket of its own. The ticket keeps
    /// the weapon's attack projectile prefab, which Launch later instantiates; with no such prefab,
    /// no ticket is attached.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    private static class TrackBomb { private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        { if (owner != Player.m_localPlayer || !Enabled || WeaponAffixes.For(item).Kind != WeaponKind.Bombs
            || __instance.GetComponent<BombFlight>() != null) return; var projectile=item!=null?item.m_shared.m_attack?.m_attackProjectile:null;
          if (projectile != null) __instance.gameObject.AddComponent<BombSource>().Value = new Ticket { ProjectilePrefab = projectile }; } }

    /// <summary>
    /// The outer ticket is saved in __state and put back by the Finalizer, which runs even if OnHit
    /// throws, so nested hits restore the outer value. Return bombs skip the original OnHit
    /// entirely.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static class HitContext
    { private static bool Prefix(Projectile __instance, out Ticket __state)
      { __state = current; if (__instance.GetComponent<BombFlight>() != null) return false;
        current = __instance.GetComponent<BombSource>()?.Value; return true; }
      private static void Finalizer(Ticket __state) { current = __state; } }

    /// <summary>
    /// A blast gets self-damage when the perk is active or the blast is an echo. Extra echoes drop
    /// any ticket they carry and stop there, so they stay plain area damage. Otherwise a non-echo
    /// blast created while a ticket is current stores a snapshot of the throw; HitData is cloned so
    /// later changes to the caller's copy do not reach the return bomb.
    /// </summary>
    internal static void Configure(Aoe blast, Character owner, Vector3 velocity, float noise, HitData hit,
        ItemDrop.ItemData item, ItemDrop.ItemData ammo, bool extraEcho)
    { if (!Enabled && blast.GetComponent<ReturnEcho>() == null) return;
      if (blast.GetComponent<Dangerous>() == null) blast.gameObject.AddComponent<Dangerous>();
      blast.m_hitOwner = true;
      if (extraEcho) { var source=blast.GetComponent<BlastSource>(); if (source != null) source.Ticket = null; return; }
      if (blast.GetComponent<ReturnEcho>() != null || current == null) return;
      var data = blast.gameObject.AddComponent<BlastSource>(); data.Ticket = current; data.Blast = blast; data.Owner = owner;
      data.Hit = hit?.Clone(); data.Item = item; data.Ammo = ammo; data.Noise = noise; data.Velocity = velocity; }

    private sealed partial class BlastSource : MonoBehaviour
    { public Ticket Ticket; public Aoe Blast; public Character Owner; public HitData Hit; public ItemDrop.ItemData Item, Ammo; public float Noise; public Vector3 Velocity; }

    /// <summary>
    /// Launch runs after a blast initiates and after a trigger hit that the original reports as
    /// successful; the ticket turns whichever call comes second into a no-op.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "Initiate")]
    private static class AfterExplosion { private static void Postfix(Aoe __instance) { Launch(__instance); } }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    private static class AfterTriggerHit { private static void Postfix(Aoe __instance, bool __result) { if (__result) Launch(__instance); } }

    // Exactly one return bomb per impact.
    private static void Launch(Aoe aoe)
    { var source=aoe.GetComponent<BlastSource>();
      // Start is checked last, so a blast that fails any other guard does not use up the ticket.
      if (source == null || source.Ticket == null || source.Owner == null || source.Owner != Player.m_localPlayer
          || source.Owner.IsDead() || (aoe.m_nview != null && !aoe.m_nview.IsOwner()) || !source.Ticket.Start()) return;
        // The registered prefab with the blast's name is kept so BombFlight can spawn the echo
        // from it.
        var blast=ZNetScene.instance.GetPrefab(Utils.GetPrefabName(aoe.gameObject));
        if (blast == null) { Plugin.Log?.LogWarning("Returning bomb: missing registered blast prefab"); return; }
        var bomb=Object.Instantiate(source.Ticket.ProjectilePrefab, aoe.transform.position, aoe.transform.rotation);
      var projectile=bomb.GetComponent<Projectile>(); if (projectile==null) { ZNetScene.instance.Destroy(bomb); return; }
      // BombFlight is added before Setup so the TrackBomb postfix sees it and attaches no new
      // ticket.
      var flight=bomb.AddComponent<BombFlight>(); projectile.Setup(source.Owner, source.Velocity, source.Noise, source.Hit, source.Item, source.Ammo);
      // Spawns, item drops, gravity, drag and sticking are turned off, so only BombFlight moves it
      // and it leaves nothing behind. Speed is at least 10; for example, a throw at 6 m/s returns
      // at 10 m/s.
      projectile.m_spawnItem=null; projectile.m_respawnItemOnHit=false; projectile.m_spawnOnHit=null;
      projectile.m_randomSpawnOnHit.Clear(); projectile.m_spawnOnTtl=false; projectile.m_gravity=projectile.m_drag=0f;
      projectile.m_ttl=30f; projectile.m_attachToRigidBody=projectile.m_attachToClosestBone=false;
      flight.Initialize(projectile, source.Owner, blast, source.Hit, source.Item, source.Ammo, source.Noise, Mathf.Max(10f, source.Velocity.magnitude)); }

    /// <summary>
    /// For return bombs the original FixedUpdate never runs, and only the network owner advances
    /// the flight.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    private static class FlightUpdate { [HarmonyPriority(Priority.First)] private static bool Prefix(Projectile __instance)
        { var flight=__instance.GetComponent<BombFlight>(); if (flight == null) return true;
          if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner()) flight.Step(Time.fixedDeltaTime);
          return false; } }

    public sealed class BombFlight : MonoBehaviour
    { private Projectile p; private Character owner; private GameObject blastPrefab; private HitData hit;
      private ItemDrop.ItemData item, ammo; private float noise, speed, elapsed; private bool done;
      public void Initialize(Projectile projectile, Character character, GameObject blast, HitData original,
          ItemDrop.ItemData source, ItemDrop.ItemData ammunition, float hitNoise, float velocity)
      { p=projectile; owner=character; blastPrefab=blast; hit=original?.Clone(); item=source; ammo=ammunition; noise=hitNoise; speed=velocity; }
      public void Step(float dt)
      { if (done || p==null) return; elapsed+=dt;
        // The flight ends without a blast if the owner is gone or dead, or after 30 s, matching
        // m_ttl.
        if (owner==null || owner.IsDead() || elapsed >= 30f) { done=true; ZNetScene.instance.Destroy(gameObject); return; }
        Vector3 before=transform.position, target=owner.GetCenterPoint();
        Vector3 now=Vector3.MoveTowards(before, target, speed*dt); transform.position=now;
        // m_vel is taken from the actual displacement so the bomb faces along its path; rotation
        // is left unchanged when nearly still. At speed 10 and dt 0.02 it covers 0.2 m per step.
        p.m_vel=(now-before)/Mathf.Max(.001f,dt); if (p.m_vel.sqrMagnitude>.01f) transform.rotation=Quaternion.LookRotation(p.m_vel);
        // Within 0.4 m of the owner's center it detonates once.
        if (Vector3.Distance(now,target)>.4f) return; done=true;
        var echo=Object.Instantiate(blastPrefab, now, Quaternion.identity); echo.AddComponent<ReturnEcho>();
        // The echo is set up at zero velocity with triggers, after-TTL hits and skill gain
        // disabled, its init flag set and its activation timer zeroed; a prefab without an Aoe is
        // destroyed.
        var aoe=echo.GetComponent<Aoe>(); if (aoe!=null) { aoe.Setup(owner, Vector3.zero, noise, hit, item, ammo); aoe.m_useTriggers=false; aoe.m_hitAfterTtl=false; aoe.m_initRun=true; aoe.m_activationTimer=0f; aoe.m_canRaiseSkill=false; }
        else ZNetScene.instance.Destroy(echo); ZNetScene.instance.Destroy(gameObject); }
    }

    /// <summary>
    /// For Dangerous blasts with an owner, hits on the owner are decided here: the blast hits when
    /// it hits characters at all, unless it is dodgeable and the owner is dodge-invincible. Any
    /// other target falls through to the original check.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "ShouldHit")]
    private static class HitYourself { private static bool Prefix(Aoe __instance, Collider collider, ref bool __result)
        { if (__instance.GetComponent<Dangerous>()==null || __instance.m_owner==null) return true;
          var target=Projectile.FindHitObject(collider)?.GetComponent<Character>(); if (target != __instance.m_owner) return true;
          __result=__instance.m_hitCharacters && (!__instance.m_dodgeable || !target.IsDodgeInvincible()); return false; } }
}

}
