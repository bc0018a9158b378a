/*
 * Runs one coroutine of checks in a fixed order: a spawned dummy, the skill tree window, a
 * buildable training dummy, the food/potion HUD block and a wielded Lantern. Each step yields
 * waits so the game can apply its effect before the result is read back. Every check adds its bps
 * result to one counter, and the closing line reports OK only when nothing was added. A check
 * whose precondition is missing writes a SKIP line and adds nothing. Error capture starts first
 * and stops last, and the player is cleared before and after so the steps start from the same
 * state.
 */
using System;
using System.Collections;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator DummyUiStep(Player p)
        {
            ErrStart();
            var bad = 0;
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);
            Line("  " + Dummy.Spawn("Draugr"));
            yield return W(1f);
            // Every dummy within 8 m is tested and the last one found wins, so dummies farther
            // away in the arena are ignored.
            var target = null as Dummy;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (Dummy.Is(c) && Vector3.Distance(c.transform.position, p.transform.position) < 8f) target = c.GetComponent<Dummy>();
            }
            if (target == null)
            {
                Line("  t1417: SKIP, no dummy");
            }
            else
            {
                // Three 40-slash hits 0.4 s apart give the five-second rate something to average,
                // and the extra wait afterwards lets the values land in the ZDO before they are
                // read.
                for (int i = 0; i < 3; i++)
                {
                    HitData h = new HitData();
                    h.m_damage.m_slash = 40f;
                    h.SetAttacker(p);
                    h.m_point = target.C.GetCenterPoint();
                    h.m_dir = p.transform.forward;
                    target.C.Damage(h);
                    yield return W(0.4f);
                }
                yield return W(0.4f);
                ZDO z = target.C.m_nview.GetZDO();
                float last = z.GetFloat("pt_dummy_last", 0f);
                float d = z.GetFloat("pt_dummy_dps", 0f);
                // The readout must be positive and its rate must match the owner's own Dps5 to
                // within 0.1.
                bad += Ok(last > 0f && d > 0f && Mathf.Abs(d - target.Dps5()) < 0.1f, $"t1417 dummy readout in its ZDO (what a client reads): last hit {last:0.#}, over 5 s {d:0.#}/s, owner's own {target.Dps5():0.#}/s (expected > 0, equal)");
                bool covBefore = Dummy.Covered();
                TreeWindow.Ensure();
                TreeWindow.Instance.Open();
                // Realtime waits use unscaled time, so they still elapse if opening the window
                // changes the time scale.
                yield return new WaitForSecondsRealtime(1.5f);
                bool covOpen = Dummy.Covered();
                yield return Shot("dummy-under-tree", ArenaBumpsMax);
                TreeWindow.Instance.Close();
                yield return new WaitForSecondsRealtime(0.5f);
                // Passes only for the sequence shown, hidden, shown: uncovered before Open,
                // covered while open, uncovered again after Close.
                bad += Ok(!covBefore && covOpen && !Dummy.Covered(), $"t1421 plate hidden while the tree is open: before {!covBefore}, tree open {!covOpen}, after {!Dummy.Covered()} (shown, hidden, shown)");
                Dummy.Clear();
                yield return W(ArenaBumpsMax);
            }
            GameObject dum = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
            Character dummy = null as Character;
            if (dum == null)
            {
                Line("  t1422: SKIP, no piece_TrainingDummy in this game");
            }
            else
            {
                // Spawned 3 m ahead of the player, with no rotation.
                GameObject pObj = UnityEngine.Object.Instantiate(dum, p.transform.position + p.transform.forward * 3f, Quaternion.identity);
                yield return W(0.5f);
                dummy = pObj.GetComponentInChildren<Character>();
                if (dummy == null)
                {
                    Line("  t1422: SKIP, the dummy is not a creature");
                }
                else
                {
                    HitData hb = new HitData();
                    hb.m_damage.m_blunt = 100000f;
                    hb.SetAttacker(p);
                    hb.m_point = dummy.GetCenterPoint();
                    // A 100000 blunt blow from the player is expected to leave the dummy alive.
                    dummy.Damage(hb);
                    yield return W(0.5f);
                    bool alive = dummy != null && !dummy.IsDead();
                    // The hit built with 1e10 is the one this check treats as the hammer's
                    // removal, after which the dummy must be dead or destroyed. Unity's overloaded
                    // null lets a destroyed object count as gone.
                    dummy.Damage(new HitData(1e10f));
                    yield return W(1.5f);
                    bool gone = dummy == null || dummy.IsDead();
                    bad += Ok(alive && gone, $"t1422 training dummy: a player's 100000 blow kept it {alive}, the hammer's removal hit took it away {gone} (expected both)");
                    // A dummy that survived is removed through ZNetScene, so the check leaves no
                    // networked piece behind.
                    if (dummy != null) ZNetScene.instance.Destroy(dummy.gameObject);
                }
            }
            Hud h2 = Hud.instance;
            Give(p, "CookedLoxMeat");
            ItemDrop.ItemData pot = Give(p, "MushroomMagecap");
            if (pot != null) p.EatFood(pot);
            yield return W(1.5f);
            // If max eitr stays at 1 or below after eating, there is no bar to measure and the
            // check is skipped.
            if (p.GetMaxEitr() <= 1f || h2 == null || !h2.m_eitrBarRoot)
            {
                Line("  t1389: SKIP, no eitr bar (max eitr " + p.GetMaxEitr() + ")");
            }
            else
            {
                // The block's rect is taken at full eitr and again after 85% is used. For a
                // 1920-wide screen, the check needs both to start within 2 px of each other and
                // left of x=768.
                p.AddEitr(9999f);
                HudCells.Dirty();
                yield return W(1.5f);
                Rect full = HudCells.ScreenRect;
                p.UseEitr(p.GetEitr() * 0.85f);
                yield return W(1.5f);
                Rect low = HudCells.ScreenRect;
                yield return Shot("hud-low-eitr", 0.2f);
                bad += Ok(full.width > 0f && Mathf.Abs(low.xMin - full.xMin) < 2f && low.xMin < Screen.width * 0.4f, $"t1389 food/potion block at full eitr x={full.xMin:0}, at 15% eitr x={low.xMin:0} (screen {Screen.width}; expected the same, in the left part)");
            }
            Clear(p);
            yield return W(ArenaBumpsMax);
            var unwield = Give(p, "Lantern");
            if (unwield == null)
                Line("  t1424: SKIP, no Lantern");
            else
            {
                // After the Lantern is wielded, the three bpt steps run in this order, each one
                // finishing before the next starts.
                yield return Wield(p, unwield, 4f);
                var lantern = new LanternRun();
                yield return lantern.Lantern("no node", 0f);
                yield return lantern.Lantern("+50% light", 0.5f);
                yield return lantern.Lantern("node off again", 0f);
                bad += lantern.bad;
            }
            Clear(p);
            Rows();
            Line("  dummyui: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
