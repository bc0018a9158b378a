/*
 * Runs in-game checks that the mod's item, damage and gem systems give the expected numbers, and
 * prints each step's summary through Line. Each step is a coroutine taking the local player. It
 * opens with ErrStart, resets its own failure counter, and clears the inventory and developer
 * affix rows with Clear and Rows. It repeats Clear and Rows before its final summary so the next
 * step starts from the same state. The helpers at the end give, count and remove items and replace
 * the developer affix rows that the steps share.
 */
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator JewelleryAscend534Step(Player p)
        {
            ErrStart();
            adm check = default(adm);
            check.bad = 0;
            // Starting from an empty inventory and no developer rows keeps earlier steps from
            // changing the base stats captured below.
            Clear(p);
            Rows();
            string why;
            string result;
            // Each prefab goes through the same sequence: build a magic item, snapshot it, ascend
            // it, compare against the snapshot, round-trip it through inventory serialization,
            // then try the follow-up currencies.
            foreach (string prefab in new[] { "PT_Ring_Physical", "PT_BeltMeadows", "BeltStrength" })
            {
                ItemDrop.ItemData it = Give(p, prefab);
                it.m_quality = 3;
                Rarity.Set(it, ItemRarity.Magic);
                // The fixed seed 33 gives the same affix roll on every run, so the snapshot that
                // follows is reproducible.
                LootRoller.AddAffix(it, null, default(LootCatalog.Place?), 0f, new System.Random(33), out why);
                // Everything captured here comes before ascension and is the baseline the later
                // equality checks compare against.
                string envelope = GearEnvelope.Of(it)?.Encode();
                var saved = new Dictionary<string, string>(it.m_customData);
                float durability = it.GetMaxDurability();
                float block = it.GetBaseBlockPower();
                float damage = it.GetDamage().GetTotalDamage();
                int cells = Belts.FoodCells(it);

                // Success needs both the currency call to succeed and the stored ascension to be
                // level-only, not just any ascension record.
                bool applied = RuneActions.Apply("PT_BrandQueen", it, out result, out why, null)
                    && (ItemAscension.Of(it)?.LevelOnly ?? false);
                jfh(applied, "t1858 ring/belt accepted by real currency path: " + prefab + " " + result, ref check);

                int target = BiomeLevels.Of(Heightmap.Biome.AshLands);
                bool reached = CraftLevel.Of(it) == target && GearEnvelope.Of(it)?.ItemLevel == target;
                jfh(reached, "t1858 item and affix envelope reach target biome: " + prefab, ref check);

                // The current envelope is passed through Encode and Decode, and the original is
                // decoded and given the new level. The two encodings then match only if the item
                // level is the sole change, with affixes untouched.
                GearEnvelope now = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
                GearEnvelope expected = GearEnvelope.Decode(envelope);
                expected.ItemLevel = target;
                bool unchanged = now.Encode() == expected.Encode()
                    && it.m_quality == 3
                    && it.GetMaxDurability() == durability
                    && it.GetBaseBlockPower() == block
                    && it.GetDamage().GetTotalDamage() == damage
                    && Belts.FoodCells(it) == cells;
                jfh(unchanged, "t1858 existing affixes/implicit effects/quality/base stats unchanged: " + prefab, ref check);

                // Every key present before ascension must still hold its old value, except
                // pt.gear, which is skipped as the one key allowed to differ. Keys added by
                // ascension are not in saved, so they cannot fail this check.
                bool metadataKept = saved
                    .Where(k => k.Key != "pt.gear")
                    .All(k => it.m_customData.TryGetValue(k.Key, out string value) && value == k.Value);
                jfh(metadataKept, "t1858 other saved metadata unchanged: " + prefab, ref check);

                // A 2x1 inventory holding one clone is saved to a ZPackage and loaded from its raw
                // bytes into a second inventory. This exercises the game's own item serialization
                // rather than the mod's encoders, and Single throws if the load yields anything
                // other than exactly one item.
                var bag = new Inventory("ascend", null, 2, 1);
                ItemDrop.ItemData copy = it.Clone();
                copy.m_gridPos = new Vector2i(0, 0);
                bag.AddItem(copy);
                var package = new ZPackage();
                bag.Save(package);
                var loaded = new Inventory("load", null, 2, 1);
                loaded.Load(new ZPackage(package.GetArray()));
                ItemDrop.ItemData back = loaded.GetAllItems().Single();
                jfh((ItemAscension.Of(back)?.LevelOnly ?? false)
                    && CraftLevel.Of(back) == target
                    && back.GetMaxDurability() == durability
                    && back.m_quality == 3,
                    "t1858 v2 jewellery metadata survives native item serialization: " + prefab, ref check);

                // The item already carries one essence, so a second brand must be refused by
                // CanApply.
                jfh(!ItemAscension.CanApply("PT_BrandFader", it, out why), "t1858 existing one-essence limit preserved: " + prefab, ref check);
                // A reroll after ascending must keep the target level and leave at least one
                // affix.
                jfh(RuneActions.Apply("PT_RuneOfChange", it, out result, out why, null)
                    && GearEnvelope.Of(it).ItemLevel == target
                    && GearEnvelope.Of(it).Affixes.Count >= 1,
                    "t1858 subsequent magic reroll uses ascended level: " + prefab + " " + result, ref check);
            }

            // A fresh frost ring gets no quality or affixes, so refusal of the Eikthyr brand here
            // can only come from the ring's own base biome.
            ItemDrop.ItemData frostRing = Give(p, "PT_Ring_Frost");
            jfh(!ItemAscension.CanApply("PT_BrandEikthyr", frostRing, out why), "t1858 ring's real base biome prevents same/lower ascent", ref check);

            ItemDrop.ItemData axe = Give(p, "AxeFlint");
            // The hand-built legacy record has real damage and durability values and LevelOnly
            // unset, unlike the jewellery path above.
            var legacy = new ItemAscension.Data
            {
                Essence = "PT_EssenceOfEikthyr",
                Biome = Heightmap.Biome.BlackForest,
                D = new HitData.DamageTypes { m_slash = 123f },
                DL = new HitData.DamageTypes { m_slash = 7f },
                Dur = 140f,
                DurL = 11f
            };
            // Encode is not public, so it is reached through reflection to produce the same saved
            // string the legacy path would write.
            string encoded = (string)AccessTools.Method(typeof(ItemAscension), "Encode", null, null).Invoke(null, new object[] { legacy });
            axe.m_customData["pt.ascend"] = encoded;
            // Native values are only printed, for reading alongside the assertion below; they are
            // not compared.
            Line("  legacy fixture: native slash=" + axe.GetDamage(2, 0f).m_slash
                + ", native durability=" + axe.GetMaxDurability(2)
                + ", maker bonus=" + Crafting.MakersDurability(axe));
            // The expected 151 is the fixture's Dur of 140 plus its DurL of 11, read at quality 2.
            // The last condition makes sure reading the ascension did not rewrite the stored
            // string.
            jfh(encoded.StartsWith("1|")
                && !ItemAscension.Of(axe).LevelOnly
                && ItemAscension.Of(axe).D.m_slash == 123f
                && ItemAscension.Of(axe).DL.m_slash == 7f
                && ItemAscension.PlainDurability(axe, 2) == 151f
                && axe.m_customData["pt.ascend"] == encoded,
                "t1858 historical v1 weapon ascension retains exact damage/durability and saved bytes", ref check);

            Clear(p);
            Rows();
            Line("  jewelleryascend534: " + (check.bad == 0 ? "OK" : check.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield return W(0.1f);
        }

        /// <summary>
        /// Calls jfi four times with fixed inputs and compares each result to a closed-form value
        /// within a small float tolerance. The Ex messages carry each expected derivation.
        /// </summary>
        private static IEnumerator MorePer1105Step(Player p)
        {
            ErrStart();
            exBad = 0;
            float perStep = jfi(30f, 0.1f, 10f, 0f);
            float belowStep = jfi(5f, 0.1f, 10f, 0f);
            float less = jfi(30f, -0.5f, 10f, 0f);
            // The last argument adds a second more-row, so this case is the only one testing that
            // separate rows multiply rather than add.
            float withMore = jfi(30f, 0.1f, 10f, 0.5f);
            Ex(Mathf.Abs(perStep - 1.3f) < 0.002f, string.Format("×1.1 for each 10 might at 30 might: ×{0:0.####} (one multiplier 1 + 0.1·3 = ×1.3 expected)", perStep));
            Ex(Mathf.Abs(belowStep - 1f) < 0.0001f, string.Format("the same row below one step (5 might): ×{0:0.####} (×1 expected)", belowStep));
            Ex(Mathf.Abs(less) < 0.002f, string.Format("×0.5 less for each 10 might at 30 might: ×{0:0.####} (1 − 0.5·3 below zero: ×0 expected)", less));
            // The tolerance of 0.003 around 1.95 covers float rounding in the product 1.3 × 1.5.
            Ex(Mathf.Abs(withMore - 1.9499999f) < 0.003f, string.Format("with another ×1.5 more row: ×{0:0.####} (1.3 × 1.5 = ×1.95 expected - more rows multiply)", withMore));
            Line("  moreper1105: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Increments msHits only for damaging hits on bvDummy. Zero-damage hits, null hits and
        /// other characters are ignored. The __instance parameter name follows Harmony's
        /// patch-argument convention.
        /// </summary>
        private static void MsCount(Character __instance, HitData hit)
        {
            if (__instance != null && __instance == bvDummy && hit != null && hit.GetTotalDamage() > 0f)
            {
                msHits++;
            }
        }

        private static IEnumerator NetGemsStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            // God mode keeps the tester alive through the arena fights that follow.
            p.SetGodMode(true);
            yield return ToArena(p);
            NetQAResult found = new NetQAResult();
            // Waits up to 120 seconds for a second connected client; without one the step records
            // a single failure and does nothing else.
            yield return NetQA.Find(p, found, 120f);
            if (!found.Answered)
            {
                Ac(false, "netgems: no helper client");
            }
            else
            {
                // The player's current gem board is saved here so the finally block can put it
                // back after the test boards replace it.
                string keep = GemPlayer.Raw;
                try
                {
                    Cell c0 = GbAt(0, 0);
                    Cell c1 = GbAt(1, 0);
                    Cell c3 = GbAt(1, -1);
                    Vector3 fwd = p.transform.forward;
                    Vector3 spot = p.transform.position + fwd * 3f;
                    NetQAResult a = new NetQAResult();
                    // Creatures are spawned through the helper client so that client owns them.
                    // That way curses and damage must cross the network to take effect.
                    yield return NetQA.Spawn("Greydwarf", spot, false, 2000f, a, 15f, 0f, true, true, false);
                    NetQAResult b = new NetQAResult();
                    yield return NetQA.Spawn("Greydwarf", spot + p.transform.right * 3f, false, 2000f, b, 15f, 0f, true, true, false);
                    // If either spawn returned no id, the step stops here. The finally block still
                    // restores the gem state, but the summary line below is skipped.
                    if (a.Id == ZDOID.None || b.Id == ZDOID.None)
                    {
                        Ac(false, "netgems: no creatures from B");
                        yield break;
                    }
                    Ac(NetQA.OwnedByOther(a.Id) && NetQA.OwnedByOther(b.Id), string.Format("netgems: both greydwarfs owned by B ({0})", NetQA.OwnerOf(a.Id)));
                    Character ga = ZNetScene.instance.FindInstance(a.Id)?.GetComponent<Character>();
                    Character gb = ZNetScene.instance.FindInstance(b.Id)?.GetComponent<Character>();

                    // ForceProc makes gem triggers fire on every hit, so a single 1-blunt tap is
                    // enough to apply the curse.
                    GemRuntime.ForceProc = true;
                    GemPlayer.TestSet(GbBoard(new[] { (c0.Id, "activate-hit"), (c1.Id, "curse-elements") }));
                    HitData tap = new HitData { m_skill = Skills.SkillType.Clubs, m_point = ga.GetCenterPoint(), m_dir = fwd };
                    tap.m_damage = new HitData.DamageTypes { m_blunt = 1f };
                    tap.SetAttacker(p);
                    ga.Damage(tap);
                    float curse = 0f;
                    // Polls every 0.2 seconds for up to 5 seconds, stopping as soon as a nonzero
                    // curse value appears, since the curse is written by the owning client.
                    for (float t = 0f; t < 5f && curse == 0f; t += 0.2f)
                    {
                        yield return W(0.2f);
                        curse = Curses.Of(ga, "curse-elements");
                    }
                    Ac(curse < 0f && Curses.CountBy(ga, p.GetPlayerID()) == 1,
                        string.Format("netgems: A's curse on B's creature, written by B: value {0:0.##}, curses of A there {1}", curse, Curses.CountBy(ga, p.GetPlayerID())));

                    // Health is read from the owning client before the fire hits, so both losses
                    // are measured where the damage is actually applied.
                    NetQAResult r0 = new NetQAResult();
                    yield return NetQA.Inspect(a.Id, r0, 5f);
                    NetQAResult r1 = new NetQAResult();
                    yield return NetQA.Inspect(b.Id, r1, 5f);
                    // The CritNoBonus row is applied before the fire hits, and the wait after it
                    // gives the change time to take effect.
                    Rows(new Mod(Stat.CritNoBonus, 1f, false));
                    yield return W(ArenaBumpsMax);
                    foreach (Character target in new[] { ga, gb })
                    {
                        HitData fire = new HitData { m_point = target.GetCenterPoint(), m_dir = fwd };
                        fire.m_damage = new HitData.DamageTypes { m_fire = 100f };
                        fire.SetAttacker(p);
                        Combat.Echo.Mark(fire);
                        target.Damage(fire);
                    }
                    yield return W(ArenaFlat);
                    NetQAResult s0 = new NetQAResult();
                    yield return NetQA.Inspect(a.Id, s0, 5f);
                    NetQAResult s1 = new NetQAResult();
                    yield return NetQA.Inspect(b.Id, s1, 5f);
                    float cursedLoss = r0.Hp - s0.Hp;
                    float plainLoss = r1.Hp - s1.Hp;
                    // The cursed creature must lose more than 8% above the uncursed one. Requiring
                    // a positive plain loss keeps a total miss from passing.
                    Ac(plainLoss > 0f && cursedLoss > plainLoss * 1.08f,
                        string.Format("netgems: fire 100 at B's greydwarfs - cursed lost {0:0.#}, uncursed {1:0.#} (x{2:0.##}) at the owner", cursedLoss, plainLoss, cursedLoss / Mathf.Max(0.01f, plainLoss)));

                    GemPlayer.TestSet(GbBoard(new[] { (c0.Id, "activate-hit"), (c1.Id, "storm-proc") }));
                    NetQAResult before = new NetQAResult();
                    yield return NetQA.Inspect(a.Id, before, 5f);
                    HitData storm = new HitData { m_skill = Skills.SkillType.Clubs, m_point = ga.GetCenterPoint(), m_dir = fwd };
                    storm.m_damage = new HitData.DamageTypes { m_blunt = 1f };
                    storm.SetAttacker(p);
                    ga.Damage(storm);
                    Rows(new Mod(Stat.MaxEitrFlat, 120f, false));
                    yield return W(0.5f);
                    // The aura cell must be both placed on the board and added to On before the
                    // board is set.
                    BoardState aura = GbBoard(new[] { (c3.Id, "rune-aura") });
                    aura.On.Add(c3.Id);
                    GemPlayer.TestSet(aura);
                    yield return W(2.5f);
                    NetQAResult after = new NetQAResult();
                    yield return NetQA.Inspect(a.Id, after, 5f);
                    Line("  B before: " + before.Note);
                    Line("  B after:  " + after.Note);
                    // The aura check accepts a held count of either 1 or 2.
                    Ac(after.Note.Contains("aura rows held 1") || after.Note.Contains("aura rows held 2"), "netgems: A's Rune Veil rows held on B");
                    // The check compares the jfk readings taken from the notes before and after;
                    // the after value must be larger.
                    Ac(jfk(after.Note) > jfk(before.Note), string.Format("netgems: A's bolts drawn on B ({0} -> {1})", jfk(before.Note), jfk(after.Note)));
                }
                finally
                {
                    GemRuntime.ForceProc = false;
                    // Restores the saved board, or a fresh one if the player had none.
                    GemPlayer.TestSet(keep != null ? BoardState.Parse(keep) : BoardState.Fresh());
                    NetQA.Done();
                }
                Rows();
                Clear(p);
                Line("  netgems: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            }
        }

        private static bool NetworkHost => false;

        private static bool NetworkClient => false;

        /// <summary>
        /// Read runs on every access, so Phase and Arg reflect the latest state each time this
        /// property is evaluated.
        /// </summary>
        private static bool NetworkListen
        {
            get
            {
                Read();
                return Phase == "newtry" && (Arg == "nethmapwipeh" || Arg == "nethmapwipec");
            }
        }

        private static bool QaHostUp()
        {
            return false;
        }

        /// <summary>
        /// Every message goes both into the nt buffer and to Say.
        /// </summary>
        private static void Line(string s)
        {
            nt.AppendLine(s);
            Say(s);
        }

        /// <summary>
        /// Replaces the developer affix rows with exactly the given mods and notifies listeners. A
        /// call with no arguments removes them all.
        /// </summary>
        private static void Rows(params Mod[] mods)
        {
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.AddRange(mods);
            Progress.DevAffixesChanged();
        }

        /// <summary>
        /// Unless raw is set, the pt.unid key is stripped so the item behaves as identified. A null
        /// result is reported but still returned, so callers see the null.
        /// </summary>
        private static ItemDrop.ItemData Give(Player p, string prefab)
        {
            ItemDrop.ItemData item = p.GetInventory().AddItem(prefab, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            if (item == null)
            {
                Line("  ! could not give " + prefab);
            }
            else if (!raw)
            {
                item.m_customData.Remove("pt.unid");
            }
            return item;
        }

        /// <summary>
        /// The finally block resets raw even if Give throws, so the flag cannot leak into later
        /// Give calls.
        /// </summary>
        private static ItemDrop.ItemData GiveRaw(Player p, string prefab)
        {
            raw = true;
            try
            {
                return Give(p, prefab);
            }
            finally
            {
                raw = false;
            }
        }

        /// <summary>
        /// Ensures the custom data dictionary exists before marking it, and passes a null item
        /// through unchanged.
        /// </summary>
        private static ItemDrop.ItemData Kit(ItemDrop.ItemData it)
        {
            if (it != null)
            {
                if (it.m_customData == null)
                {
                    it.m_customData = new Dictionary<string, string>();
                }
                it.m_customData["pt.qa.noimplicit"] = "1";
            }
            return it;
        }

        /// <summary>
        /// Counts matching inventory entries, not stack sizes, plus ground drops of the same prefab
        /// whose network view is valid. Destroyed or invalid drops are skipped.
        /// </summary>
        private static int CountOf(Player p, string prefab)
        {
            int count = p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop == null)
                {
                    continue;
                }
                if (drop.m_itemData?.m_dropPrefab != null && drop.m_itemData.m_dropPrefab.name == prefab)
                {
                    if (drop.GetComponent<ZNetView>()?.IsValid() ?? false)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        private static void Clear(Player p)
        {
            p.UnequipAllItems();
            // ToArray takes a snapshot so items can be removed without changing the collection
            // being iterated.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToArray())
            {
                p.GetInventory().RemoveItem(item);
            }
        }
    }
}
