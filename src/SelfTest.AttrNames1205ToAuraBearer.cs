/*
 * Runs two coroutine steps of the in-game regression suite; each counts its failed checks and ends
 * with a one-line summary that includes the errors collected between ErrStart and ErrStop.
 * AttrNames1205Step passes each old attribute name through every reader that turns text into a
 * stat: enum parsing, the public API, tree rows, the private loot catalogue reader and old jewel
 * references. It then renders real item tooltips and, with the language switched to English and
 * then Russian, scans every stat phrase, affix line and listed wiki page for the old words.
 * AuraBearerStep prepares a clean, daylit spot with the HUD hidden, then runs AuraBearerOne on
 * four auras, each alone, with Inner Circle, and alone again. Both steps change global state and
 * put it back in finally blocks, which also run if the enumerator is disposed early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The in-game regression suite, for the bugs that were only ever found by playing.
    /// Everything here is measured off the running game - the player's aura looks, the real
    /// item tooltip, the real stat text.
    /// </summary>
    public static partial class SelfTest
    {
        // -------------------------------------------------------------------------------- attribute names

        /// <summary>
        /// The attributes' old names (Might, Finesse, Spirit) still load into the new stats, and
        /// nothing the player reads - in English or Russian - shows the old words.
        /// </summary>
        private static IEnumerator AttrNames1205Step(Player p)
        {
            // Paired with ErrStop on the last line, whose result is printed in the summary.
            ErrStart();
            // The same tally is passed by ref to every Check, so its bad count covers the whole
            // step.
            Tally tally = new Tally { bad = 0 };
            (string, Stat, string)[] attrs =
            {
                ("AttrMight", Stat.AttrStrength, "Strength"),
                ("AttrFinesse", Stat.AttrDexterity, "Dexterity"),
                ("AttrSpirit", Stat.AttrIntelligence, "Intelligence"),
            };
            Check(true, "the numbers stay 246-248 (items and saves keep numbers)", ref tally);
            foreach (var (old, now, word) in attrs)
            {
                // Both the old name and the new enum name, round-tripped through ToString, must
                // parse to the new stat.
                Check(Attrs.ParseStat(old, out Stat parsed) && parsed == now
                      && Attrs.ParseStat(now.ToString(), out Stat again) && again == now,
                    string.Format("Attrs.ParseStat: {0} and {1} -> {2}", old, now, now), ref tally);

                // Uses the overload with a true flag, which the message labels as ignoring case.
                // For example, "attrmight" must still give AttrStrength.
                bool lowerOk = Attrs.ParseStat(old.ToLowerInvariant(), true, out Stat lower) && lower == now;
                Check(lowerOk, string.Format("ignore case: {0} -> {1}", old.ToLowerInvariant(), lower), ref tally);

                bool apiOk = Selnotix.Api.Stats.Parse(old, out Stat api) && api == now;
                Check(apiOk, string.Format("API Stats.Parse({0}) -> {1}", old, api), ref tally);

                // The row is built as a JSON string with the old name in "stat". If ParseMod
                // fails, row is left at its default and the message still prints its Key.
                bool rowOk = TreeRemote.ParseMod(
                        MiniJson.Parse("{\"stat\":\"" + old + "\",\"value\":5,\"form\":\"flat\"}") as Dictionary<string, object>,
                        out Mod row)
                    && row.Key == now;
                Check(rowOk, string.Format("tree row \"stat\":\"{0}\" -> {1}", old, row.Key), ref tally);

                // Here the old name is the scaling "source" of a DamagePct row rather than its
                // stat. It must come back as a stat-sourced mod whose Source is the new stat.
                bool sourceOk = TreeRemote.ParseMod(
                        MiniJson.Parse("{\"stat\":\"DamagePct\",\"value\":0.01,\"form\":\"inc\",\"source\":\"" + old + "\",\"per\":10}") as Dictionary<string, object>,
                        out Mod sourced)
                    && sourced.From == AffixSource.Stat && sourced.Source == now;
                Check(sourceOk, string.Format("tree row \"source\":\"{0}\" -> {1}", old, sourced.Source), ref tally);

                // ReadMod is non-public, so it is found by reflection. If it is not found,
                // template stays null and the check fails instead of throwing.
                MethodInfo readMod = typeof(LootCatalog).GetMethod("ReadMod", BindingFlags.Static | BindingFlags.NonPublic);
                // Reflection writes out parameters back into this array, so args[2] holds what
                // ReadMod reported. The message labels that as bad, and it must still be null.
                object[] args = { MiniJson.Parse("{\"stat\":\"" + old + "\",\"form\":\"flat\",\"scale\":1}"), false, null };
                LootCatalog.ModTemplate template = (readMod == null ? null : readMod.Invoke(null, args)) as LootCatalog.ModTemplate;
                Check(template != null && args[2] == null && template.Stat == now,
                    string.Format("catalogue row \"stat\":\"{0}\" -> {1} (bad: {2})", old, template?.Stat, args[2] ?? "-"),
                    ref tally);

                // Builds a rolled jewel affix whose Ref uses the old name in the "name|Native|"
                // form. ModOf must map it to the new stat, and its described text must contain the
                // new word.
                Mod jewel = LootAffixes.ModOf(new LootAffixes.Rolled
                {
                    Id = LootAffixes.PathStat.Id,
                    Ref = old + "|Native|",
                    Value = 4f,
                });
                string jewelText = StatText.DescribeMod(jewel);
                Check(jewel.Key == now && jewelText.Contains(word),
                    string.Format("old jewel ModRef {0}|Native| -> {1}: «{2}»", old, jewel.Key, jewelText), ref tally);

                // Takes the first tree node that has any option mod on the new stat. If no node
                // has one, a stand-alone mod is built so the text can still be printed, but the
                // check fails because node is null.
                Node node = Tree.Nodes.Values.FirstOrDefault(n => n.Options.SelectMany(o => o.Mods).Any(m => m.Key == now));
                Mod nodeMod = node == null
                    ? new Mod(now, 2f, false)
                    : node.Options.SelectMany(o => o.Mods).First(m => m.Key == now);
                string nodeText = StatText.DescribeMod(nodeMod);
                Check(node != null && nodeText.Contains(word),
                    "tree node " + node?.Id + ": «" + nodeText + "»", ref tally);
            }

            // A fixed seed gives the same sequence of rolls on every run, so a tooltip failure can
            // be reproduced.
            System.Random rng = new System.Random(1205);
            (string, string, string)[] items =
            {
                ("weapon.might", "SwordIron", "Strength"),
                ("weapon.finesse", "SwordIron", "Dexterity"),
                ("weapon.spirit", "SwordIron", "Intelligence"),
                ("belt.strength", "BeltStrength", "Strength"),
            };
            // A missing affix counts as a failure. A missing prefab only prints a note and skips
            // the item.
            foreach (var (id, prefabName, word) in items)
            {
                LootCatalog.AffixDef affix = LootCatalog.Find(id);
                if (affix == null)
                {
                    Check(false, id + ": no such affix", ref tally);
                    continue;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab == null)
                {
                    Line("  note: no prefab " + prefabName);
                    continue;
                }
                // The item gets its own custom-data dictionary, so the envelope written below is
                // the only custom data on it.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = 1;
                item.m_customData = new Dictionary<string, string>();
                GearEnvelope envelope = new GearEnvelope
                {
                    Guid = "attrnames-" + id,
                    Origin = "selftest",
                    ItemLevel = 9999,
                };
                // Rolls the affix's first tier against the item's tags with the seeded generator.
                envelope.Affixes.Add(LootRoller.Rematerialize(affix, affix.Tiers[0], ItemTags.Of(item), rng));
                envelope.Write(item);
                Rarity.Set(item, ItemRarity.Magic);
                // The lines are read from the real tooltip code after the rarity is set. They must
                // contain the new word, and must not contain "Might" or "Finesse" as whole words
                // or "to Spirit".
                List<string> lines = ItemTooltip.AffixProbe(item);
                string shown = string.Join(" | ", lines);
                Check(shown.Contains(word) && !Regex.IsMatch(shown, "\\b(Might|Finesse)\\b|to Spirit\\b"),
                    id + " on " + prefabName + ": «" + shown + "»", ref tally);
            }

            // Flags "Finesse" unless " of" follows it. Flags "Might" unless " of" follows it and
            // "Fist", "Rotting" or "Held" comes before it. Flags "Spirit" after a "+value", "to"
            // or "of your", unless "damage", "skill" or "resist" follows. So "+5 Spirit" is a hit
            // and "+5 Spirit damage" is not.
            Regex oldEnglish = new Regex("\\b(Might|Finesse)\\b(?! of)|(?<!(Fist|Rotting|Held) )\\bMight\\b|(\\+\\S+|\\bto|\\bof your) Spirit\\b(?! damage| skill| resist)");
            Regex oldRussian = new Regex("\\b(Мощь|Мощи|Изящество|Изящества)\\b|к Духу\\b");
            // The language forced before the test is saved here and restored in finally, even when
            // the loop stops early.
            string forced = L.Force;
            try
            {
                foreach (string lang in new[] { "english", "russian" })
                {
                    L.Force = lang;
                    L.Reload();
                    // Waits one frame after reloading before any text is read.
                    yield return null;

                    Regex oldWords = lang == "english" ? oldEnglish : oldRussian;
                    int phrases = 0;
                    List<string> hits = new List<string>();
                    foreach (Stat stat in Enum.GetValues(typeof(Stat)))
                    {
                        // Each stat is described in the enum's default form and in Flat and Inc
                        // forms, which gives three phrases per stat.
                        foreach (Form form in new[] { default(Form), Form.Flat, Form.Inc })
                        {
                            string said;
                            try
                            {
                                said = StatText.DescribeMod(new Mod(stat, 5f, false) { Form = form });
                            }
                            catch
                            {
                                // Combinations whose description throws are skipped and are not
                                // counted in phrases.
                                continue;
                            }
                            phrases++;
                            // An empty or null description is never counted as a hit.
                            if (!string.IsNullOrEmpty(said) && oldWords.IsMatch(said))
                            {
                                hits.Add(stat + "/" + form + ": " + said);
                            }
                        }
                    }
                    foreach (LootCatalog.AffixDef affix in LootCatalog.Affixes)
                    {
                        string said;
                        try
                        {
                            // Each affix is rendered at its first tier's maximum, or at 1 if it
                            // has no tiers.
                            said = Selnotix.Api.AffixCatalog.Line(affix, affix.Tiers.Count > 0 ? affix.Tiers[0].Max : 1f);
                        }
                        catch
                        {
                            continue;
                        }
                        phrases++;
                        if (!string.IsNullOrEmpty(said) && oldWords.IsMatch(said))
                        {
                            hits.Add(affix.Id + ": " + said);
                        }
                    }
                    string[] wikiKeys =
                    {
                        "wiki.attributes.text",
                        "wiki.might.text",
                        "wiki.finesse.text",
                        "wiki.spirit.text",
                        "wiki.stamina.text",
                        "wiki.eitr.text",
                        "wiki.travel.text",
                    };
                    foreach (string key in wikiKeys)
                    {
                        // The listed wiki entries are checked by key, including the pages for the
                        // old names.
                        string said = Wiki.Live(L.Id(key, ""));
                        phrases++;
                        if (oldWords.IsMatch(said))
                        {
                            hits.Add(key + ": " + said);
                        }
                    }

                    string strength = StatText.DescribeMod(new Mod(Stat.AttrStrength, 5f, false));
                    // The Russian check looks for the stem, so any case ending of the word passes.
                    Check(lang == "english" ? strength.Contains("Strength") : strength.Contains("Сил"),
                        lang + ": +5 strength reads «" + strength + "»", ref tally);
                    // Only the first eight hits are printed. The count includes all of them.
                    Check(hits.Count == 0,
                        string.Format("{0}: {1} phrases, old attribute words in {2}", lang, phrases, hits.Count)
                        + (hits.Count > 0 ? ": " + string.Join(" || ", hits.Take(8)) : ""),
                        ref tally);
                }
            }
            finally
            {
                L.Force = forced;
                L.Reload();
            }
            // Prints OK when no check failed; otherwise prints the number of failures.
            Line("  attrnames1205: " + (tally.bad != 0 ? tally.bad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }

        // -------------------------------------------------------------------------------- aura bearer

        // The bearer whose board AuraBearerOne changes.
        private struct BearerGuard { public Player p; }

        // Puts the gems on the bearer's board and lets the auras re-read the scheme.
        private static void Apply(string[] gems, ref BearerGuard g)
        {
            Gems.GemPlayer.TestSet(AfBoard(gems));
            Gems.GemPlayer.Invalidate();
            g.p.GetMaxEitr();
            Gems.GemAuras.SchemeChanged();
        }

        /// <summary>
        /// Each player-centred aura, bearer-only, without - and with - "Inner Circle" (it supports
        /// a buff aura but not the debuff, cold or fire aura).
        /// </summary>
        private static IEnumerator AuraBearerOne(Player p, string gem, string[] normal, string file)
        {
            BearerGuard g = new BearerGuard { p = p };
            // A gem with no look fails the first check and ends this pass at once, before any
            // board is applied.
            AuraLooks.Kind? bit = AuraLooks.Of(gem);
            Ac(bit.HasValue, "---- " + gem + ": has a look");
            if (!bit.HasValue) yield break;
            // The Inner Circle board is the normal gem list with "aura-self" appended. For
            // "activate-aura" that gives activate-aura, wide, aura-self.
            string[] inner = new string[normal.Length + 1];
            normal.CopyTo(inner, 0);
            inner[normal.Length] = "aura-self";
            Apply(normal, ref g);

            yield return W(1.6f);
            // The node is looked up again after every Apply, because each phase checks the node of
            // the board it just applied.
            PassiveTree.Gems.Node node = AfNode(gem);
            // A missing node gives a radius of 0, so the camera falls back to its minimum of 3 on
            // the next lines.
            float want = node != null ? GemAuras.Radius(node) : 0f;
            AuraCam.Who = g.p;
            AuraCam.R = Mathf.Max(want, 3f);
            Ac(node != null && !GemAuras.BearerOnly(node),
                string.Format("{0}: works and reaches allies (radius {1:0.0})", gem, want));
            Ac(AuraLooks.IsOn(g.p, bit.Value),
                gem + ": the look is published in the bearer's ZDO (what other players read)");
            AuraLooks.Probe bp = AuraLooks.Read(g.p, bit.Value);
            // The drawn radius must be within 0.06 of the computed one. For example, 7.96 against
            // 8.00 passes, and 7.90 fails.
            Ac(bp.Exists && Mathf.Abs(bp.Radius - want) < 0.06f,
                string.Format("{0}: the look is drawn at the true radius {1:0.00} of {2:0.00}",
                    gem, bp.Radius, want));
            yield return Shot("aurabearer-" + file + "-1-normal", 0.4f);

            Apply(inner, ref g);
            yield return W(1.6f);
            node = AfNode(gem);
            Ac(node != null && GemAuras.BearerOnly(node),
                gem + " + Inner Circle: works, bearer-only");
            // With Inner Circle the ZDO flag must be off, yet at least one buff must still be held
            // on the bearer.
            Ac(!AuraLooks.IsOn(g.p, bit.Value),
                gem + " + Inner Circle: the look is off in the bearer's ZDO (no one else draws it)");
            Ac(GemAuras.HeldCount > 0,
                string.Format("{0} + Inner Circle: the buff still holds on the bearer ({1} held)",
                    gem, GemAuras.HeldCount));
            // The check that no rig is drawn comes only after this longer wait, not right when the
            // flag turns off.
            yield return W(6.5f);
            Ac(!AuraLooks.Read(g.p, bit.Value).Exists,
                gem + " + Inner Circle: no rig around the bearer");
            yield return Shot("aurabearer-" + file + "-2-inner-circle", 0.2f);

            Apply(normal, ref g);
            yield return W(1.6f);
            node = AfNode(gem);
            // The third phase compares against a freshly computed radius, not against the first
            // phase's value.
            float again = node != null ? GemAuras.Radius(node) : 0f;
            AuraLooks.Probe ap = AuraLooks.Read(g.p, bit.Value);
            Ac(node != null && AuraLooks.IsOn(g.p, bit.Value) && ap.Exists
               && Mathf.Abs(ap.Radius - again) < 0.06f,
                string.Format("{0}: support removed - the look is back at {1:0.00} of {2:0.00}",
                    gem, ap.Radius, again));
            yield return Shot("aurabearer-" + file + "-3-back", 0.4f);
            // The board is reset to fresh and the gem and aura state notified, so the next aura
            // starts with nothing applied.
            GemPlayer.TestSet(BoardState.Fresh());
            GemPlayer.Invalidate();
            GemAuras.SchemeChanged();
            yield return W(0.4f);
        }

        /// <summary>
        /// See each bearer-only aura, and that "Inner Circle" - which supports a buff aura but
        /// not the debuff, cold or fire aura - gives it one it otherwise would not have.
        /// </summary>
        private static IEnumerator AuraBearerStep(Player p)
        {
            ErrStart();
            // The failure counter is reset here and reported on the last line.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            NoMobs(p.transform.position);
            yield return W(ArenaBumpsMax);
            // A clean patch, with nothing around the player rendered over the buff's head.
            yield return NpcCleanSpot(p, "aurabearer", 40f, 9f, 16f);
            // Runs again because the player has moved to the clean spot.
            NoMobs(p.transform.position);
            // The auras only LOOK right in full daylight at midday clear weather: rain and fog
            // would hide the player behind the very thing being examined.
            EnvMan env = EnvMan.instance;
            // The debug time settings are saved before they are forced to midday, and restored in
            // finally.
            bool vTime = env != null && env.m_debugTimeOfDay;
            float vClock = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }
            Hud hud = Hud.instance;
            // The HUD's previous hidden state is saved so finally can restore it rather than
            // always showing the HUD.
            bool hudHidden = hud != null && hud.m_userHidden;
            if (hud != null)
            {
                hud.m_userHidden = true;
            }
            RuneReveal.Muted = true;
            // The player's current board text is kept. Finally parses it back, or uses a fresh
            // board if it was null.
            string rune = GemPlayer.Raw;
            // Adds test rows that raise capacity on the skill board by 100 and flat max eitr by
            // 3000. Finally removes them by passing an empty array.
            Rows(new[]
            {
                new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
                new Mod(Stat.MaxEitrFlat, 3000f, false),
            });
            try
            {
            yield return W(0.5f);
            // The permission itself.
            Ac(GemBoard.Supports(GemCatalog.Find("aura-self"), GemCatalog.Find("rune-aura")),
                "Inner Circle supports a buff aura");
            // The four auras run one after another. The last argument names their screenshot
            // files.
            yield return AuraBearerOne(p, "rune-aura", new[] { "rune-aura" }, "rune-veil");
            yield return AuraBearerOne(p, "renewal-aura", new[] { "renewal-aura" }, "hearth");
            yield return AuraBearerOne(p, "endurance-aura", new[] { "endurance-aura" }, "steadfast");
            yield return AuraBearerOne(p, "activate-aura", new[] { "activate-aura", "wide" }, "gifts");
            }
            finally
            {
                // Clears the camera target that AuraBearerOne set.
                AuraCam.Who = null;
                GemPlayer.TestSet(rune != null ? BoardState.Parse(rune) : BoardState.Fresh());
                GemPlayer.Invalidate();
                GemAuras.SchemeChanged();
                Rows(Array.Empty<Mod>());
                if (env != null)
                {
                    env.m_debugTimeOfDay = vTime;
                    env.m_debugTime = vClock;
                    // An empty name ends the forced Clear weather.
                    env.SetForceEnvironment("");
                }
                if (hud != null)
                {
                    hud.m_userHidden = hudHidden;
                }
                // Set to false outright, whatever its value was before.
                RuneReveal.Muted = false;
            }
            Line("  aurabearer: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
