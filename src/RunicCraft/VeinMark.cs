/*
 * Drives one networked seam on a once-a-second tick. Awake switches off a seam whose prefab maps
 * to a retired ore, so Update never runs for it. Otherwise each tick stops the mark for good if
 * the ZDO lacks the seeded flag, then calls Veins.Follow. Before the settled flag is set it calls
 * Veins.Settle with the seconds since Awake; after that only the owner calls Veins.Reground.
 */
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    // --- Veins: the marker on a seam ------------------------------------------------------------
    // Once a second it keeps a seeded seam following its pair, settles it, and once settled
    // re-grounds it a couple of times on the owner.
    public sealed class VeinMark : MonoBehaviour
    {
        private ZNetView nv;
        private float next, born;
        private int grounded;

        // A seam of a retired material is switched off at start, so nothing of it ever spawns.
        private void Awake()
        {
            Veins.VeinDef d = Veins.Of(Utils.GetPrefabName(gameObject));
            if (d != null && Defs.RetiredMaterial(d.Ore))
            {
                gameObject.SetActive(false);
                return;
            }
            nv = GetComponent<ZNetView>();
            // The random first tick, up to a second late, spreads out marks that load together.
            born = Time.time; next = Time.time + Random.value;
        }

        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 1.0f;
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            if (z == null || !z.GetBool(Veins.SeededKey, false)) { enabled = false; return; }
            Veins.Follow(nv);
            if (z.GetBool(Veins.SettledKey, false))
            {
                // Only successful Reground calls count, so a false return is tried again next
                // tick.
                if (grounded < 2 && nv.IsOwner() && Veins.Reground(nv)) grounded++;
                return;
            }
            Veins.Settle(nv, Time.time - born);
        }
    }
}
