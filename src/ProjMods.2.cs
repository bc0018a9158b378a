using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

// Behaviour stamped onto projectile prefabs, carrying the shot's modifiers on every
// instance it multiplies into.
public class ProjMods : MonoBehaviour
{
    public int Pierce;              // additional characters struck
    public int Chain;               // jumps to other targets near a struck one
    public int Split;               // extra projectiles multiplied at the impact point
    public int Bounce;              // ricochets off solid geometry
    public WeaponKind Kind;         // drawn weapon; fan-outs continue it
    public GameObject Ignore;       // always-struck object (the inflictor)
    public bool Continuation;       // multiplied children carry no charges of their own
    public bool BounceTouch;        // extra heavy-weapon touch point
    public bool Handled;            // impact already processed; suppress the prefab's effects

    // What the Return follow-through remembers from the shot, so the projectile that
    // comes back knows what it was.
    public bool NoReturn;           // a second-wind interception: proc-born, no wind left to draw
    public HashSet<Character> Hit;  // everyone struck on the way out
    public int Volley;              // the thrower's live volley count, mid-volley (0 = single throw)
    public HashSet<GameObject> Created; // everything the shot spawned
    public float DamageMult = 1f;   // damage multiplier for splits/follow-throughs

    public bool Returning;          // the Return reversal has fired - the mod watches the journey back

    // Whether the projectile is a multiplied child rather than the original shot.
    public static bool IsContinuation(Projectile p)
        => p != null && p.GetComponent<ProjMods>() is { Continuation: true };

    // A returning projectile flies past its owner without registering the arrival, so
    // the owning instance checks proximity. A ThrownFlight given a home catches
    // instead of despawning.
    void Update()
    {
        if (!Returning) return;
        var p = GetComponent<Projectile>();
        var owner = p ? p.m_owner : null;
        if (!owner || !p.m_nview || !p.m_nview.IsValid() || !p.m_nview.IsOwner()) return;
        if ((owner.GetCenterPoint() - transform.position).sqrMagnitude < 1.4f)
        {
            WaveFx.Play(WaveFx.Cue.Redirect, transform.position, Vector3.up, 0.4f);
            if (GetComponent<ThrownFlight>() is { } flight && flight.CatchHome()) return;
            ZNetScene.instance?.Destroy(gameObject);
        }
    }
}
