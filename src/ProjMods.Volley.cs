using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

// Behaviour stamped onto projectile prefabs, carrying the shot's modifiers on every
// instance it multiplies into.
public partial class ProjMods : MonoBehaviour
{
    public int Volley;              // the thrower's live volley count, mid-volley (0 = single throw)
}
