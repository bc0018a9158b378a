/*
 * Two coroutine self-tests for runic crafting, each opened by ErrStart and closed by ErrStop, with
 * problems counted in a local `bad` that gew receives by reference. RunicFx checks that every
 * effect name used by the anvil resolves. It then spawns an anvil in the arena and strikes it once
 * per effect set. After waiting, it checks that the strikes left no networked effect objects
 * behind. RunicAffix forges every eligible item plainly and with each alloy, comparing alloy fit
 * against the plan, and samples main glyphs on forged copies. It then measures, per fixed base
 * item, how much an alloy raises the share of matching affixes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator RunicFx(Player p)
        {
            ErrStart();
            int bad = 0;
            // Sets can reuse names, so the flattened list is deduplicated and each name is checked
            // once.
            foreach (string fx in RunicCraft.Anvil.FxPrefabs.SelectMany(x => x).Distinct())
            {
                // "forge" is not looked up through FxPrefab; it passes when the forge station's
                // craft effect list has at least one entry.
                if (fx == "forge")
                {
                    EffectList cr = ZNetScene.instance.GetPrefab("forge")?.GetComponent<CraftingStation>()?.m_craftItemEffects;
                    // The cast lets `??` fall back to an empty array when the station or its
                    // effect list is null.
                    gew(cr != null && cr.m_effectPrefabs?.Length > 0, "forge craft effects: " + string.Join(",", (IEnumerable<string>)cr?.m_effectPrefabs?.Select(e => e.m_prefab?.name) ?? new string[0]), ref bad);
                    continue;
                }
                GameObject f = RunicCraft.Anvil.FxPrefab(fx);
                // Clip lengths come from every ZSFX in the children, inactive ones included,
                // formatted to one decimal (a 1.53 s clip shows as "1.5s").
                string[] cs = f == null ? new string[0] : (from z in f.GetComponentsInChildren<ZSFX>(true)
                                                           from c in (z.m_audioClips ?? new AudioClip[0])
                                                           where c != null
                                                           select c.length.ToString("0.0") + "s").ToArray();
                gew(f != null, fx + " -> " + (f == null ? "missing" : f.name + " clips " + string.Join(",", cs) + (f.GetComponent<ZNetView>() != null ? " (networked, made once)" : "")), ref bad);
            }
            yield return ToArena(p);

            // Instance IDs of the existing network views are recorded so that the later scan only
            // reports objects created by the strikes.
            HashSet<int> before = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.GetInstanceID()));
            Container anvil = UnityEngine.Object.Instantiate(RunicCraft.Anvil.Prefab, p.transform.position + p.transform.forward * 2.5f, Quaternion.identity).GetComponent<Container>();
            yield return W(0.5f);
            // Each index strikes one effect set, 0.35 s apart.
            for (int i = 0; i < RunicCraft.Anvil.FxPrefabs.Length; i++)
            {
                RunicCraft.Anvil.Strike(anvil, i);
                yield return W(0.35f);
            }
            yield return Shot("anvil-fx", 0.2f);
            // The 10 s wait gives spawned effects time to expire before the leak check.
            yield return W(10f);

            // Clone names lose "(Clone)" and are matched against every '|'-separated entry of
            // every set, so only effect prefabs count.
            List<string> stray = UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(pws).Where(v => !before.Contains(v.GetInstanceID())).Select(v => v.name.Replace("(Clone)", "")).Where(n => RunicCraft.Anvil.FxPrefabs.Any(set => set.Any(sp => sp.Split('|').Contains(n)))).ToList();
            gew(stray.Count == 0, "no network objects left by the effects (after 10 s): " + string.Join(",", stray), ref bad);

            ZNetScene.instance.Destroy(anvil.gameObject);
            Line("  runicfx: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        static IEnumerator RunicAffix()
        {
            ErrStart();
            int bad = 0;
            // Fresh instances are built from distinct prefab names; items that are not Eligible or
            // have a unique affix are dropped.
            List<ItemDrop.ItemData> items = (from x in ObjectDB.instance.m_items where x != null && x.GetComponent<ItemDrop>() != null select x.name).Distinct().Select(RcFresh).Where(it => RunicCraft.Potential.Eligible(it) && !LootAffixes.HasUnique(it.m_dropPrefab.name)).ToList();
            Line("  eligible items: " + items.Count);
            int refused = 0, pwrFalse = 0;
            List<string> imperfect = new List<string>();
            Dictionary<string, HashSet<string>> favouredOn = Defs.Alloys.ToDictionary(a => a.Id, a => new HashSet<string>());
            Dictionary<string, List<string>> byKind = new Dictionary<string, List<string>>();
            // A glyph run whose Why equals this text counts as a failure.
            string unready = L.Id("runic.why.failed", "The action failed; nothing was spent");
            int runs = 0, mainRuns = 0;
            List<string> mainImp = new List<string>();
            int n = 0;
            foreach (ItemDrop.ItemData it in items)
            {
                // Grouping key, for example the item type followed by "/" and the skill when the
                // skill is not None.
                string sub = it.m_shared.m_itemType + (it.m_shared.m_skillType != Skills.SkillType.None ? "/" + it.m_shared.m_skillType : "");
                var pool = LootRoller.ForgePool(it);
                Craft.Outcome plain = RcDo(it.Clone(), 7 + n, RcPlain);
                // A plan with no alloys that already gives a Why counts as refused up front.
                // Otherwise, a plain forge that is not Done is a refusal, and the first 25 are
                // kept for the report.
                if (Craft.Prepare(it, new string[0], 5, RcPlain).Why != null) pwrFalse++; else if (!plain.Done) { refused++; if (imperfect.Count < 25) imperfect.Add(it.m_dropPrefab.name + " (" + pool.Count + " defs: " + plain.Why + ")"); }
                // An alloy fits when it matches at least one definition in the item's forge pool.
                List<string> fits = Defs.Alloys.Where(a => pool.Any(d => a.Matches(d))).Select(a => a.Id).ToList();
                foreach (string id in fits) favouredOn[id].Add(sub);
                // Only the first item seen of each kind is described.
                if (!byKind.ContainsKey(sub)) byKind[sub] = new List<string> { it.m_dropPrefab.name + ": " + pool.Count + " defs, alloys " + fits.Count + "/11 - " + string.Join(AgComma, Defs.Alloys.Where(a => !fits.Contains(a.Id)).Select(a => a.Name)) + " none" };
                foreach (AlloyDef al in Defs.Alloys)
                {
                    Craft.Plan pl = Craft.Prepare(it, new[] { al.Id }, 5, RcPlain);
                    bool exp = fits.Contains(al.Id);
                    // A mismatch is either a fitting alloy planned as incompatible or a
                    // non-fitting one planned as compatible.
                    if (exp == pl.Incompatible) { bad++; Line("  ! " + it.m_dropPrefab.name + " " + al.Name + ": has " + exp + ", plan " + pl.Why); }
                }
                // n is tested before it is incremented below, so items 0, 4, 8 and so on are
                // sampled, provided they forged plainly. Each main glyph is applied to a freshly
                // forged copy.
                if (plain.Done && n % 4 == 0)
                    foreach (GlyphDef gl in Defs.Glyphs.Where(g => g.Main))
                    {
                        ItemDrop.ItemData cp = it.Clone();
                        RcDo(cp, 9 + n, RcPlain);
                        Craft.Outcome r = RcDo(cp, 99 + n, RcPlain, gl.Id);
                        runs++;
                        if (r.Why == unready) { mainRuns++; if (mainImp.Count < 10) mainImp.Add(it.m_dropPrefab.name + " " + gl.Id); }
                    }
                // Yields a frame every 25 items.
                if (++n % 25 == 0) yield return null;
            }
            // Items that were neither refused nor lacked their own properties forged fully.
            int none = items.Count - refused - pwrFalse;
            gew(refused == 0, "plain forging: " + none + "/" + items.Count + " full, " + pwrFalse + " without own properties refused up front" + (imperfect.Count > 0 ? " - " + string.Join("; ", imperfect) : ""), ref bad);
            gew(mainRuns == 0, "main glyphs on forged items: " + runs + " runs, " + mainRuns + " errors " + string.Join("; ", mainImp), ref bad);
            foreach (KeyValuePair<string, List<string>> kv in byKind.OrderBy(x => x.Key)) Line("  [" + kv.Key + "] " + kv.Value[0]);
            // Each alloy must fit at least one item kind.
            foreach (AlloyDef a in Defs.Alloys)
                gew(favouredOn[a.Id].Count > 0, a.Name + " favours properties on: " + string.Join(AgComma, favouredOn[a.Id].OrderBy(x => x)), ref bad);

            string[] bases = { "SwordIron", "BowFineWood", "StaffFireball", "ArmorIronChest", "ShieldBronzeBuckler", "HelmetDrake", "CapeLinen", "KnifeSilver" };
            foreach (string b in bases)
            {
                // Bases missing from the object database are skipped.
                if (ObjectDB.instance.GetItemPrefab(b) == null) continue;
                List<string> dsc = new List<string>();
                ItemDrop.ItemData probe = RcFresh(b);
                List<LootCatalog.AffixDef> pool = LootRoller.ForgePool(probe);
                foreach (AlloyDef a in Defs.Alloys)
                    if (pool.Any(d => a.Matches(d)))
                    {
                        int before0 = 0, after = 0, total = 0;
                        // Both items in a pair use the same seed, 5000 + rep, so differences come
                        // from the alloy.
                        for (int rep = 0; rep < 120; rep++)
                        {
                            ItemDrop.ItemData withAlloy = RcFresh(b);
                            RcDo(withAlloy, 5000 + rep, RcPlain, a.Id);
                            ItemDrop.ItemData withoutAlloy = RcFresh(b);
                            RcDo(withoutAlloy, 5000 + rep, RcPlain);
                            after += GearEnvelope.Of(withAlloy)?.Affixes.Count(f => f.Definition != null && a.Matches(f.Definition)) ?? 0;
                            before0 += GearEnvelope.Of(withoutAlloy)?.Affixes.Count(f => f.Definition != null && a.Matches(f.Definition)) ?? 0;
                            total += GearEnvelope.Of(withoutAlloy)?.Affixes.Count ?? 0;
                        }
                        (AlloyDef forAlloy, float backfill, float forKind) f0 = Craft.Prepare(probe, new[] { a.Id }, 5, RcPlain).Shares.FirstOrDefault();
                        // Both percentages are taken against the affix total of the no-alloy
                        // items, with Max(1, …) guarding against zero. For example, before0 30,
                        // after 45 and total 150 give "20→30%".
                        dsc.Add(a.Name + " " + (before0 * 100f / Mathf.Max(1, total)).ToString("0") + "→" + (after * 100f / Mathf.Max(1, total)).ToString("0") + "% (plan " + (f0.backfill * 100f).ToString("0") + "→" + (f0.forKind * 100f).ToString("0") + ")");
                        // An alloy that yields fewer matching affixes than no alloy is a problem
                        // and is marked "!".
                        if (after < before0) { bad++; dsc[dsc.Count - 1] += " !"; }
                    }
                Line("  " + b + ": " + string.Join(AgComma, dsc));
                // Yields a frame per base, since each base runs 120 forging pairs per fitting
                // alloy.
                yield return null;
            }
            Line("  runicaffix: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
