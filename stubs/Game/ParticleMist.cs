// Stand-in for the host game: ParticleMist, the Mistlands mist and what clears it.
using System.Collections.Generic;
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    public static void GetAllForcefields(List<Demister> fields) { }
}
