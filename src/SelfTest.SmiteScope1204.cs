/*
 * Runs two in-game checks of the gem system as coroutines that yield between steps so that the
 * game can settle. The first places Fireball on a staff cell and Smite on the sceptre's cell, with
 * Wide Echo beside Smite. It raises Smite to level 10 through a flat level row and checks Smite's
 * multiplier rows, the staff spell, and the bar cost of a strike. It then takes Smite off and puts
 * it back without the support or the level boost, compares its blow, and restores the saved board
 * in a finally. The second writes icon PNGs, model and swing screenshots, and per-boar damage for
 * two Smite rounds to files named after Out, then quits. Both steps share the acBad failure
 * counter, the Out path and the static Smite.TestTargets.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using PassiveTree.Gems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Smite raised to level 10 with Wide Echo beside it:
        /// its own rows, the staff spell next to it, the cost of its
        /// strike, and its blow once it is back at its own level.</summary>
        private static IEnumerator SmiteScope1204Step(Player p)
        {
            // Resetting acBad makes the summary line count only this step's failed Ac checks, and
            // the ErrStop call at the end closes the error capture opened here.
            ErrStart();
            acBad = 0;
            // The eitr row is passed again in every later Rows call, so it stays in place until
            // the finally calls Rows with no arguments.
            var eitrBoost = new Mod(Stat.MaxEitrFlat, 300f);
            Clear(p);
            Rows(eitrBoost);
            p.SetGodMode(true);
            yield return ToArena(p);
            // The raw board is saved here so that the finally can put the player's own layout
            // back; when there is none, a fresh board is used.
            string before = GemPlayer.Raw;
            // The foe is declared outside the try so that the finally can reach it.
            Character foe = null;
            // the finally tears everything down, even when a step
            // fails or the scene changes
            try
            {
                var smite = SmiteGem.Def;
                var fireball = GemCatalog.Find("spell-fireball");
                var wide = GemCatalog.Find("wide");
                // The chip check runs and is reported before the null test below, so a missing gem
                // still shows up as a failure with its message.
                Ac(smite != null && fireball != null && wide != null
                   && smite.Chips.Length == 1
                   && smite.Chips[0] == Subject.SmiteBolt
                   && fireball.Chips.Contains(Subject.SpellGem),
                   $"the chips: Smite's [{(smite == null ? "-" : string.Join(",", smite.Chips))}]," +
                   $" Fireball's [{(fireball == null ? "-" : string.Join(",", fireball.Chips))}]," +
                   $" Smite's blows {HitTag.Strike | HitTag.Area | HitTag.SpellGem | HitTag.Smite}");
                // A yield break inside the try still runs the finally, so an early exit still
                // tears the set-up down.
                if(smite == null || fireball == null || wide == null)
                    yield break;
                // every cell of the board unlocked
                var smitePin = BoardState.Fresh();
                foreach(var smiteCell in GemBoard.Cells)
                    smitePin.Unlocked.Add(smiteCell.Id);
                GemPlayer.TestSet(smitePin);
                // The caches are invalidated after the board is swapped, so later reads see the
                // test board.
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
                ItemGrants.Forget(); MetaEnergy.Clear();
                var sceptre = Give(p, "PT_SceptrePious");
                var staff = Give(p, "PT_StaffKindling");
                yield return W(0.4f);
                if(sceptre == null || staff == null)
                {
                    Ac(false, $"items: sceptre {sceptre != null}, staff {staff != null}");
                    yield break;
                }
                // Smite goes on cell (0,0), Wide Echo on its neighbour (1,0), and Fireball on the
                // other side at (-1,0).
                var one = GbAt(0, 0);
                var two = GbAt(1, 0);
                var five = GbAt(-1, 0);
                yield return Wield(p, sceptre, 4f);
                yield return W(0.4f);
                // Move returns null on success and otherwise a reason string, which the set-up
                // message prints in place of "ok".
                string whyS = GemPlayer.Move(Nid(staff, fireball), five.Id);
                yield return W(ArenaBumpsMax);
                string why0 = GemPlayer.Move(Nid(sceptre, smite), one.Id);
                yield return W(ArenaBumpsMax);
                // Wide Echo beside Smite
                yield return SetSupport(two.Id, wide);
                var smiteNode = SmiteGem.HandNode(sceptre);
                Ac(whyS == null && why0 == null && smiteNode != null,
                   $"set-up: Fireball onto the board {whyS ?? "ok"}," +
                   $" Smite onto the board {why0 ?? "ok"}, Smite works {smiteNode != null}");
                if(smiteNode == null) yield break;
                // The flat level row makes up the gap to 10. For example, a base rank of 3 gives
                // +7. A base rank already at 10 or above gives 0 through Max.
                int baseRank = smiteNode.Rank;
                var support = new Mod(Stat.GemLevel,
                    UnityEngine.Mathf.Max(0, 10 - baseRank)) { Form = Form.Flat };
                Rows(eitrBoost, support);
                yield return W(0.4f);
                GemPlayer.Invalidate();
                yield return W(ArenaBumpsMax);
                // The node is looked up again after the level change instead of reusing the
                // earlier reference.
                smiteNode = SmiteGem.HandNode(sceptre);
                bool hasSupport = smiteNode != null
                    && smiteNode.Supports.Any(s => s.Id == wide.Id);
                Ac(smiteNode != null && smiteNode.Rank == 10 && hasSupport,
                   $"Smite at level {smiteNode?.Rank} (want 10, base {baseRank}), Wide Echo beside it linked {hasSupport}");
                if(smiteNode == null) yield break;
                float withSpell = SpellGemsMore();
                float staffBlow = Blow(staff);
                float rows = SmiteRowsMore();
                float smiteBlow = Blow(sceptre);
                float less = GemCatalog.Value(wide, "less", 1);
                // base10 and baseMult are Smite's multipliers at level 10 and at its base level.
                // For example, with base10 1.5 and less 0.2, the rows check wants ×1.2.
                float base10 = GemCatalog.Rank(smite, 1f, 10);
                float baseMult = GemCatalog.Rank(smite, 1f, baseRank);
                Ac(Near(rows, base10 * (1f - less)),
                   $"Smite's own rows over its chip: ×{rows:0.000} (want ×{base10 * (1f - less):0.000}: level 10 ×{base10:0.00}, Wide Echo ×{1f - less:0.00})");
                // The bearer's «with spell gems» multiplier must stay ×1, which keeps Smite's rows
                // apart from the spell gems' rows.
                Ac(Near(withSpell, 1f),
                   $"«with spell gems» on the bearer with Smite on the board: ×{withSpell:0.000} (want ×1: Smite's rows are not the spell gems')");
                foe = GbFoe(p, 2.2f, 0f);
                yield return W(0.5f);
                // the strike with the bar empty
                MetaEnergy.Set(smiteNode, 0f);
                Smite.LastExtra = -1;
                SmiteGem.Strike(p, sceptre, () => GbHit(p, foe));
                bool free = Smite.LastExtra == 1 && Mathf.Abs(SmiteGem.LastConsumed - 50f) < 0.5f;
                Ac(free, $"strikes with Smite's own row: +{Smite.LastExtra} (want 1), consumed {SmiteGem.LastConsumed:0} (want 50)");
                yield return W(ArenaBumpsMax);
                // Smite off the board
                string why2 = GemPlayer.Move(one.Id, Nid(sceptre, smite));
                yield return W(0.4f);
                GemPlayer.Invalidate();
                yield return W(ArenaBumpsMax);
                float withSpellOut = SpellGemsMore();
                float staffBlowOut = Blow(staff);
                // Requiring staffBlow above zero keeps two zero blows from passing the equality
                // check.
                Ac(why2 == null && SmiteGem.HandNode(sceptre) == null
                   && Near(withSpell, withSpellOut) && Near(staffBlow, staffBlowOut)
                   && staffBlow > 0f,
                   $"the staff spell with and without Smite: «with spell gems» ×{withSpell:0.000} / ×{withSpellOut:0.000}, its blow {staffBlow:0.##} / {staffBlowOut:0.##} (want the same; Smite home {why2 ?? "ok"})");
                // Wide Echo and the level boost taken away again
                yield return SetSupport(two.Id, null);
                Rows(eitrBoost);
                yield return W(0.4f);
                string whyF = GemPlayer.Move(Nid(sceptre, smite), one.Id);
                yield return W(0.4f);
                GemPlayer.Invalidate();
                yield return W(ArenaBumpsMax);
                smiteNode = SmiteGem.HandNode(sceptre);
                float aloneBlow = Blow(sceptre);
                float aloneRows = SmiteRowsMore();
                // The expected ratio is the level-10 multiplier with Wide Echo over the base
                // multiplier. For example, 1.5 × 0.8 / 1.2 gives ×1.0. A zero aloneBlow yields
                // ratio 0, so the check fails instead of dividing by zero, and the ratio must
                // match within 1% of expect.
                float expect = base10 * (1f - less) / baseMult;
                float ratio = aloneBlow > 0f ? smiteBlow / aloneBlow : 0f;
                Ac(whyF == null && smiteNode != null && smiteNode.Rank == baseRank
                   && Near(aloneRows, baseMult)
                   && Mathf.Abs(ratio - expect) < 0.01f * expect,
                   $"Smite's blow: {smiteBlow:0.##} at level 10 with Wide Echo, {aloneBlow:0.##} alone at level {smiteNode?.Rank} - ×{ratio:0.000} (want ×{expect:0.000}); its rows alone ×{aloneRows:0.000} (want ×{baseMult:0.000})");
            }
            finally
            {
                // The teardown runs on every exit: it kills the foe, clears the rows, restores the
                // saved board, refreshes the caches and empties the bars.
                GbKill(foe);
                Rows();
                GemPlayer.TestSet(before != null ? BoardState.Parse(before) : BoardState.Fresh());
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
                MetaEnergy.Clear();
                Clear(p);
            }
            Line("  smitescope1204: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Writes the icons of a few weapons, the sceptre's model and
        /// swing screenshots and the damage Smite deals to nearby
        /// boars, then quits.
        /// </summary>
        private static IEnumerator Smites(Player p)
        {
            var drawn = new StringBuilder();
            foreach(var pre in new[] { "Club", "MaceBronze", "MaceIron", "SledgeStagbreaker", "AxeBronze", "StaffFireball" })
            {
                // Any prefab, component or icon that is missing along the chain skips that weapon.
                var spr = ObjectDB.instance.GetItemPrefab(pre)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                if(spr == null) continue;
                var rect = spr.textureRect;
                // The icon may cover only part of a larger texture, so the whole texture is
                // blitted into a temporary render texture and only the icon's rectangle is read
                // back.
                var full = RenderTexture.GetTemporary(spr.texture.width, spr.texture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(spr.texture, full);
                var saved = RenderTexture.active;
                RenderTexture.active = full;
                var crop = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.ARGB32, false);
                // The read rectangle's y counts from the bottom edge, as the rect's does. For
                // example, in a texture 256 high, a rect at y 64 with height 64 is read at 64.
                crop.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
                crop.Apply();
                // The previous active render texture is restored before the temporary one is
                // released.
                RenderTexture.active = saved;
                RenderTexture.ReleaseTemporary(full);
                // When Out is empty, the file name is relative and starts with "-icon-".
                File.WriteAllBytes((string.IsNullOrEmpty(Out) ? "" : Out) + "-icon-" + pre + ".png", crop.EncodeToPNG());
                UnityEngine.Object.Destroy(crop);
                drawn.AppendLine("icon " + pre + ": " + rect.width + "x" + rect.height);
            }
            var item = ObjectDB.instance.GetItemPrefab("PT_SceptrePious");
            drawn.AppendLine("item: " + (item != null)
                + ", recipe: " + ObjectDB.instance.m_recipes.Any(r => r.m_item != null && r.m_item.name == "PT_SceptrePious"));
            var inst = item?.GetComponent<ItemDrop>()?.m_itemData;
            drawn.AppendLine("weapon damage total: " + (inst == null ? "-" : inst.GetDamage().GetTotalDamage().ToString("0.##"))
                + ", skill " + inst?.m_shared.m_skillType + ", profile " + WeaponAffixes.For(inst).Combat);
            p.GetInventory().AddItem("PT_SceptrePious", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            // held is the first inventory item that Sceptres.Is accepts; it stays null if there is
            // none, and later uses read it with ?.
            var held = p.GetInventory().GetAllItems().FirstOrDefault(x => Sceptres.Is(x));
            if(held != null) p.EquipItem(held, true);
            yield return new WaitForSecondsRealtime(1f);
            // Screenshot names use Out as their prefix, or "pov-shot" in the config folder when
            // Out is empty.
            var shot = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            if(GameCamera.instance != null && item != null)
            {
                var cam = GameCamera.instance.transform;
                var attach = item.transform.Find("attach");
                if(attach != null)
                {
                    // A copy of the sceptre prefab's "attach" child is placed 1.1 units in front
                    // of the camera and slightly below it, then destroyed after the screenshot.
                    var copy = UnityEngine.Object.Instantiate(attach.gameObject,
                        cam.position + cam.forward * 1.1f - cam.up * 0.1f,
                        Quaternion.LookRotation(cam.right, cam.up));
                    copy.SetActive(true);
                    yield return new WaitForSecondsRealtime(0.6f);
                    ScreenCapture.CaptureScreenshot(shot + "-model.png");
                    yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                    if(copy != null) UnityEngine.Object.Destroy(copy);
                }
            }
            drawn.AppendLine("attack animation: " + held?.m_shared.m_attack.m_attackAnimation);
            // The labels match the waits: after StartAttack, four shots are taken 0.2 s apart and
            // labelled 0.2 to 0.8.
            float[] swings = { 0.2f, 0.4f, 0.6f, 0.8f };
            if(GameCamera.instance != null) GameCamera.instance.m_distance = 3.2f;
            p.StartAttack(null, false);
            for(int i = 0; i < swings.Length; i++)
            {
                yield return new WaitForSecondsRealtime(0.2f);
                ScreenCapture.CaptureScreenshot(shot + "-swing-" + swings[i].ToString("0.0") + ".png");
            }
            yield return new WaitForSecondsRealtime(1.5f);
            // a round with no extra targets, then one with two
            for(int extra = 0; extra <= 1; extra++)
            {
                // The first round uses no extra targets and the second uses two. The field is
                // reset to 0 after the loop so that the test value does not stay set.
                Smite.TestTargets = extra == 0 ? 0 : 2;
                var attackers = new List<Character>();
                var prefab = ZNetScene.instance.GetPrefab("Boar");
                for(int i = 0; i < 3; i++)
                {
                    // The boars spawn 4, 6.5 and 9 units ahead, offset 2 left, centred, and 2
                    // right for i = 0, 1 and 2.
                    var at = p.transform.position + p.transform.forward * (4f + i * 2.5f) + p.transform.right * (i - 1) * 2f;
                    var inst2 = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    attackers.Add(inst2.GetComponent<Character>());
                }
                yield return new WaitForSecondsRealtime(1.5f);
                foreach(var d in attackers)
                    (d.GetComponent<MonsterAI>())?.SetHuntPlayer(false);
                // Health is read before the cast, which is aimed at the first boar only. Each
                // boar's damage is its health before minus its health after.
                var before = attackers.Select(d => d.GetHealth()).ToList();
                Smite.Cast(p, held, new List<Character>() { attackers[0] });
                yield return new WaitForSecondsRealtime(0.1f);
                ScreenCapture.CaptureScreenshot(shot + "-smite-" + extra + ".png");
                yield return new WaitForSecondsRealtime(0.6f);
                drawn.AppendLine("round " + extra + " (extra targets " + Smite.TestTargets + "): "
                    + string.Join(AgComma, attackers.Select((d, i) => (before[i] - d.GetHealth()).ToString("0.00"))));
                // Boars are destroyed through ZNetScene rather than with Object.Destroy.
                foreach(var d in attackers) if(d != null) ZNetScene.instance.Destroy(d.gameObject);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Smite.TestTargets = 0;
            // The text report is written only when Out is set, although the message below prints
            // Out either way.
            if(!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, drawn.ToString());
            Say("inventory written: " + Out);
            Application.Quit();
        }
    }
}
