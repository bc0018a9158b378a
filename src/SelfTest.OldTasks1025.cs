/*
 * Runs a chain of in-game self-tests as a resumable enumerator. Each MoveNext call runs one step
 * chosen by ahhc, stores the next state and a value in ahhd, and returns true; Finish returns
 * false to end the run. Steps check a ring's saved fire-resistance affix and the tree window
 * summary, projectile damage and shot bonuses, four evasion cases, and grouped sunken-chest map
 * pins. Later steps need the player, ring, window, minimap and pin state kept in the ah-prefixed
 * fields by earlier ones. Each check passes a condition and a labelled message to ahhe.qgd, and
 * Finish reports ahhe.bad.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class cjh : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
    {
        bool System.Collections.IEnumerator.MoveNext()
        {
            // Every path that ends normally sets tu to true before break. If a step throws, tu
            // stays false and the finally block disposes the enumerator.
            bool tu = false;

            // Result of this MoveNext: true while steps remain, false once Finish or the default
            // case is reached.
            bool a;

            try
            {
                // ahhc names the step to run. Each step first sets it to -1 (or -3 once the map
                // pin stage starts), so a call that re-enters an unfinished step falls through to
                // default and returns false.
                switch (this.ahhc)
                {
                    // First step: builds a fresh ahhe holding the player, resets its bad count to
                    // 0, clears the player and its rows, turns on god mode, and keeps the ToArena
                    // result in ahhd.
                    case 0:
                        this.ahhc = -1;
                        this.ahhe = new SelfTest.wz();
                        this.ahhe.p = this.p;

                        // ErrStart here pairs with ErrStop in Finish, whose result is printed on
                        // the last report line.
                        SelfTest.ErrStart();
                        this.ahhe.bad = 0;
                        SelfTest.Clear(this.ahhe.p);
                        SelfTest.Rows();
                        this.ahhe.p.SetGodMode(true);
                        this.ahhd = SelfTest.ToArena(this.ahhe.p);
                        this.ahhc = 1;

                        a = true;

                        tu = true;

                        break;
                    case 1:
                        {
                            this.ahhc = -1;
                            // Gives the player a lightning ring and writes one suffix affix into
                            // it. The next step expects fire resistance to rise by exactly this
                            // mod's Value, 0.21.
                            this.ahhg = SelfTest.GiveRaw(this.ahhe.p, "PT_Ring_Lightning");

                            this.ahhh = new PassiveTree.Loot.GearEnvelope();
                            this.ahhh.Affixes.Add(new PassiveTree.Loot.GearEnvelope.Affix
                            {
                                Def = "selftest-ring",
                                Rev = 1,
                                Tier = "T4",
                                Place = PassiveTree.Loot.LootCatalog.Place.Suffix,
                                Target = PassiveTree.Loot.LootCatalog.Target.Character,
                                Mods = new List<PassiveTree.Loot.GearEnvelope.RawMod>
                                {
                                    new PassiveTree.Loot.GearEnvelope.RawMod
                                    {
                                        Stat = 774,
                                        Form = 1,
                                        Value = 0.21f,
                                        Overs = new int[] { 46 }
                                    }
                                }
                            });
                            this.ahhh.Write(this.ahhg);
                            // The baseline fire resistance is read before the ring goes on. Every
                            // later resistance check measures its delta against ahhi.
                            this.ahhi = Progress.Current.Stats.Get(Stat.Resistance, Subjects.Of(Subject.Fire));
                            // ahhj keeps PutRing's result, and the step 2 check passes only if it
                            // was true.
                            this.ahhj = PassiveTree.Gear.UtilitySlots.PutRing(this.ahhe.p, this.ahhg);
                            this.ahhd = SelfTest.W(0.6f);
                            this.ahhc = 2;

                            a = true;

                            tu = true;

                            break;
                        }
                    // Takes the ring again from the utility slots, not the earlier GiveRaw
                    // reference. It then asserts a delta of 0.21 within 0.001, and rewrites the
                    // same instance with Value 0.27.
                    case 2:
                        this.ahhc = -1;
                        this.ahhg = System.Linq.Enumerable.FirstOrDefault<ItemDrop.ItemData>(PassiveTree.Gear.UtilitySlots.Rings(this.ahhe.p));
                        float x = Progress.Current.Stats.Get(Stat.Resistance, Subjects.Of(Subject.Fire));
                        this.ahhe.qgd(this.ahhj && UnityEngine.Mathf.Abs(x - this.ahhi - 0.21f) < 0.001f, "t1795 ring equipped: fire resistance delta=" + (x - this.ahhi).ToString());
                        this.ahhh.Affixes[0].Mods[0].Value = 0.27f;
                        this.ahhh.Write(this.ahhg);
                        // Marks the inventory as changed so stats are recomputed from the
                        // rewritten ring before step 3 reads them.
                        this.ahhe.p.GetInventory().Changed(false, false);
                        this.ahhd = SelfTest.W(0.6f);
                        this.ahhc = 3;

                        a = true;

                        tu = true;

                        break;
                    case 3:
                        this.ahhc = -1;
                        x = Progress.Current.Stats.Get(Stat.Resistance, Subjects.Of(Subject.Fire));
                        // The expected delta is 0.27, not 0.21 + 0.27 = 0.48. Rewriting the same
                        // ring must replace its old bonus rather than add to it.
                        this.ahhe.qgd(UnityEngine.Mathf.Abs(x - this.ahhi - 0.27f) < 0.001f, "t1795 same ring instance, saved property updated: delta=" + (x - this.ahhi).ToString());

                        // Ensure comes before reading Instance, so ahhk is set before Open, and
                        // steps 4 to 6 use it.
                        PassiveTree.UI.TreeWindow.Ensure();

                        this.ahhk = PassiveTree.UI.TreeWindow.Instance;
                        this.ahhk.Open();
                        this.ahhd = SelfTest.W(4f);
                        this.ahhc = 4;

                        a = true;

                        tu = true;

                        break;
                    // States 4 and 5 both run ShowSummary. State 5 is only set by ShowSummary
                    // itself while the window is still building.
                    case 4:
                    case 5:
                        this.ahhc = -1;

                        a = ShowSummary();

                        tu = true;

                        break;
                    case 6:
                        {
                            // Closes the window, then calls PutRing again with the already
                            // equipped ring. Step 7 expects this to take it off.
                            this.ahhc = -1;
                            this.ahhk.Close();
                            PassiveTree.Gear.UtilitySlots.PutRing(this.ahhe.p, this.ahhg);
                            this.ahhd = SelfTest.W(0.5f);
                            this.ahhc = 7;

                            a = true;

                            tu = true;

                            break;
                        }
                    case 7:
                        {
                            this.ahhc = -1;
                            // With the ring off, fire resistance must be back within 0.001 of the
                            // ahhi baseline.
                            this.ahhe.qgd(UnityEngine.Mathf.Abs(Progress.Current.Stats.Get(Stat.Resistance, Subjects.Of(Subject.Fire)) - this.ahhi) < 0.001f, "t1795 ring removal clears resistance");
                            SelfTest.Clear(this.ahhe.p);
                            SelfTest.Rows();
                            this.ahhl = SelfTest.GiveRaw(this.ahhe.p, "ArrowWood");
                            ItemDrop.ItemData item = SelfTest.GiveRaw(this.ahhe.p, "BoltBone");
                            ItemDrop.ItemData bow = SelfTest.GiveRaw(this.ahhe.p, "Bow");
                            // Damage is first previewed with an empty StatSet, giving a baseline
                            // for the arrow, the bolt and the bow.
                            StatSet stats = new StatSet();
                            float arrow = Preview.Typed(this.ahhl, stats).GetTotalDamage();
                            float bolt = Preview.Typed(item, stats).GetTotalDamage();
                            float raw = Preview.Typed(bow, stats).GetTotalDamage();

                            // Two increases: +0.5 on Projectile and +0.25 on Projectile plus Bows.
                            // Since the arrow's expected ratio is 1 + 0.5 + 0.25 = 1.75, both
                            // stack additively for it. The bolt should only get the Projectile
                            // one, 1 + 0.5 = 1.5.
                            StatSet bonus = new StatSet();
                            bonus.AddAll(new Mod[]
                            {
                                new Mod(Stat.DamagePct, 0.5f)
                                {
                                    Overs = new Subject[]
                                    {
                                        Subject.Projectile
                                    }
                                },
                                new Mod(Stat.DamagePct, 0.25f)
                                {
                                    Overs = new Subject[]
                                    {
                                        Subject.Projectile,
                                        Subject.Bows
                                    }
                                }
                            });
                            float arrow2 = Preview.Typed(this.ahhl, bonus).GetTotalDamage();
                            float bolt2 = Preview.Typed(item, bonus).GetTotalDamage();
                            this.ahhe.qgd(UnityEngine.Mathf.Abs(arrow2 / arrow - 1.75f) < 0.001f && UnityEngine.Mathf.Abs(bolt2 / bolt - 1.5f) < 0.001f, "t1811 arrow/bolt projectile bonuses: " + (arrow2 / arrow).ToString() + " / " + (bolt2 / bolt).ToString());
                            // The bow itself must preview the same damage as its raw baseline
                            // under these projectile mods.
                            this.ahhe.qgd(UnityEngine.Mathf.Abs(Preview.Typed(bow, bonus).GetTotalDamage() - raw) < 0.001f, "t1811 projectile increase does not inflate bow base");
                            // Sets a +0.5 Projectile row so the tooltip logged in step 8 is built
                            // with that bonus active.
                            SelfTest.Rows(new Mod(Stat.DamagePct, 0.5f)
                            {
                                Overs = new Subject[]
                                {
                                    Subject.Projectile
                                }
                            });
                            this.ahhd = SelfTest.W(0.3f);
                            this.ahhc = 8;

                            a = true;

                            tu = true;

                            break;
                        }
                    case 8:
                        {
                            this.ahhc = -1;
                            // Only logs the arrow's tooltip damage text; nothing is asserted on
                            // it.
                            SelfTest.Line("  t1811 actual item tooltip: " + PassiveTree.UI.ItemTooltip.DamageProbe(this.ahhl));
                            // Sets large extra-projectile, bounce, chain and speed rows. The loop
                            // below then checks that each ObjectDB item with an attack projectile
                            // keeps its shot as it was.
                            SelfTest.Rows(new Mod(Stat.ExtraProjectiles, 3f), new Mod(Stat.ProjectileBounce, 2f), new Mod(Stat.ProjectileChain, 2f), new Mod(Stat.ProjectileSpeedPct, 1f));
                            // Keeps only prefabs whose ItemDrop, item data, shared data, attack
                            // and attack projectile are all non-null, so the loop can dereference
                            // the whole chain.
                            UnityEngine.GameObject[] shooters = System.Linq.Enumerable.ToArray<UnityEngine.GameObject>(System.Linq.Enumerable.Where<UnityEngine.GameObject>(ObjectDB.instance.m_items, (UnityEngine.GameObject o) => o.GetComponent<ItemDrop>() != null && o.GetComponent<ItemDrop>().m_itemData != null && o.GetComponent<ItemDrop>().m_itemData.m_shared != null && o.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack != null && o.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile != null));
                            for (int i = 0; i < shooters.Length; i++)
                            {
                                UnityEngine.GameObject gameObject = shooters[i];
                                ItemDrop.ItemData itemData = gameObject.GetComponent<ItemDrop>().m_itemData.Clone();
                                Attack attack = itemData.m_shared.m_attack.Clone();
                                attack.m_weapon = itemData;
                                attack.m_character = this.ahhe.p;
                                // Projectile count and velocity are recorded before
                                // ApplyShotBonuses so any change it makes can be detected.
                                int projectiles = attack.m_projectiles;
                                float velocity = attack.m_projectileVel;
                                ProjectileMods.ApplyShotBonuses(attack, Progress.Current.Stats);

                                bool val;

                                // The check passes only if neither count nor velocity changed and
                                // FiresProjectile returns false for this attack. Any change fails
                                // it, whatever FiresProjectile says.
                                if (attack.m_projectiles == projectiles && attack.m_projectileVel == velocity)
                                {
                                    val = !ProjectileMods.FiresProjectile(attack, itemData);
                                }
                                else
                                {
                                    val = false;
                                }

                                this.ahhe.qgd(val, "t1810 utility shot unchanged: " + gameObject.name);

                                // Only a projectile prefab that carries a Projectile component is
                                // spawned. It is placed 3 units above the player and set up with 1
                                // pierce damage, and the check is that no ProjMods component
                                // appears.
                                if (attack.m_attackProjectile?.GetComponent<Projectile>() != null)
                                {
                                    UnityEngine.GameObject shot = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(attack.m_attackProjectile, this.ahhe.p.transform.position + UnityEngine.Vector3.up * 3f, UnityEngine.Quaternion.identity);
                                    Projectile projectile = shot.GetComponent<Projectile>();
                                    HitData hitData = new HitData();
                                    hitData.m_damage.m_pierce = 1f;
                                    projectile.Setup(this.ahhe.p, UnityEngine.Vector3.forward * 10f, 0f, hitData, itemData, null);
                                    this.ahhe.qgd(shot.GetComponent<ProjMods>() == null, "t1810 native projectile setup has no combat modifiers: " + gameObject.name);
                                    ZNetScene.instance.Destroy(shot);
                                }
                            }

                            SelfTest.Clear(this.ahhe.p);
                            SelfTest.Rows();
                            // Builds a hook from a chitin spear. Its shared data is replaced by
                            // one holding only the name and an attack clone, so the name is the
                            // only trait left to identify it.
                            ItemDrop.ItemData hook = SelfTest.GiveRaw(this.ahhe.p, "SpearChitin");
                            hook.m_shared = new ItemDrop.ItemData.SharedData
                            {
                                m_name = "$item_grapplinghook",
                                m_attack = hook.m_shared.m_attack.Clone()
                            };
                            // The cloned attack's m_weapon is pointed back at the hook so
                            // ApplyShotBonuses and IsUtilityProjectile see the modified item.
                            hook.m_shared.m_attack.m_weapon = hook;
                            this.ahhe.qgd(ProjectileMods.IsUtilityProjectile(hook.m_shared.m_attack, hook), "t1810 name-only grappling hook recognized without a harpoon effect");
                            ProjectileMods.ApplyShotBonuses(hook.m_shared.m_attack, Progress.Current.Stats);
                            UnityEngine.GameObject hookShot = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(hook.m_shared.m_attack.m_attackProjectile, this.ahhe.p.transform.position + UnityEngine.Vector3.up * 3f, UnityEngine.Quaternion.identity);
                            HitData hitData2 = new HitData();
                            hitData2.m_damage.m_pierce = 1f;
                            hookShot.GetComponent<Projectile>().Setup(this.ahhe.p, UnityEngine.Vector3.forward * 10f, 0f, hitData2, hook, null);
                            this.ahhe.qgd(hookShot.GetComponent<ProjMods>() == null, "t1810 name-only hook projectile receives no bounce, chain or pierce component");
                            ZNetScene.instance.Destroy(hookShot);
                            // ahhr lists the two free-cost settings for the evasion cases, and
                            // ahhs indexes it. NextEvasionCase walks these against two keystone
                            // settings.
                            this.ahhr = new bool[]
                            {
                                false,
                                true
                            };
                            this.ahhs = 0;

                            a = NextEvasionCase();

                            tu = true;

                            break;
                        }
                    case 9:
                        {
                            this.ahhc = -1;

                            // One evasion case: a 10 blunt hit from the spawned attacker. The
                            // regen timer is forced to -2 first so the check can tell whether
                            // TryEvade changed it.
                            HitData hitData3 = new HitData();
                            hitData3.m_damage.m_blunt = 10f;
                            hitData3.SetAttacker(this.ahhx);
                            this.ahhe.p.m_staminaRegenTimer = -2f;
                            float stamina = this.ahhe.p.GetStamina();
                            bool evaded = Evasion.TryEvade(this.ahhe.p, hitData3, this.ahhx, Progress.Current.Stats);
                            // The check needs an evade. With the keystone flag ahhw set, the timer
                            // must still be exactly -2. Without it, the timer must have been
                            // pushed to at least m_staminaRegenDelay.
                            this.ahhe.qgd(evaded && (this.ahhw ? (this.ahhe.p.m_staminaRegenTimer == -2f) : (this.ahhe.p.m_staminaRegenTimer >= this.ahhe.p.m_staminaRegenDelay)), string.Concat(new string[]
                            {
                                "t1813 free=",
                                this.ahht.ToString(),
                                ", keystone=",
                                this.ahhw.ToString(),
                                ", evaded=",
                                evaded.ToString(),
                                ", regen timer=",
                                this.ahhe.p.m_staminaRegenTimer.ToString(),
                                ", stamina spent=",
                                (stamina - this.ahhe.p.GetStamina()).ToString()
                            }));
                            // The attacker is destroyed and cleared before the next case spawns a
                            // new one. ahhv++ moves to the next keystone setting.
                            ZNetScene.instance.Destroy(this.ahhx.gameObject);
                            this.ahhx = null;
                            this.ahhv++;

                            a = NextEvasionCase();

                            tu = true;

                            break;
                        }
                    case 10:
                        {
                            this.ahhc = -3;
                            // Collects the salvage pins accepted by ahhe.qge. With any found, ahhy
                            // becomes the display pin MapSnap gives for the first one.
                            this.ahhf.members = System.Linq.Enumerable.ToArray<Minimap.PinData>(System.Linq.Enumerable.Where<Minimap.PinData>(SalvageFloat.Pins, new System.Func<Minimap.PinData, bool>(this.ahhe.qge)));
                            this.ahhy = ((this.ahhf.members.Length == 0) ? null : PassiveTree.UI.MapSnap.DisplayOf(this.ahhf.members[0]));
                            // Grouping holds only with exactly two members, a display pin
                            // different from the first member, and exactly two members reported
                            // for that display.
                            bool grouped = this.ahhf.members.Length == 2 && this.ahhy != this.ahhf.members[0] && System.Linq.Enumerable.Count<Minimap.PinData>(PassiveTree.UI.MapSnap.MembersOf(this.ahhy)) == 2;
                            this.ahhe.qgd(grouped, "t1812 real sunken pins grouped: members=" + this.ahhf.members.Length.ToString() + ", group=" + this.ahhy?.m_name + ", visible=" + (this.ahhy?.m_uiElement != null).ToString());
                            if (grouped)
                            {
                                // An ordinary pin is added 0.1 units right of the group pin,
                                // nearer to the forget point than any member.
                                this.ahhz = this.ahhm.AddPin(this.ahhy.m_pos + UnityEngine.Vector3.right * 0.1f, Minimap.PinType.Icon0, "test normal pin", true, false, 0L, default(Splatform.PlatformUserID));
                                this.ahhd = SelfTest.W(0.3f);
                                this.ahhc = 11;
                                a = true;
                            }
                            else
                            {
                                a = Finish();
                            }
                            tu = true;
                            break;
                        }
                    case 11:
                        this.ahhc = -3;
                        // ForgetNear within 5 units of the ordinary pin is expected to return
                        // false, so the automatic group is not dismissed while the ordinary pin is
                        // closest.
                        this.ahhe.qgd(!MapForget.ForgetNear(this.ahhm, this.ahhz.m_pos, 5f), "t1812 closer ordinary pin wins over automatic group");
                        this.ahhm.RemovePin(this.ahhz);
                        {
                            // After removing the ordinary pin, forgetting at the group position
                            // must succeed. Every chest key recorded in ahhq must also be hidden
                            // under its "c:" prefix, and the group pin must be gone from the map.
                            bool val2 = MapForget.ForgetNear(this.ahhm, this.ahhy.m_pos, 5f) && System.Linq.Enumerable.All<string>(this.ahhq, (string o) => MapForget.Hidden("c:" + o)) && !this.ahhm.m_pins.Contains(this.ahhy);
                            this.ahhe.qgd(val2, "t1812 group removal dismisses every source key");
                            this.ahhd = SelfTest.W(4f);
                            this.ahhc = 12;
                            a = true;
                            tu = true;
                        }
                        break;
                    case 12:
                        this.ahhc = -3;
                        // Runs after the 4f wait step. No salvage pin may match ahhf.qgf once the
                        // sources have refreshed.
                        this.ahhe.qgd(!System.Linq.Enumerable.Any<Minimap.PinData>(SalvageFloat.Pins, new System.Func<Minimap.PinData, bool>(this.ahhf.qgf)), "t1812 dismissed group stays removed after source refresh");
                        this.ahhz = null;

                        a = Finish();
                        tu = true;
                        break;
                    default:
                        // Reached after Finish has returned false, or when a step was left at -1
                        // or -3, and ends the run.
                        a = false;

                        tu = true;

                        break;
                }
            }
            finally
            {
                // Only an exception leaves tu false here, so a failing step always disposes the
                // enumerator before the exception leaves MoveNext.
                if (!tu)
                {
                    ((System.IDisposable)this).Dispose();
                }
            }
            return a;

            // Returns true in both branches. While the window is still building, it re-polls
            // through state 5 after a 0.5 wait value; otherwise it checks the summary and moves on
            // to state 6.
            bool ShowSummary()
            {
                if (this.ahhk.Building)
                {
                    this.ahhd = SelfTest.W(0.5f);
                    this.ahhc = 5;
                    return true;
                }

                List<string> list = this.ahhk.BonusLinesForTest();
                this.ahhe.qgd(System.Linq.Enumerable.Any<string>(list, (string o) => o.Contains("Resistance 21")), "t1795 visible character summary: " + string.Join(" | ", System.Linq.Enumerable.Where<string>(list, (string o) => o.Contains("reach"))));
                // Position check on the summary lines. With heading=3, row=5 and rules=-1 it
                // passes. With rules=4 it fails, because the resistance row would come after the
                // rules text.
                int heading = list.FindIndex((string o) => o.Contains("RESISTANCES"));
                int rules = list.FindIndex((string o) => o.Contains("what tips"));
                int row = list.FindIndex((string o) => o.Contains("Resistance 21"));
                this.ahhe.qgd(heading >= 0 && row > heading && (rules < 0 || row < rules), "t1795 resistance is listed in Defence: heading=" + heading.ToString() + ", row=" + row.ToString() + ", rules=" + rules.ToString());
                this.ahhd = SelfTest.Shot("t1795-ring-bonuses", 0.3f);
                this.ahhc = 6;
                return true;
            }

            // Walks a two-level grid: ahhr (free cost) by ahhu (keystone), each holding false and
            // true, for four cases. Trace: ahhs=0 and ahhv=0 first, then ahhv=1. At ahhv=2 the
            // loop drops ahhu and goes to ahhs=1. At ahhs=2 it moves on to the sunken-pin stage.
            bool NextEvasionCase()
            {
                while (this.ahhu == null || this.ahhv >= this.ahhu.Length)
                {
                    if (this.ahhu != null)
                    {
                        this.ahhu = null;
                        this.ahhs++;
                    }
                    if (this.ahhs >= this.ahhr.Length)
                    {
                        this.ahhr = null;
                        return StageSunkenPins();
                    }
                    this.ahht = this.ahhr[this.ahhs];
                    this.ahhu = new bool[]
                    {
                        false,
                        true
                    };
                    this.ahhv = 0;
                }

                this.ahhw = this.ahhu[this.ahhv];
                // Huge evasion rating and 500 flat max stamina apply in every case. Free cost adds
                // a -100% Evade cost mod, and the keystone flag adds UninterruptedEvasion.
                List<Mod> mods = new List<Mod>
                {
                    new Mod(Stat.EvasionRating, 1000000f),
                    new Mod(Stat.MaxStaminaFlat, 500f)
                    {
                        Form = Form.Flat
                    }
                };
                if (this.ahht)
                {
                    mods.Add(new Mod(Stat.CostPct, -1f, true)
                    {
                        Overs = new Subject[]
                        {
                            Subject.Evade
                        }
                    });
                }
                if (this.ahhw)
                {
                    mods.Add(new Mod(Stat.UninterruptedEvasion, 1f));
                }
                SelfTest.Rows(mods.ToArray());
                // Rows, then RecomputeFood, then AddStamina: stamina is topped up only after this
                // case's mods are set.
                Effects.RecomputeFood(this.ahhe.p);
                this.ahhe.p.AddStamina(9999f);
                // The Greyling is spawned 10 units ahead facing the player and serves as the
                // attacker in step 9.
                this.ahhx = SelfTest.RcSpawn("Greyling", this.ahhe.p.transform.position + UnityEngine.Vector3.forward * 10f, -UnityEngine.Vector3.forward);
                this.ahhd = SelfTest.W(0.2f);
                this.ahhc = 9;
                return true;
            }

            bool StageSunkenPins()
            {
                // Checks that node own13786 exists in the tree and carries both an EvasionRating
                // and a ClampStaminaRegenAt mod.
                this.ahhe.qgd(Tree.Nodes.TryGetValue("own13786", out Node value) && value.Mods.Any((Mod m) => m.Stat == Stat.EvasionRating) && value.Mods.Any((Mod m) => m.Stat == Stat.ClampStaminaRegenAt), "t1813 actual dev keystone loaded with both effects");

                StatSet keystone = new StatSet();
                keystone.AddAll(new Mod[]
                {
                    new Mod(Stat.EvasionRating, 1000f),
                    new Mod(Stat.EvasionRatingPct, 1f),
                    new Mod(Stat.EvasionRatingPct, -0.3f, true)
                });
                // The expected 1400 is 1000 × (1 + 1) × (1 − 0.3). The third mod, built with the
                // true flag, must multiply separately, since summing it with the +1 would give
                // 1000 × 1.7 = 1700.
                this.ahhe.qgd(UnityEngine.Mathf.Abs(keystone.Apply(Stat.EvasionRatingPct, 0f) - 1400f) < 0.01f, "t1813 keystone rating multiplier: " + keystone.Apply(Stat.EvasionRatingPct, 0f).ToString());
                // AccessTools finds WikiOf by name. A null target means it is called as a static
                // method.
                this.ahhe.qgd((string)AccessTools.Method(typeof(PassiveTree.UI.ItemTooltip), "WikiOf", null, null).Invoke(null, new object[]
                {
                    "pov_evasion"
                }) == "evade", "t1813 equipment rating explicitly links to evasion article");
                SelfTest.Clear(this.ahhe.p);
                SelfTest.Rows();
                this.ahhm = Minimap.instance;
                // The current snap distance and map mode are kept in ahhn and ahho before being
                // changed below.
                this.ahhn = Plugin.MapSnapDistance.Value;
                this.ahho = this.ahhm.m_mode;
                this.ahhp = new List<UnityEngine.GameObject>();
                this.ahhq = new List<string>();
                this.ahhc = -3;
                this.ahhf = new SelfTest.xa();
                Plugin.MapSnapDistance.Value = 8f;

                Vector3 vector = this.ahhe.p.transform.position;

                // Tries z offsets -6 to 6 and takes the first row where neither chest key is
                // hidden yet. Step 11 hides these keys, so a repeated run would otherwise land on
                // dismissed keys. Example: player at x=10.4, z=5.7 with offset -6 checks
                // c:pov_sunk_12_0 and c:pov_sunk_14_0. If no row is free, the player's own z is
                // kept.
                for (int offset = -6; offset <= 6; offset++)
                {
                    Vector3 probe = new UnityEngine.Vector3(UnityEngine.Mathf.Round(this.ahhe.p.transform.position.x + 2f), 0f, UnityEngine.Mathf.Round(this.ahhe.p.transform.position.z + (float)offset));
                    if (!MapForget.Hidden("c:pov_sunk_" + UnityEngine.Mathf.RoundToInt(probe.x).ToString() + "_" + UnityEngine.Mathf.RoundToInt(probe.z).ToString()) && !MapForget.Hidden("c:pov_sunk_" + UnityEngine.Mathf.RoundToInt(probe.x + 2f).ToString() + "_" + UnityEngine.Mathf.RoundToInt(probe.z).ToString()))
                    {
                        vector.z = probe.z;

                        break;
                    }
                }
                for (int index = 0; index < 2; index++)
                {
                    // Chests go at x+2 and x+4 on the chosen row, rounded. These match the two
                    // keys tested above, since probe.x is already a whole number.
                    Vector3 spot = vector + UnityEngine.Vector3.right * (float)(2 + index * 2);
                    spot.x = UnityEngine.Mathf.Round(spot.x);
                    spot.z = UnityEngine.Mathf.Round(spot.z);
                    UnityEngine.GameObject chest = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(ZNetScene.instance.GetPrefab("piece_chest_wood"), spot, UnityEngine.Quaternion.identity);
                    this.ahhp.Add(chest);
                    Container container = chest.GetComponent<Container>();
                    container.GetInventory().AddItem("Wood", 1, 1, 0, 0L, "", false, false);
                    // Each chest holds one Wood and is marked sunk at its rounded spot. Its key is
                    // added to ahhq for the dismissal check in step 11.
                    SalvageFloat.MarkSunk(container, spot);
                    this.ahhq.Add("pov_sunk_" + UnityEngine.Mathf.RoundToInt(spot.x).ToString() + "_" + UnityEngine.Mathf.RoundToInt(spot.z).ToString());
                }
                // The large map is opened and MapSnap refreshed so the pins exist and can be
                // grouped before step 10 reads them after the 4f wait.
                this.ahhm.SetMapMode(Minimap.MapMode.Large);
                PassiveTree.UI.MapSnap.Refresh();
                this.ahhd = SelfTest.W(4f);
                this.ahhc = 10;
                return true;
            }

            bool Finish()
            {
                // Shared state ends here: pin fields are cleared, ahia runs, and the player and
                // rows are reset. The report then prints "OK" or, for example, "2 problem(s)" when
                // ahhe.bad is 2, followed by the ErrStop text.
                this.ahhf = null;
                this.ahhy = null;
                this.ahia();
                SelfTest.Clear(this.ahhe.p);
                SelfTest.Rows();
                string text = "  tasks1025: ";
                string text2;
                if (this.ahhe.bad != 0)
                {
                    text2 = this.ahhe.bad.ToString() + " problem(s)";
                }
                else
                {
                    text2 = "OK";
                }
                SelfTest.Line(text + text2);
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                // Returning false ends the enumeration; any later MoveNext lands in the default
                // case.
                return false;
            }
        }
    }
}
