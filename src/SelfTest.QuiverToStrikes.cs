/*
 * Runs a set of in-game self-test steps as coroutines. Each step resets the player, sets the stat
 * rows it tests, gives and equips items, and waits in real time. It then logs what it measured
 * with Line and takes screenshots with Shot. Most checks read a counter or stat sum before an
 * action and compare it afterwards, so they report a delta: Phantoms.Made, Aftershock.Erupted,
 * SpellEcho.Fired, Strikes.Made, Grips.OffHandBlows and shield counts. Each step must run in that
 * order (Clear, Rows, Give and equip, wait, then read), because the stats and hand slots only
 * settle after the waits. TagRecord adds to the shared tagLog, which Tags summarises and empties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ----- affix-compiled wear -----
        private static IEnumerator Quiver(Player p)
        {
            Clear(p);   // bare baseline, so the before/after figures are this item alone
            // The bolt row is already in place when the baseline is read, so before and after
            // differ only by the equipped quiver.
            Rows(new Mod(Stat.EquipmentQuiverBolts, 1, false));
            // Five bow-scoped stats are summed into one number, so a change in any of them shows
            // up in the before/after line.
            float before = Progress.Current.Stats.Get(Stat.DamagePct, Subjects.Of(new[] { Subject.Bows }))
                + Progress.Current.Stats.Get(Stat.ProjectileSpeedPct, Subjects.Of(new[] { Subject.Bows }))
                + Progress.Current.Stats.Get(Stat.BowDrawSpeedPct)
                + Progress.Current.Stats.Get(Stat.CritChance, Subjects.Of(new[] { Subject.Bows }))
                + Progress.Current.Stats.Get(Stat.AccuracyPct, Subjects.Of(new[] { Subject.Bows }));
            ItemDrop.ItemData q = Give(p, "PoV_QuiverLeather");
            // The null check on m_item skips recipes that craft no item. The line reports whether
            // any recipe produces this quiver prefab.
            Line("  recipe: " + ObjectDB.instance.m_recipes.Any(r => r.m_item != null && r.m_item.name == "PoV_QuiverLeather"));
            p.EquipItem(q);
            // The wait is in real time, so it does not depend on the game's time scale. It gives
            // the equip handling time to rebuild the stat set before it is read.
            yield return new WaitForSecondsRealtime(0.5f);
            List<ItemAffixCodec.Row> rows = Quivers.Rows(q);
            // Three separate views of "worn" are logged: the quiver slot holding q, the player's
            // own equipped flag, and the affixes read from the item with their text.
            Line("  worn: " + (QuiverSlot.Get(p) == q) + ", equipped flag: " + p.IsItemEquiped(q) + ", affixes: " + rows.Count + " (" + string.Join("; ", rows.Select(r => StatText.DescribeMod(r.Mod))) + ")");
            // This holds one reference to the current stat set, so the after sum and the crossbow
            // check read the same set.
            StatSet now = Progress.Current.Stats;
            float after = now.Get(Stat.DamagePct, Subjects.Of(new[] { Subject.Bows }))
                + now.Get(Stat.ProjectileSpeedPct, Subjects.Of(new[] { Subject.Bows }))
                + now.Get(Stat.BowDrawSpeedPct)
                + now.Get(Stat.CritChance, Subjects.Of(new[] { Subject.Bows }))
                + now.Get(Stat.AccuracyPct, Subjects.Of(new[] { Subject.Bows }));
            Line("  bow rows in the set: " + before.ToString("0.###") + " -> " + after.ToString("0.###"));
            // Precedence makes this !Any(...) || (crossbow sum > 0). If no row is scoped to Bows
            // there is nothing to copy and the check passes. Otherwise it passes only when the
            // four crossbow-scoped stats add up to more than zero.
            bool copied = !rows.Any(r => r.Mod.Overs != null && r.Mod.Overs.Contains(Subject.Bows))
                || now.Get(Stat.DamagePct, Subjects.Of(new[] { Subject.Crossbows }))
                + now.Get(Stat.ProjectileSpeedPct, Subjects.Of(new[] { Subject.Crossbows }))
                + now.Get(Stat.CritChance, Subjects.Of(new[] { Subject.Crossbows }))
                + now.Get(Stat.AccuracyPct, Subjects.Of(new[] { Subject.Crossbows })) > 0f;
            Line("  bolt quiver copies bow rows to crossbows: " + copied);
            // back view, so the shaft stack rests on the quiver rather than hovering beside it
            p.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y + 180f, 0f);
            yield return Shot("quiver-back", 0.6f);
            // A second half turn restores the facing from before the back shot, since y + 180 +
            // 180 is the same heading as y.
            p.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y + 180f, 0f);
            p.UnequipItem(q);
            // The wait lets the unequip take effect before the bow sum is read again.
            yield return new WaitForSecondsRealtime(0.3f);
            float undo = Progress.Current.Stats.Get(Stat.DamagePct, Subjects.Of(new[] { Subject.Bows }))
                + Progress.Current.Stats.Get(Stat.ProjectileSpeedPct, Subjects.Of(new[] { Subject.Bows }))
                + Progress.Current.Stats.Get(Stat.BowDrawSpeedPct)
                + Progress.Current.Stats.Get(Stat.CritChance, Subjects.Of(new[] { Subject.Bows }))
                + Progress.Current.Stats.Get(Stat.AccuracyPct, Subjects.Of(new[] { Subject.Bows }));
            // This checks three things after unequip: the quiver slot is empty, the bow sum has
            // gone back, and the item still carries as many affix rows as it had while worn.
            Line("  after unequip: worn " + (QuiverSlot.Get(p) != null) + ", bow rows " + undo.ToString("0.###") + ", same affixes kept on the item: " + (Quivers.Rows(q).Count == rows.Count));
        }

        // ----- weapon grips -----

        // heavy grip and free dual wield: which items end up in which hand
        private static IEnumerator GripsStep(Player p)
        {
            Clear(p);
            Rows(new Mod(Stat.HeavyGrip, 1, false), new Mod(Stat.FreeDualWield, 1, false));
            ItemDrop.ItemData sledge = Give(p, "SledgeIron");
            ItemDrop.ItemData shield = Give(p, "ShieldWood");
            p.EquipItem(sledge);
            p.EquipItem(shield);
            yield return new WaitForSecondsRealtime(0.4f);
            // The null-conditional chain logs an empty hand as an empty name instead of throwing.
            Line("  heavy grip: right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name);
            yield return Shot("heavy-grip", 0.25f);

            // a second one-hander joins the first
            Clear(p);
            ItemDrop.ItemData axeA = Give(p, "AxeBronze");
            ItemDrop.ItemData axeB = Give(p, "AxeIron");
            p.EquipItem(axeA);
            // The pause lets the first axe settle into a hand, so the second equip sees an
            // occupied hand.
            yield return new WaitForSecondsRealtime(0.2f);
            p.EquipItem(axeB);
            yield return new WaitForSecondsRealtime(0.4f);
            // The off hand is read through Grips as well as from m_leftItem, so the two sources
            // can be compared in the log.
            Line("  free pair: right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name + ", off hand " + Grips.OffHand(p)?.m_dropPrefab?.name);

            // the pair swings at a boar: its health and the off hand's blows are counted
            List<Character> boars = Boars(p, 1, 1.5f, 1.4f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            Face(p, boars[0]);
            // Health and the off-hand blow counter are read before the attack, so the log shows
            // the change this one swing caused.
            float hp = boars[0].GetHealth();
            int blows = Grips.OffHandBlows;
            // The second argument false starts the primary attack.
            p.StartAttack(null, false);
            Line("  attack animation: " + p.m_currentAttack?.m_attackAnimation);
            yield return Shot("pair-swing", 0.3f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            // A destroyed boar compares equal to null in Unity, so a boar killed by the swing is
            // logged as "dead" instead of throwing.
            Line("  boar health " + hp.ToString("0") + " -> " + (boars[0] != null ? boars[0].GetHealth().ToString("0") : "dead") + ", off-hand blows +" + (Grips.OffHandBlows - blows));
            Gone(boars);

            // a pair of two-handed staves must not share the hands
            Clear(p);
            ItemDrop.ItemData staffA = Give(p, "StaffFireball");
            ItemDrop.ItemData staffB = Give(p, "StaffIceShards");
            p.EquipItem(staffA);
            yield return new WaitForSecondsRealtime(0.2f);
            // Equipping a second two-handed staff tests that the dual-wield rows still active here
            // do not put two staves in the hands.
            p.EquipItem(staffB);
            yield return new WaitForSecondsRealtime(0.3f);
            Line("  two staves: right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name + " (must not be a staff pair)");

            // back to data: removing the operator must restore the dual slot
            Clear(p);
            p.EquipItem(Give(p, "AxeBronze"));
            yield return new WaitForSecondsRealtime(0.2f);
            p.EquipItem(Give(p, "AxeIron"));
            yield return new WaitForSecondsRealtime(0.2f);
            // An empty Rows call leaves no rows active. The refresh then re-evaluates the equipped
            // items, so the left-hand check shows whether the second axe stays in the off hand.
            Rows();
            Equipment.Refresh();
            yield return new WaitForSecondsRealtime(0.3f);
            // An empty off hand is logged as "empty".
            Line("  operators removed: left " + (p.m_leftItem?.m_dropPrefab?.name ?? "empty"));
        }

        // ----- two shields -----

        // a wooden shield and a buckler together, shot from the front and from the side
        private static IEnumerator TwoShields(Player p)
        {
            Clear(p);
            Rows(new Mod(Stat.DualShield, 1, false));
            ItemDrop.ItemData main = Give(p, "ShieldWood");
            ItemDrop.ItemData off = Give(p, "ShieldBronzeBuckler");
            p.EquipItem(main);
            // The first shield is allowed to settle before the buckler is equipped, so the second
            // equip meets an occupied hand.
            yield return new WaitForSecondsRealtime(0.2f);
            p.EquipItem(off);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name);
            yield return Shot("two-shields", 0.4f);
            p.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y + 90f, 0f);
            yield return Shot("two-shields-side", 0.4f);
            p.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y - 90f, 0f);
        }

        // ----- shield throwing: flight, return on impact, volley -----
        private static IEnumerator Throw(Player p)
        {
            Clear(p);
            Rows(new Mod(Stat.ShieldThrow, 1, false));
            ItemDrop.ItemData shield = Give(p, "ShieldWood");
            p.EquipItem(shield);
            yield return new WaitForSecondsRealtime(0.3f);
            // The count is taken before the throw. Comparing it with the count after landing shows
            // whether the throw duplicated or lost the shield.
            int before = CountOf(p, "ShieldWood");

            // The returned flag is logged, so a throw that never starts can be told apart from one
            // that starts but misbehaves.
            bool started = p.StartAttack(null, false);
            Line("  throw started: " + started + ", attack " + p.m_currentAttack?.m_attackAnimation + ", weapon " + p.m_currentAttack?.m_weapon?.m_dropPrefab?.name);
            yield return Shot("shield-throw", 0.45f);
            // the cell is reserved the moment the throw fires, not when the flight lands: a quick
            // inventory open must not draw a new shield over the one still in the air
            yield return new WaitForSecondsRealtime(0.3f);
            Line("  in flight: cell reserved " + ThrownSlots.Locked(shield) + ", equipped " + p.IsItemEquiped(shield));
            // Four seconds lets the flight land before the shields are counted again.
            yield return new WaitForSecondsRealtime(4f);
            int after = CountOf(p, "ShieldWood");
            Line("  after landing: shields in bag+world " + before + " -> " + after + ", in bag " + p.GetInventory().ContainsItem(shield));
            Clear(p);

            // return: the same shield comes back to its cell, no second copy
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (d != null && d.m_itemData?.m_dropPrefab?.name == "ShieldWood")
                {
                    ZNetScene.instance.Destroy(d.gameObject);
                }
            }
            Rows(new Mod(Stat.ShieldThrow, 1, false), new Mod(Stat.ThrownReturnOnImpact, 1, false));
            shield = Give(p, "ShieldWood");
            // The grid cell is remembered, so after the return it can be checked whether the
            // shield came back to the same cell.
            Vector2i pos = shield.m_gridPos;
            p.EquipItem(shield);
            yield return new WaitForSecondsRealtime(0.3f);
            List<Character> boars = Boars(p, 1, 5f, 1.4f);
            yield return new WaitForSecondsRealtime(1f);
            Calm(boars);
            // The player is turned to face along the vector toward the boar, so the thrown shield
            // flies at it and can return on impact.
            p.transform.rotation = Quaternion.LookRotation(boars[0].transform.position - p.transform.position);
            p.StartAttack(null, false);
            // Five seconds covers the flight out, the impact and the return before the shield's
            // state is logged.
            yield return new WaitForSecondsRealtime(5f);
            Line("  with return: in bag " + p.GetInventory().ContainsItem(shield) + ", same cell " + (shield.m_gridPos == pos) + ", equipped " + p.IsItemEquiped(shield) + ", shields total " + CountOf(p, "ShieldWood"));
            Gone(boars);
            Clear(p);

            // the volley: three shields in one throw
            foreach (ItemDrop d2 in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (d2 != null && d2.m_itemData?.m_dropPrefab?.name == "ShieldWood")
                {
                    ZNetScene.instance.Destroy(d2.gameObject);
                }
            }
            // Two extra projectiles plus the base throw give the three shields the volley line
            // reports.
            Rows(new Mod(Stat.ShieldThrow, 1, false), new Mod(Stat.ThrownReturnOnImpact, 1, false), new Mod(Stat.ExtraProjectiles, 2, false));
            shield = Give(p, "ShieldWood");
            pos = shield.m_gridPos;
            p.EquipItem(shield);
            yield return new WaitForSecondsRealtime(0.3f);
            p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(0.8f);
            // The log counts the ThrownFlight objects alive 0.8 s after the throw, which shows how
            // many shields are in the air at once.
            Line("  volley in flight: cell reserved " + ThrownSlots.Locked(shield) + ", flights " + UnityEngine.Object.FindObjectsByType<ThrownFlight>(FindObjectsSortMode.None).Length);
            yield return new WaitForSecondsRealtime(5f);
            // ShieldWood drops lying in the world are counted after the volley has had five
            // seconds to finish.
            int landed = 0;
            foreach (ItemDrop d3 in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (d3 != null && d3.m_itemData?.m_dropPrefab?.name == "ShieldWood")
                {
                    landed++;
                }
            }
            Line("  volley of 3: in bag " + p.GetInventory().ContainsItem(shield) + ", same cell " + (shield.m_gridPos == pos) + ", equipped " + p.IsItemEquiped(shield) + ", on ground " + landed + ", shields total " + CountOf(p, "ShieldWood") + ", cell still reserved " + ThrownSlots.Locked(shield));
        }

        // ----- gap rows: chain, chance, charged triggers, Spell, Repeat, Behind the Guard -----

        private static List<Character> Tough(List<Character> list)
        {
            // so the swing deals damage rather than killing outright
            foreach (Character b in list)
            {
                if (b != null)
                {
                    // The maximum is raised before health is set, so the new health is not capped
                    // by the old maximum.
                    b.SetMaxHealth(5000f);
                    b.SetHealth(5000f);
                }
            }
            return list;
        }
        // the given rows, with the character's own charged and alternative mastery nodes switched off
        private static void PRows(params Mod[] mods)
        {
            // The two mastery rows are appended after the caller's rows, so every PRows call in
            // PhantomsStep carries them.
            Rows(new List<Mod>(mods) { new Mod(Stat.MasteryCharged1, -1, true), new Mod(Stat.MasteryAlternative2, -1, true) }.ToArray());
        }
        // along the line from the player, facing it: every boar close enough that a wide swing hits them all
        private static void Place(Player p, List<Character> boars, float ahead = 1.5f)
        {
            // The boars stand in a row 1 m apart, centred on the player's forward line. For n = 3,
            // i - (n - 1) * 0.5 gives offsets of -1, 0 and +1 m to the right. For n = 2 they are
            // -0.5 and +0.5. For n = 1 the single boar stands dead ahead.
            int n = boars.Count;
            for (int i = 0; i < n; i++)
            {
                Character b = boars[i];
                if (b == null)
                {
                    continue;
                }
                Vector3 at = p.transform.position + p.transform.forward * ahead + p.transform.right * (i - (n - 1) * 0.5f) * 1f;
                b.transform.position = at;
                // The rigidbody position is set and its velocity zeroed as well, so physics does
                // not carry the boar away from the new spot.
                Rigidbody body = b.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = at;
                    body.linearVelocity = Vector3.zero;
                }
                // Each boar faces back along the player's forward axis, toward the player.
                b.transform.rotation = Quaternion.LookRotation(-p.transform.forward);
            }
        }
        private static IEnumerator PhantomsStep(Player p)
        {
            Clear(p);
            // the mastery nodes as the tree holds them; the rows below switch them off
            StatSet zero = Progress.Current?.Stats;
            Line("  character tree: Choose the Spend " + (zero != null && zero.Has(Stat.MasteryCharged1)) + ", The Alternative Leads " + (zero != null && zero.Has(Stat.MasteryAlternative2)) + " (neutralised)");
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            p.EquipItem(sword);
            // Three boars are made tough, so one swing can hit all of them and none dies between
            // rounds.
            List<Character> boars = Tough(Boars(p, 3, 1.6f, 1.1f));
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            // chance 1 and 2: phantom strikes expected per enemy the swing hits
            foreach (float chance in new[] { 1f, 2f })
            {
                PRows(new Mod(Stat.PhantomStrikeChance, chance, false) { Form = Form.Flat });
                int made = Phantoms.Made;
                // The boars are put back in line before each swing, because the previous swing may
                // have pushed them out of place.
                Place(p, boars);
                Face(p, boars[1]);
                bool hitGo = p.StartAttack(null, false);
                yield return new WaitForSecondsRealtime(1.6f);
                Line("  phantom chance " + (chance * 100f) + "% (started " + hitGo + "): phantom strikes +" + (Phantoms.Made - made) + " (expected " + chance + " per enemy the swing hit)");
            }
            // Endless Apparition: +1 chain, with the chain chance and the strike chance each 25% less
            PRows(new Mod(Stat.PhantomStrikeChance, 1f, false) { Form = Form.Flat }, new Mod(Stat.PhantomStrikeChain, 1, false) { Form = Form.Flat }, new Mod(Stat.ProcChainChancePct, -0.25f, true) { Overs = new[] { Subject.PhantomStrike } }, new Mod(Stat.PhantomStrikeChance, -0.25f, true));
            int chain = Phantoms.Made;
            Place(p, boars);
            Face(p, boars[1]);
            p.StartAttack(null, false);
            yield return Shot("phantoms", 0.3f);
            yield return new WaitForSecondsRealtime(2.5f);
            // The count here varies from run to run, so the line only reports it and names no
            // expected number.
            Line("  Endless Apparition at 100%: phantom strikes +" + (Phantoms.Made - chain) + " (random; a chain ends by itself)");
            Gone(boars);
            Clear(p);

            // a club: an uncharged swing makes no aftershock, a charged one makes one
            ItemDrop.ItemData club = Give(p, "Club");
            p.EquipItem(club);
            boars = Tough(Boars(p, 1, 1.6f, 1.4f));
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            // The club row is kept in a variable, because it is passed again with the
            // double-chance row later.
            Mod clubRow = new Mod(Stat.AftershockChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Clubs, Subject.ChargedAttack } };
            PRows(clubRow);
            Line("  ready before club swings: " + ChargedAttacks.Ready);
            int e0 = Aftershock.Erupted;
            Place(p, boars);
            Face(p, boars[0]);
            bool swung = p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.6f);
            Line("  club, not charged (started " + swung + "): aftershocks +" + (Aftershock.Erupted - e0) + " (expected 0); " + Aftershock.LastCharged + "; " + ChargedAttacks.Last);
            // The cooldown wait uses scaled time, unlike the real-time waits around it. The length
            // comes from the "charge.cooldown" tunable.
            yield return new WaitForSeconds(Tunables.Of("charge.cooldown"));
            e0 = Aftershock.Erupted;
            // A charge is granted directly instead of through a real hit, so the next swing is the
            // charged one.
            ChargedAttacks.GrantFrom(Trigger.Hit);
            Place(p, boars);
            Face(p, boars[0]);
            swung = p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.6f);
            Line("  club, charged (started " + swung + "): aftershocks +" + (Aftershock.Erupted - e0) + " (expected 1); " + Aftershock.LastCharged + "; " + ChargedAttacks.Last);
            // Charged Effect Double: one charge, its aftershock erupts twice (2).
            PRows(clubRow, new Mod(Stat.ChargedEffectDoubleChance, 1f, false) { Form = Form.Flat });
            yield return new WaitForSeconds(Tunables.Of("charge.cooldown"));
            e0 = Aftershock.Erupted;
            ChargedAttacks.GrantFrom(Trigger.Hit);
            Place(p, boars);
            Face(p, boars[0]);
            swung = p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(2.2f);
            Line("  club, charged, Unbound Charge (started " + swung + "): aftershocks +" + (Aftershock.Erupted - e0) + " (expected 2); " + Aftershock.LastCharged + "; " + ChargedAttacks.Last);
            Gone(boars);
            Clear(p);

            // a charged staff cast repeats once
            PRows(new Mod(Stat.ChargeApplicability, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Spell } }, new Mod(Stat.RepeatChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Staves, Subject.Cast, Subject.ChargedAttack } }, new Mod(Stat.RepeatDelaySeconds, 0.2f, false) { Form = Form.Flat, Overs = new[] { Subject.Staves, Subject.Cast, Subject.ChargedAttack } }, new Mod(Stat.MaxEitrFlat, 200, false));
            ItemDrop.ItemData staff = Give(p, "StaffFireball");
            p.EquipItem(staff);
            yield return new WaitForSecondsRealtime(0.5f);
            p.AddEitr(200f);
            yield return new WaitForSeconds(Tunables.Of("charge.cooldown"));
            int f0 = SpellEcho.Fired;
            ChargedAttacks.GrantFrom(Trigger.Hit);
            // SpellEcho.Fired was read before this cast, so the log shows the echoes this one cast
            // caused.
            bool cast = p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(2f);
            Line("  charged staff cast (started " + cast + "): echoes +" + (SpellEcho.Fired - f0) + " (expected 1); " + SpellEcho.Last + "; " + ChargedAttacks.Last);
            Clear(p);

            // Behind the Guard: a knife stab from a guard flies to just behind the target
            PRows(new Mod(Stat.GuardAttackTeleportBehind, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Knives, Subject.ChargedAttack } });
            yield return new WaitForSecondsRealtime(1f);
            ItemDrop.ItemData knife = Give(p, "KnifeFlint");
            p.EquipItem(knife);
            boars = Tough(Boars(p, 1, 4f, 1.4f));
            yield return new WaitForSecondsRealtime(1.5f);
            Calm(boars);
            // The boar is placed 3.5 m ahead, so any distance the stab travels beyond that gap
            // shows the player was moved past it.
            Place(p, boars, 3.5f);
            Face(p, boars[0]);
            Vector3 from = p.transform.position;
            float gap = Vector3.Distance(from, boars[0].transform.position);
            yield return new WaitForSeconds(Tunables.Of("charge.cooldown"));
            ChargedAttacks.GrantFrom(Trigger.Hit);
            // Blocking is switched on only around StartAttack, so the stab begins from a guard. It
            // is switched off at once afterwards.
            p.m_blocking = true;
            bool stab = p.StartAttack(null, false);
            p.m_blocking = false;
            yield return new WaitForSecondsRealtime(0.4f);
            // The distance is measured from the start point. A value larger than the boar's
            // original distance means the player ended up past the boar.
            float moved = Vector3.Distance(from, p.transform.position);
            Line("  knife from block (started " + stab + "): moved " + moved.ToString("0.0") + " m, boar was " + gap.ToString("0.0") + " m away (expected moved > boar distance); " + BehindTheGuard.Last + "; " + ChargedAttacks.Last);
            yield return Shot("behind-the-guard", 0.1f);
            Gone(boars);
        }

        // ----- Strikes: the weapon's swing, twice, on the next melee hit -----
        private static IEnumerator StrikesStep(Player p)
        {
            Clear(p);
            Rows(new Mod(Stat.ExtraStrikes, 2, false), new Mod(Stat.StrikeCritDouble, 1, false));
            ItemDrop.ItemData mace = Give(p, "MaceIron");
            p.EquipItem(mace);
            List<Character> boars = Boars(p, 3, 1.5f, 1.1f);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            // Health is stored per index, so the log can pair each boar with its own before value.
            List<float> hp = boars.Select(b => b.GetHealth()).ToList();
            int made = Strikes.Made;
            Face(p, boars[1]);
            // Clearing the current attack and topping up stamina make it possible for the swing
            // below to start.
            p.m_currentAttack = null;
            p.AddStamina(999f);
            p.StartAttack(null, true);   // vertical swing; the extra strikes must still apply
            yield return Shot("strikes", 0.35f);
            yield return new WaitForSecondsRealtime(1.5f);
            // Each boar's stored health is paired with its current health by index. A boar
            // destroyed by the hits is logged as "dead".
            Line("  mace vertical swing, +2 rows: strikes made +" + (Strikes.Made - made) + " (expected +2); boars: " + string.Join(AgComma, boars.Select((b, i) => hp[i].ToString("0") + "->" + (b != null ? b.GetHealth().ToString("0") : "dead"))));
            Gone(boars);
        }

        // ----- hit tags -----
        private static void TagRecord(Character __instance, HitData hit)
        {
            // Hits with no data are ignored, as are hits not made by the local player and hits
            // taken by the local player. Only the player's own blows on others are recorded.
            if (hit == null || hit.GetAttacker() != Player.m_localPlayer || __instance == Player.m_localPlayer)
            {
                return;
            }
            tagLog.Add(CriticalHits.TagsOf(hit).ToString());
        }
        private static string Tags()
        {
            // Identical tag strings are grouped with their counts. For example, entries A, A, B
            // give "A x2 | B x1".
            string s = string.Join(" | ", tagLog.GroupBy(t => t).Select(g => g.Key + " x" + g.Count()));
            // The log is emptied after each summary, so every call reports only the hits since the
            // previous call. When there were none, it returns "(no hits)".
            tagLog.Clear();
            return s.Length == 0 ? "(no hits)" : s;
        }
    }
}
