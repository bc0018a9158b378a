/*
 * Runs in-game checks as hand-written iterator objects, each stepped one yielded value at a time
 * by its caller. In ceo and sydavan, MoveNext creates the inner Run iterator on the first call,
 * but only while the state field is 0; it then forwards each step and copies the yielded value
 * into Current. ceo sets up one smelting case: it spawns the station and optional chests, loads
 * ore and fuel, polls for output, and sends a pass or fail line through its report callback. The
 * smWatch, smProduct, smSpawnCalls, smSpawnStack, smMinSec and smMade fields are reset before each
 * case's wait and read after it. sydavan exports item icons, captures sceptre screenshots, runs
 * two Smite rounds on boars, writes the log and quits the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class cel : IEnumerator<object>, IDisposable, IEnumerator
        {
            private void afcr()
            {
                // The state field is set to -1 before cleanup. The target's object is destroyed
                // through ZNetScene only when a target exists. Rows then receives a zero-length
                // array rather than null.
                afcj = -1;
                if (afcl.target != null)
                {
                    ZNetScene.instance.Destroy(afcl.target.gameObject);
                }
                Clear(afcl.p);
                Rows(Array.Empty<Mod>());
            }

            object IEnumerator<object>.Current
            {
                get { return afck; }
            }

            void IEnumerator.Reset()
            {
                // Reset is not supported, so running a test again needs a new instance.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return afck; }
            }
        }

        // One smelting case: places the station, loads it, waits and reports what came out.
        private sealed class ceo : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 means not started, -1 means running and -2 means disposed. Only a starting value
            /// of 0 lets MoveNext create Run.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            public SmeltCase c;
            public Action<bool, string> report;
            private IEnumerator<object> run;

            public ceo(int state)
            {
                this.state = state;
            }

            void IDisposable.Dispose()
            {
                // After Dispose, the state is -2 and run is null, so any later MoveNext returns
                // false without restarting.
                run?.Dispose();
                run = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                if (run == null)
                {
                    // Without this check, a disposed or already-used instance would build a fresh
                    // Run and repeat the whole case.
                    if (state != 0)
                    {
                        return false;
                    }
                    state = -1;
                    run = Run();
                }
                if (!run.MoveNext())
                {
                    return false;
                }
                // The last yielded value is kept so that both Current properties return it until
                // the next step.
                current = run.Current;
                return true;
            }

            private IEnumerator<object> Run()
            {
                Vector3 dir = Fw(p);
                // Cross(up, dir) gives a horizontal vector at right angles to dir. For dir (0,0,1)
                // it is (1,0,0). The vacuum chest goes 3 units along it and the feeding chest 2.5
                // units the other way.
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                Vector3 spot = ggd(p.transform.position + dir * 7f);
                Clear(p);
                SmeltClean(p.transform.position, SweepRadius);
                yield return W(0.6f);

                GameObject prefab = ZNetScene.instance.GetPrefab(c.Prefab);
                if (prefab == null)
                {
                    // A missing prefab is reported as a pass, marked SKIP, so a game without that
                    // station does not fail the run.
                    report(true, c.Label + ": SKIP, no prefab " + c.Prefab + " in this game");
                    yield break;
                }
                if (c.Vac.HasValue && VacuumChest.Prefab == null)
                {
                    report(true, c.Label + ": SKIP, no vacuum chest prefab");
                    yield break;
                }
                Rows(c.Mods);
                yield return W(0.3f);

                // errCount is read before the station spawns, so only errors raised during this
                // case count against it (see the difference taken further down).
                int errs0 = errCount;
                // LookRotation(-dir) turns the station to face back toward the player, who stands
                // 7 units behind the spot.
                GameObject obj = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(-dir));
                yield return W(1f);

                Smelter smelter = obj.GetComponent<Smelter>();
                ZNetView nview = smelter != null ? smelter.m_nview : null;
                if (smelter == null || nview == null || !nview.IsValid())
                {
                    report(false, c.Label + ": the station has no Smelter/ZNetView");
                    yield break;
                }
                ZDO zdo = nview.GetZDO();
                if (c.Owned)
                {
                    obj.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                }
                // A positive c.Sec overrides the prefab's time per product; otherwise the prefab
                // value is kept. Either way, secCase is the value later compared against secNow.
                float secCase = c.Sec > 0f ? c.Sec : smelter.m_secPerProduct;
                smelter.m_secPerProduct = secCase;
                if (c.Stack)
                {
                    smelter.m_spawnStack = true;
                }
                smWatch = smelter;
                smProduct = c.Product;
                smSpawnCalls = smSpawnStack = 0;
                // float.MaxValue stands for "no product time seen yet". Both secOk and speedOk
                // treat it separately.
                smMinSec = float.MaxValue;
                smMade.Clear();
                Container takenBy = null;
                Container feedFrom = null;
                GameObject vault;

                if (c.Vac.HasValue)
                {
                    vault = UnityEngine.Object.Instantiate(VacuumChest.Prefab, ggd(spot + side * 3f), Quaternion.LookRotation(-dir));
                    yield return W(0.8f);

                    takenBy = vault.GetComponent<Container>();
                    VacuumChest.Set(takenBy, 8f, c.Vac.Value);
                    if (c.VacFull)
                    {
                        Inventory full = takenBy.GetInventory();
                        // Stone is added until no empty slot is left, with at most 400 attempts so
                        // the loop always ends.
                        for (int i = 0; i < 400 && full.GetEmptySlots() > 0; i++)
                        {
                            full.AddItem("Stone", 50, 1, 0, 0L, "", false, false);
                        }
                    }
                    yield return W(0.3f);
                }

                if (c.Feed)
                {
                    vault = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), ggd(spot - side * 2.5f), Quaternion.LookRotation(-dir));
                    yield return W(0.8f);

                    // The feeding chest gets the player as creator. Its ore and optional fuel are
                    // the only inputs in the Feed mode, since the loading block below is skipped.
                    vault.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                    feedFrom = vault.GetComponent<Container>();
                    feedFrom.GetInventory().AddItem(c.Ore, c.NOre, 1, 0, 0L, "", false, false);
                    if (c.Fuel != null)
                    {
                        feedFrom.GetInventory().AddItem(c.Fuel, c.NFuel, 1, 0, 0L, "", false, false);
                    }
                }

                var start = SmeltCount(p, c.Product, spot);
                // before adds up the product counts on the ground, in chests and in the pack near
                // the spot. made subtracts it, so items already present do not count.
                int before = start.Item1 + start.Item2 + start.Item3;

                if (!c.Feed)
                {
                    if (c.Rpc)
                    {
                        // The RPC path clamps to the station limits. For example, NOre 20 with
                        // m_maxOre 10 sends 10 RPC_AddOre calls. Fuel is clamped to m_maxFuel the
                        // same way.
                        int ores = Mathf.Min(c.NOre, smelter.m_maxOre);
                        for (int i = 0; i < ores; i++)
                        {
                            nview.InvokeRPC("RPC_AddOre", c.Ore, false);
                        }
                        if (c.Fuel != null)
                        {
                            for (int i = 0; i < Mathf.Min(c.NFuel, smelter.m_maxFuel); i++)
                            {
                                nview.InvokeRPC("RPC_AddFuel");
                            }
                        }
                        yield return W(0.4f);
                    }
                    else
                    {
                        // The item path puts the ore and fuel in the pack, then calls the
                        // smelter's OnAddOre and OnAddFuel by reflection with the player as the
                        // second argument. These loops are not clamped to the station limits.
                        Inventory pack = p.GetInventory();
                        pack.AddItem(c.Ore, c.NOre, 1, 0, 0L, "", false, false);
                        if (c.Fuel != null)
                        {
                            pack.AddItem(c.Fuel, c.NFuel, 1, 0, 0L, "", false, false);
                        }
                        var addOre = AccessTools.Method(typeof(Smelter), "OnAddOre");
                        var addFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
                        for (int i = 0; i < c.NOre; i++)
                        {
                            addOre.Invoke(smelter, new object[] { null, p, null });
                            yield return W(0.1f);
                        }
                        if (c.Fuel != null)
                        {
                            for (int i = 0; i < c.NFuel; i++)
                            {
                                addFuel.Invoke(smelter, new object[] { null, p, null });
                                yield return W(0.1f);
                            }
                        }
                    }
                }

                // The queue size and stored fuel are read after loading; they feed expect and the
                // fuel-use check.
                int queued = smelter.GetQueueSize();
                float fuel0 = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                if (c.Skip)
                {
                    // Skip sets the stored start time to one hour before the current network time.
                    zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-3600.0).Ticks);
                }
                string bonusSmelt = Credit.Bonus(nview, "smelt").ToString("0.##");
                string bonusBar = Credit.Bonus(nview, "bar").ToString("0.##");
                // In Feed mode the ore count stands in for the queue. Fuel then caps the count:
                // with queued 10, fuel 6 and fuelPerProduct 2, expect is min(10, 3) = 3. The
                // +0.001 keeps a fuel reading such as 5.9999 from flooring to 2. Factor 2 then
                // makes it 6.
                int expect = c.Feed ? c.NOre : queued;
                if (c.Fuel != null && smelter.m_fuelPerProduct > 0)
                {
                    float fuelHave = c.Feed ? c.NFuel : fuel0;
                    expect = Mathf.Min(expect, Mathf.FloorToInt(fuelHave / smelter.m_fuelPerProduct + 0.001f));
                }
                expect *= c.Factor;

                float waited = 0f;
                // The product is polled once per step, up to c.Wait steps, and the loop stops
                // early once the new output reaches expect. When expect is 0, it never stops early
                // and waits the full time.
                while (waited < c.Wait)
                {
                    yield return W(1f);
                    waited++;
                    var now = SmeltCount(p, c.Product, spot);
                    int sofar = now.Item1 + now.Item2 + now.Item3 - before;
                    if (sofar >= expect && expect > 0)
                    {
                        break;
                    }
                }
                yield return W(0.5f);

                var counts = SmeltCount(p, c.Product, spot);
                int made = counts.Item1 + counts.Item2 + counts.Item3 - before;
                // alive counts the entries in smMade whose network view is still valid, as opposed
                // to the raw smMade.Count also shown in the report.
                int alive = smMade.Count(d => d != null && d.m_nview != null && d.m_nview.IsValid());
                int queueLeft = smelter.GetQueueSize();
                float fuelLeft = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                int held = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
                float secNow = smelter.m_secPerProduct;
                // -1 marks a case without a feeding chest.
                int oreLeft = feedFrom != null ? SmeltShared(c.Ore, feedFrom, null) : -1;
                // The time per product must be unchanged from secCase, and any recorded time per
                // product must be positive.
                bool secOk = Mathf.Abs(secNow - secCase) < 0.001f && (smMinSec == float.MaxValue || smMinSec > 0f);
                int errs = errCount - errs0;
                // Without a vacuum chest, this is true and does not affect the message.
                bool takes = !c.Vac.HasValue || VacuumChest.Takes(c.Vac.Value, VacuumChest.Classify(c.Product, smelter));
                string where = string.Format("ground {0}, chests {1}, pack {2}", counts.Item1, counts.Item2, counts.Item3);
                string vac = c.Vac.HasValue ? string.Format(", vacuum chest takes it {0}{1}, in it {2}", takes, c.VacFull ? " (full)" : "", SmeltShared(c.Product, takenBy, null)) : "";
                string fed = c.Feed ? string.Format(", ore left in the feeding chest {0} of {1}", oreLeft, c.NOre) : "";
                // expect must be positive, so a case that queued nothing fails even when nothing
                // was expected.
                bool ok = expect > 0 && made >= expect && secOk && errs == 0;
                string fuelNote = "";
                if (c.Speed >= 0f && c.Fuel != null && made > 0 && smelter.m_fuelPerProduct > 0)
                {
                    // For example, secCase 30 and Speed 0.5 give secFast 20. With fuelPerProduct 1
                    // and made 4, slack is 1/20/4 + 0.05 = 0.0625, so fuelEach must fall within
                    // 0.9375 to 1.0625.
                    float secFast = secCase / (1f + c.Speed);
                    float fuelEach = (fuel0 - fuelLeft) / made;
                    float slack = smelter.m_fuelPerProduct / secFast / made + 0.05f;
                    bool fuelOk = Mathf.Abs(fuelEach - smelter.m_fuelPerProduct) <= slack;
                    // && binds tighter than ||. A Speed of 0 or less passes; otherwise a time per
                    // product must have been recorded and lie within 0.01 of secFast.
                    bool speedOk = c.Speed <= 0f || smMinSec != float.MaxValue && Mathf.Abs(smMinSec - secFast) < 0.01f;
                    // The non-short-circuit & evaluates both flags; ok stays true only if both
                    // pass.
                    ok &= fuelOk & speedOk;
                    fuelNote = string.Format("; fuel per product {0:0.##} (recipe {1}, allowed ±{2:0.##}) {3}, time per product {4:0.##} s {5}", fuelEach, smelter.m_fuelPerProduct, slack, fuelOk ? "ok" : "WRONG", secFast, speedOk ? "ok" : "WRONG");
                }
                report(ok,
                    string.Format("{0}: queued {1} {2}{3}, queue left {4}, held for a stack {5}; ", c.Label, queued, c.Ore, c.Fuel != null ? string.Format(", fuel {0:0.#} -> {1:0.#} {2}", fuel0, fuelLeft, c.Fuel) : "", queueLeft, held)
                    + string.Format("Spawn x{0} (stack {1}), made {2}, alive {3}; out {4} ({5}){6}{7}, expected {8} after {9:0} s; ", smSpawnCalls, smSpawnStack, smMade.Count, alive, made, where, vac, fed, expect, waited)
                    + string.Format("sec/product {0:0.##} -> fastest {1}, after {2:0.##}; furnace bonus smelt {3}, bar {4}; errors +{5}{6}", secCase, smMinSec == float.MaxValue ? "-" : smMinSec.ToString("0.###"), secNow, bonusSmelt, bonusBar, errs, fuelNote));
                // smWatch is cleared before the area sweep, after all counts have been taken.
                smWatch = null;
                SmeltClean(p.transform.position, SweepRadius);
                yield return W(0.4f);
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return current; }
            }
        }

        // Icons, model and swing shots of the sceptre, then two strike rounds on boars; writes the log and quits.
        private sealed class sydavan : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;
            public Player p;
            private IEnumerator<object> run;

            public sydavan(int state)
            {
                this.state = state;
            }

            void IDisposable.Dispose()
            {
                run?.Dispose();
                run = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                if (run == null)
                {
                    if (state != 0)
                    {
                        return false;
                    }
                    state = -1;
                    run = Run();
                }
                if (!run.MoveNext())
                {
                    return false;
                }
                current = run.Current;
                return true;
            }

            private IEnumerator<object> Run()
            {
                var log = new StringBuilder();
                // Names whose prefab, ItemDrop, item data or icon is missing are skipped without a
                // log line.
                foreach (string name in new string[] { "Club", "MaceBronze", "MaceIron", "SledgeStagbreaker", "AxeBronze", "StaffFireball" })
                {
                    Sprite icon = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                    if (icon == null)
                    {
                        continue;
                    }
                    Rect rect = icon.textureRect;
                    // The whole atlas texture is blitted to a temporary render texture and made
                    // active, because ReadPixels reads from the active render target rather than
                    // from the source texture.
                    RenderTexture tmp = RenderTexture.GetTemporary(icon.texture.width, icon.texture.height, 0, RenderTextureFormat.ARGB32);
                    Graphics.Blit(icon.texture, tmp);
                    RenderTexture prev = RenderTexture.active;
                    RenderTexture.active = tmp;
                    var tex = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.ARGB32, false);
                    // Texture-rect y counts from the bottom edge of the atlas, the same edge the
                    // read uses, so it is taken as is. For example, a rect at y 100 with height 64
                    // is read from y 100.
                    tex.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
                    tex.Apply();
                    // The previous render target is restored and the temporary one released before
                    // the file is written.
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(tmp);
                    // With Out set to "run", the file is "run-icon-Club.png". With Out empty, the
                    // name starts with "-icon-" in the working directory.
                    File.WriteAllBytes((string.IsNullOrEmpty(Out) ? "" : Out) + "-icon-" + name + ".png", tex.EncodeToPNG());
                    UnityEngine.Object.Destroy(tex);
                    log.AppendLine("icon " + name + ": " + rect.width + "x" + rect.height);
                }

                GameObject sceptre = ObjectDB.instance.GetItemPrefab("PT_SceptrePious");
                // The log records whether the sceptre prefab exists and whether any recipe
                // produces it.
                log.AppendLine("item: " + (sceptre != null) + ", recipe: " + ObjectDB.instance.m_recipes.Any(r => r.m_item != null && r.m_item.name == "PT_SceptrePious"));
                ItemDrop.ItemData data = sceptre?.GetComponent<ItemDrop>()?.m_itemData;
                log.AppendLine("weapon damage total: " + (data == null ? "-" : data.GetDamage().GetTotalDamage().ToString("0.##"))
                    + ", skill " + data?.m_shared.m_skillType
                    + ", profile " + WeaponAffixes.For(data, false, false, null).Combat);
                p.GetInventory().AddItem("PT_SceptrePious", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                // The first inventory item accepted by Sceptres.Is is equipped. If none matches,
                // held stays null and is still passed to Smite.Cast below.
                ItemDrop.ItemData held = p.GetInventory().GetAllItems().FirstOrDefault(x => Sceptres.Is(x));
                if (held != null)
                {
                    p.EquipItem(held, true);
                }
                yield return new WaitForSecondsRealtime(1f);

                // Screenshot names use Out as a prefix, or a "pov-shot" prefix under the BepInEx
                // config path when Out is empty.
                string shot = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
                if (GameCamera.instance != null && sceptre != null)
                {
                    Transform cam = GameCamera.instance.transform;
                    Transform attach = sceptre.transform.Find("attach");
                    if (attach != null)
                    {
                        // The model's attach child is placed 1.1 units ahead of the camera and 0.1
                        // below. It is rotated so that its forward axis points along the camera's
                        // right.
                        GameObject model = UnityEngine.Object.Instantiate(attach.gameObject, cam.position + cam.forward * 1.1f - cam.up * 0.1f, Quaternion.LookRotation(cam.right, cam.up));
                        model.SetActive(true);
                        yield return new WaitForSecondsRealtime(0.6f);

                        ScreenCapture.CaptureScreenshot(shot + "-model.png");
                        yield return new WaitForSecondsRealtime(0.3f);

                        // The Unity null check covers the case where the copy was destroyed during
                        // the waits.
                        if (model != null)
                        {
                            UnityEngine.Object.Destroy(model);
                        }
                    }
                }

                log.AppendLine("attack animation: " + held?.m_shared.m_attack.m_attackAnimation);
                GameCamera camera = GameCamera.instance;
                if (camera != null)
                {
                    camera.m_distance = 3.2f;
                }
                p.StartAttack(null, false);
                // The four shots are 0.2 s apart in real time and are named 0.2 to 0.8 after the
                // elapsed time since StartAttack.
                foreach (float at in new float[] { 0.2f, 0.4f, 0.6f, 0.8f })
                {
                    yield return new WaitForSecondsRealtime(0.2f);
                    ScreenCapture.CaptureScreenshot(shot + "-swing-" + at.ToString("0.0") + ".png");
                }
                yield return new WaitForSecondsRealtime(1.5f);

                for (int round = 0; round < 2; round++)
                {
                    var names = new aou();
                    // Round 0 runs with 0 extra targets and round 1 with 2. The value is set back
                    // to 0 after the loop.
                    Smite.TestTargets = round == 0 ? 0 : 2;
                    var boars = new List<Character>();
                    GameObject boar = ZNetScene.instance.GetPrefab("Boar");
                    for (int i = 0; i < 3; i++)
                    {
                        // The three boars stand at 4, 6.5 and 9 units ahead, offset -2, 0 and +2
                        // units to the side.
                        Vector3 pos = p.transform.position + p.transform.forward * (4f + i * 2.5f) + p.transform.right * (i - 1) * 2f;
                        GameObject spawned = UnityEngine.Object.Instantiate(boar, pos, Quaternion.identity);
                        boars.Add(spawned.GetComponent<Character>());
                    }
                    yield return new WaitForSecondsRealtime(1.5f);

                    foreach (Character d in boars)
                    {
                        d.GetComponent<MonsterAI>()?.SetHuntPlayer(false);
                    }
                    // The health before the strike is stored on names. Its rnh method turns each
                    // boar into the text joined into the round's log line.
                    names.before = boars.Select(d => d.GetHealth()).ToList();
                    // Only the first boar is passed as the target.
                    Smite.Cast(p, held, new List<Character> { boars[0] });
                    yield return new WaitForSecondsRealtime(0.1f);

                    ScreenCapture.CaptureScreenshot(shot + "-smite-" + round + ".png");
                    yield return new WaitForSecondsRealtime(0.6f);

                    log.AppendLine("round " + round + " (extra targets " + Smite.TestTargets + "): " + string.Join(AgComma, boars.Select<Character, string>(names.rnh)));
                    foreach (Character d in boars)
                    {
                        // Boars that no longer exist are skipped before destruction through
                        // ZNetScene.
                        if (d != null)
                        {
                            ZNetScene.instance.Destroy(d.gameObject);
                        }
                    }
                    yield return new WaitForSecondsRealtime(0.5f);
                }

                Smite.TestTargets = 0;
                // The log file is written only when Out is set. Icons and screenshots are still
                // written when it is empty.
                if (!string.IsNullOrEmpty(Out))
                {
                    File.WriteAllText(Out, log.ToString());
                }
                Say("опись записана: " + Out);
                Application.Quit();
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return current; }
            }
        }

        private sealed partial class ceq : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int afes;
            private object afet;
            public Player p;
            private sd afeu;
            private List<SoakMinute> afev;
            private List<GameObject> afew;
            private List<Character> afex;
            private List<GameObject> afey;
            private Vector3 afez;
            private Vector3 affa;
            private Vector3 affb;
            private ItemDrop.ItemData affc;
            private Smelter affd;
            private Traverse affe;
            private bool afff;
            private float affg;
            private float affh;
            private float affi;
            private int affj;
            private int affk;
            private bool affl;
            private SoakMinute affm;

            public ceq(int a)
            {
                afes = a;
            }

            void IDisposable.Dispose()
            {
                // affn runs only when the state field is -3 or 1 at disposal; any other state
                // skips it.
                int a = afes;
                if (a == -3 || a == 1)
                {
                    affn();
                }
                // The references are dropped and the state is set to -2, so the disposed instance
                // no longer keeps these objects reachable.
                afeu = null;
                afev = null;
                afew = null;
                afex = null;
                afey = null;
                affc = null;
                affd = null;
                affe = null;
                affm = null;
                afes = -2;
            }
        }
    }
}
