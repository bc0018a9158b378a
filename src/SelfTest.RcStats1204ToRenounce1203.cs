/*
 * Test helpers for a partial console-command class that drive the game and report results through
 * Line. RsShot moves the game camera to a staged viewpoint, hides the HUD for Shot, and then
 * restores both. The raven helpers classify each entry in rvShots once, one frame after it was
 * fired, and read what it shows at least three frames after. The crafting-journal and renunciation
 * steps reset acBad, bracket their checks with ErrStart and ErrStop, and print acBad as the
 * failure count. The reload helpers poll the player's action queue, and ResistProbe overwrites the
 * shared probed value.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.Ravens;

namespace PassiveTree
{
    /// <summary>
    /// PassiveTree.SelfTest.* console commands.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Frames the player and the focus point from the right, above and behind. The camera aims
        /// at a point 45% of the way from chest height to the focus. For a focus 10 m away, the
        /// camera sits 5.8 m right, 1.8 m up and 3.4 m back from that point. GameCamera is disabled
        /// during the shot so the chosen transform is the one captured.
        /// </summary>
        private static System.Collections.IEnumerator RsShot(Player p, Vector3 focus,
            string name, float delay = 0.1f)
        {
            var gc = GameCamera.instance;
            // With no camera instance there is nothing to stage, so this takes a plain shot with
            // the same delay.
            if (gc == null) { yield return Shot(name, delay); yield break; }
            var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            // The HUD's active state and the camera's enabled state are saved here so both can be
            // put back after the shot.
            bool hudWas = hud != null && hud.activeSelf;
            bool was = gc.enabled;
            gc.enabled = false;
            Vector3 fwd = p.transform.forward, right = p.transform.right;
            Vector3 look = Vector3.Lerp(p.transform.position + Vector3.up * 1.3f, focus, 0.45f);
            // The distance is clamped to 1.5–14 m, which keeps the right offset between 2.4 m and
            // 7.4 m however close or far the focus is.
            float dist = Mathf.Clamp(Vector3.Distance(p.transform.position, focus), 1.5f, 14f);
            var cpos = look + right * (1.8f + dist * 0.4f) + Vector3.up * (0.8f + dist * 0.1f)
                - fwd * (1.4f + dist * 0.2f);
            // When a solid ground height is found, the camera is lifted to at least 1.5 m above it
            // so the shot is not taken from inside terrain.
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(cpos, out float gnd, 1000) && cpos.y < gnd + 1.5f)
            { cpos.y = gnd + 1.5f; }
            gc.transform.position = cpos;
            gc.transform.LookAt(look);
            if (hud != null) hud.SetActive(false);
            // Mathf.Max turns a zero or negative delay into 0.1 s.
            yield return Shot(name, Mathf.Max(0.1f, delay));
            if (hud != null) hud.SetActive(hudWas);
            gc.enabled = was;
        }

        /// <summary>
        /// Passes the position and facing straight through to GhostDummy.
        /// </summary>
        private static Character RsFoe(Vector3 at, Vector3 facing)
        { return GhostDummy(at, facing); }

        // PT.SelfTest.RavenClass - what the raven fires as, seen at the muzzle: its name, its renderers, and
        // the tags its shot picks up.
        private static string RvShows(Projectile p, GameObject bird)
        {
            // Collects up to three distinct names of enabled renderers on the projectile. Inactive
            // children are excluded by the false argument. Returns an empty string when nothing
            // qualifies.
            var shows = new System.Collections.Generic.List<string>();
            foreach (var r in p.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled) continue;
                // The bird's own renderers are skipped, so they never count as something the shot
                // shows.
                if (bird != null && r.transform.IsChildOf(bird.transform)) continue;
                string n = r.name;
                if (!shows.Contains(n)) shows.Add(n);
                if (shows.Count >= 3) break;
            }
            return string.Join(",", shows);
        }

        /// <summary>
        /// Runs two passes, each guarded by its own flag so every shot is handled once. A shot
        /// fired on frame 100 is classified from frame 101 and sampled from frame 103.
        /// </summary>
        private static void RvSample()
        {
            foreach (var s in rvShots)
                if (!s.Classed && Time.frameCount > s.Frame) { s.Classed = true; RvClass(s); }
            foreach (var s in rvShots)
            {
                if (s.Sampled || Time.frameCount - s.Frame < 3) continue;
                s.Sampled = true;
                // A shot that is gone or has already hit is marked sampled without recording what
                // it shows.
                if (s.P == null || s.P.m_didHit) continue;
                var look = s.P.GetComponent<RavenPool.RavenShotLook>();
                var bird = look != null ? look.Bird : null;
                s.Seen = true;
                s.Shows = RvShows(s.P, bird);
                // Look is true only when the bird is active and no other enabled renderer is
                // visible, meaning the shot appears as the bird alone.
                s.Look = bird != null && bird.activeInHierarchy && s.Shows.Length == 0;
            }
        }

        private static System.Collections.IEnumerator RcStats1204Step(Player p)
        {
            ErrStart(); acBad = 0;
            // Reflection returns the private set object itself, so adding to it here changes
            // Link's own state.
            var open = Traverse.Create(typeof(global::PassiveTree.Link))
                .Field("open").GetValue<System.Collections.Generic.HashSet<string>>();
            // Remembering whether "analytics" was already open lets the cleanup remove only what
            // this test added.
            bool had = open.Contains("analytics");
            open.Add("analytics");
            // This first drain discards earlier entries, so pt below holds only what this test
            // produced.
            global::PassiveTree.Link.Drain();
            var inv = p.GetInventory();
            ItemDrop.ItemData glyph = null, alloy = null;
            try
            {
                // The stack sizes 3 and 7 reappear below as the expected stock and bag counts.
                glyph = inv.AddItem("PT_GlyphBrokkr", 3, 1, 0, 0L, "", false, false);
                alloy = inv.AddItem("PT_AlloyWarSteel", 7, 1, 0, 0L, "", false, false);
                Ac(glyph != null && alloy != null, "a glyph and an alloy in the bag");
                var stock = new System.Collections.Generic.Dictionary<string, long> { { "PT_GlyphNorns", 2L } };
                // The stock lookup answers 2 for GlyphNorns and 0 for any other id. The expected
                // rc.stock.GlyphNorns == 2 therefore comes from this lambda, while Brokkr's 3 and
                // WarSteel's 7 match the bag stacks.
                RuneStats.AnvilAction(new[] { "PT_GlyphNorns" }, id => stock.TryGetValue(id, out long have) ? have : 0L);
                var pt = global::PassiveTree.Link.Drain();
                // An absent key reads as 0, so the "== 0" checks pass both when a key is missing
                // and when it is zero.
                long Got(string key) => pt.TryGetValue(key, out long v) ? v : 0L;
                Ac(Got("rc.act") == 1 && Got("rc.use.GlyphNorns") == 1 && Got("rc.had.GlyphNorns") == 1
                   && Got("rc.stock.GlyphNorns") == 2 && Got("rc.had.GlyphBrokkr") == 1 && Got("rc.stock.GlyphBrokkr") == 3
                   && Got("rc.had.AlloyWarSteel") == 1 && Got("rc.stock.AlloyWarSteel") == 7
                   && Got("rc.use.GlyphBrokkr") == 0 && Got("rc.had.GlyphVoid") == 0,
                    "anvil action: " + string.Join(AgComma, System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(pt, kv => kv.Key.StartsWith("rc.")),
                        kv => kv.Key + "=" + kv.Value)));
                Ac(Got("rc.bagw.GlyphBrokkr") == 1 && Got("rc.bag.GlyphBrokkr") == 3
                   && Got("rc.bagw.AlloyWarSteel") == 1 && Got("rc.bag.AlloyWarSteel") == 7,
                    "journal window: the bag's glyph and alloy counted");
                // Every key must be 1 to 48 characters of letters, digits, underscore, dot or
                // hyphen. The \A and \z anchors make the pattern cover the whole key.
                Ac(System.Linq.Enumerable.All(pt.Keys, k =>
                    System.Text.RegularExpressions.Regex.IsMatch(k, @"\A[A-Za-z0-9_.\-]{1,48}\z")),
                    "every key fits the journal");
            }
            finally
            {
                // The cleanup runs even if a check or call throws, leaving the bag, the journal
                // buffer and the open set as they were.
                if (glyph != null) inv.RemoveItem(glyph);
                if (alloy != null) inv.RemoveItem(alloy);
                global::PassiveTree.Link.Drain();
                if (!had) open.Remove("analytics");
            }
            // Prints OK when acBad is zero, otherwise the count.
            Line("  rcstats1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Polls each frame until the weapon is loaded or patience seconds pass. It ends the same
        /// way in both cases, so the caller must check IsWeaponLoaded itself.
        /// </summary>
        private static System.Collections.IEnumerator RlWaitLoaded(Player p, float patience)
        {
            float t0 = Time.time;
            while (!p.IsWeaponLoaded() && Time.time - t0 < patience) yield return null;
        }

        /// <summary>
        /// Waits up to 6 s for the same conditions RlBusy reports, then prints what is still busy.
        /// "idle" means the wait ended before the timeout.
        /// </summary>
        private static System.Collections.IEnumerator RlIdle(Player p, string why)
        {
            float t0 = Time.time;
            while (Time.time - t0 < 6f && (p.InMinorAction() || p.InAttack() || p.InPlaceMode() || p.InDodge()
                || p.m_actionQueue.Count > 0)) yield return null;
            Line(string.Format("  ({0}: {1} after {2:0.00}s)", why, RlBusy(p), Time.time - t0));
        }

        /// <summary>
        /// Sets the test flag and yields one frame before polling. The poll then ends when a Reload
        /// reaches the head of the queue, when ReloadPending clears, or after 2.5 s, followed by
        /// one more frame.
        /// </summary>
        private static System.Collections.IEnumerator RlPress(Player p)
        {
            CrossbowMagazine.TestPress = true;
            yield return null;
            float t0 = Time.time;
            while (Time.time - t0 < 2.5f && RlHead(p) == null && CrossbowMagazine.ReloadPending) yield return null;
            yield return null;
        }

        // PT.SelfTest.Renounce1203 - the renunciation jewels: their rolls, the attributes they derive, and how the
        // renounced attribute is named.
        private static System.Collections.IEnumerator Renounce1203Step(Player p)
        {
            ErrStart(); acBad = 0;
            var ob = ObjectDB.instance;
            // Each jewel: a unique prefab, a catalogue row, and its binds against the level: one below 181, two from 181 on.
            var pairs = new (string Suffix, string Flag, string Attr)[]
            {
                ("Strength", "RenounceStrength", "AttrFerocity"),
                ("Dexterity", "RenounceDexterity", "AttrPrescience"),
                ("Intellect", "RenounceIntelligence", "AttrAugury")
            };
            // Each tuple names the jewel suffix, the flag stat its first row must reference, and
            // the new attribute its binds must end with.
            foreach (var pr in pairs)
            {
                string id = "PT_Jewel_RenunciationOf" + pr.Suffix;
                var prefab = ob != null ? ob.GetItemPrefab(id) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // The pattern binds kind only when Find returns a jewel, so a missing catalogue
                // entry fails the check instead of throwing.
                Ac(drop != null && Jewels.Find(id) is { } kind && kind.Rarity == ItemRarity.Unique,
                    id + ": a unique jewel prefab");
                if (drop == null) continue;
                Ac(LootCatalog.Uniques.Exists(u => u.Id == id), id + ": in the catalogue drop list");
                // Levels 60 and 200 fall on either side of 181, so one roll set expects one bind
                // and the other expects two.
                foreach (int level in new[] { 60, 200 })
                {
                    for (int n = 0; n < 6; n++)
                    {
                        // A clone with its own CustomData dictionary, so rolling never writes into the prefab's item.
                        var fresh = drop.m_itemData.Clone();
                        // The clone takes the prefab as its drop prefab and a stack of one before
                        // rolling.
                        fresh.m_dropPrefab = prefab;
                        fresh.m_stack = 1;
                        if (fresh.m_customData == null) fresh.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                        else fresh.m_customData = new System.Collections.Generic.Dictionary<string, string>(fresh.m_customData);
                        UniqueLevel.Set(fresh, level);
                        LootAffixes.EnsureRolled(fresh);
                        var rows = LootAffixes.Of(fresh);
                        int want = level >= 181 ? 2 : 1;
                        // A bind is a row whose Ref ends in "|<new attribute>:1", such as
                        // "...|AttrFerocity:1" for the Strength jewel.
                        int binds = rows.FindAll(r => r.Ref != null && r.Ref.EndsWith("|" + pr.Attr + ":1")).Count;
                        bool naught = rows.Exists(r => r.Ref != null && r.Ref.StartsWith(pr.Flag + "|"));
                        // Only rows 1 and 2 are compared. With fewer than three rows this check
                        // passes by default, and the row count check decides.
                        bool distinct = rows.Count < 3 || rows[1].Ref != rows[2].Ref;
                        // At level 200 a good roll has the flag row plus two distinct Ferocity
                        // binds, three rows in all, each with a positive value.
                        bool good = naught && binds == want && rows.Count == want + 1 && distinct
                            && rows.TrueForAll(r => r.Value > 0f);
                        // The first of each six rolls is always printed, and later rolls are
                        // printed only when they fail.
                        if (!good || n == 0)
                        {
                            var buf = new System.Text.StringBuilder();
                            foreach (var r in rows) buf.Append(" | ").Append(LootAffixes.Describe(fresh, r, true))
                                .Append(" [").Append(r.Ref).Append(" = ").Append(r.Value.ToString("0.####")).Append("]");
                            Ac(good, id + " level " + level + ": " + rows.Count + " rows" + buf);
                        }
                        // Stopping at the first bad roll reports a broken jewel once per level.
                        if (!good) break;
                    }
                }
            }
            // The private DeriveAttributes is invoked by reflection with a static receiver and
            // works on the StatSet passed in.
            var derive = AccessTools.Method(typeof(global::PassiveTree.Progress), "DeriveAttributes");
            // Builds Strength 100, Dexterity 80 and Intelligence 60, optionally with all three
            // renunciation flags, then derives attributes on that set.
            StatSet jjc(bool on)
            {
                var s = new StatSet();
                if (on)
                {
                    s.Add(Stat.RenounceStrength, 1f);
                    s.Add(Stat.RenounceDexterity, 1f);
                    s.Add(Stat.RenounceIntelligence, 1f);
                }
                s.Add(Stat.AttrStrength, 100f);
                s.Add(Stat.AttrDexterity, 80f);
                s.Add(Stat.AttrIntelligence, 60f);
                derive.Invoke(null, new object[] { s });
                return s;
            }
            var off = jjc(false);
            var on2 = jjc(true);
            // With the flags set, each new attribute takes the old one's value: Ferocity 100,
            // Prescience 80 and Augury 60.
            Ac(Mathf.Approximately(on2.Get(Stat.AttrFerocity), 100f) && Mathf.Approximately(on2.Get(Stat.AttrPrescience), 80f)
                && Mathf.Approximately(on2.Get(Stat.AttrAugury), 60f),
                "new attributes equal the old: Ferocity " + on2.Get(Stat.AttrFerocity) + ", Prescience " + on2.Get(Stat.AttrPrescience)
                + ", Augury " + on2.Get(Stat.AttrAugury));
            Ac(off.Get(Stat.AttrFerocity) == 0f, "no jewel - no Ferocity");
            // The renounced attribute stays in the sum; only its grants move to the new one.
            Ac(Mathf.Approximately(on2.Get(Stat.AttrStrength), 100f),
                "Strength stays in the sum: " + on2.Get(Stat.AttrStrength));
            // Every attribute grant must be smaller with the jewel than without it, by more than
            // 0.00001.
            foreach (var g in StatText.AttrGrants)
            {
                float offG = off.Get(g.damage), onG = on2.Get(g.damage);
                Ac(offG > onG + 0.00001f, "grant " + g.damage + " from " + g.attr + ": " + offG.ToString("0.####")
                    + " without the jewel, " + onG.ToString("0.####") + " with it");
            }
            // Sword and bow attribute points must be positive and the same with and without the
            // renunciation.
            float swOff = StatText.AttrPoints(Skills.SkillType.Swords, off, null), swOn = StatText.AttrPoints(Skills.SkillType.Swords, on2, null);
            float bowOff = StatText.AttrPoints(Skills.SkillType.Bows, off, null), bowOn = StatText.AttrPoints(Skills.SkillType.Bows, on2, null);
            Ac(swOff > 0f && Mathf.Approximately(swOff, swOn) && bowOff > 0f && Mathf.Approximately(bowOff, bowOn),
                "weapon attribute points unchanged: swords " + swOff + "/" + swOn + ", bows " + bowOff + "/" + bowOn);
            // Weapons count the new attribute, not the renounced one.
            on2.Add(Stat.AttrFerocity, 10f); on2.Add(Stat.AttrStrength, 40f);
            // An expected rise of exactly 5 means the 10 Ferocity must add 5 and the 40 Strength
            // must add nothing.
            float swAll = StatText.AttrPoints(Skills.SkillType.Swords, on2, null);
            Ac(Mathf.Approximately(swAll, swOn + 5f), "weapons count the new attribute, not the renounced one: swords "
                + swOn + " -> " + swAll + " after +10 Ferocity and +40 Strength");
            // Undoing the additions returns on2 to its derived values for the row checks below.
            on2.Add(Stat.AttrFerocity, -10f); on2.Add(Stat.AttrStrength, -40f);
            // Per-attribute rows read the new attribute's points.
            var fStr = LootAffixes.ModOf(new LootAffixes.Rolled { Id = LootAffixes.UniqueStat.Id, Ref = "MaxHealthFlat|Native||AttrFerocity:1", Value = 0.5f });
            // The Ref packs the stat, its kind and the per-point attribute, separated by "|".
            var mPre = LootAffixes.ModOf(new LootAffixes.Rolled { Id = LootAffixes.UniqueStat.Id, Ref = "AttackSpeedPct|Inc||AttrPrescience:1", Value = 0.0006f });
            // The health before the rows are added is the baseline, so only the rows' own
            // contribution is measured.
            float maxDlt = on2.Get(Stat.MaxHealthFlat);
            on2.AddAll(new[] { fStr, mPre });
            // At 100 Ferocity, 0.5 health per point gives +50, checked within 0.01.
            Ac(Mathf.Abs(on2.Get(Stat.MaxHealthFlat) - maxDlt - 50f) < 0.01f,
                "+0.5 health per Ferocity at 100 Ferocity: +" + (on2.Get(Stat.MaxHealthFlat) - maxDlt).ToString("0.##"));
            float maxOff = off.Get(Stat.MaxHealthFlat);
            // The set without the jewel has no Ferocity, so the Ferocity row must add no health.
            off.AddAll(new[] { fStr });
            Ac(Mathf.Abs(off.Get(Stat.MaxHealthFlat) - maxOff) < 0.01f, "without the renunciation the row gives nothing");
            Line("  renounce1203 texts: " + StatText.DescribeMod(fStr) + " | " + StatText.DescribeMod(mPre));
            // The local player's live stats: with the flag set, the renounced attribute is named after the new one everywhere.
            var live = Progress.Current?.Stats;
            // The later checks run on the live stats and are skipped when they are absent.
            Ac(live != null, "the local player's stats are there");
            if (live != null)
            {
                var renounced = new (Stat Flag, Stat Attr, string Name, string Old)[]
                {
                    (Stat.RenounceStrength, Stat.AttrStrength, "Ferocity", "Strength"),
                    (Stat.RenounceDexterity, Stat.AttrDexterity, "Prescience", "Dexterity"),
                    (Stat.RenounceIntelligence, Stat.AttrIntelligence, "Augury", "Intelligence")
                };
                foreach (var rn in renounced)
                {
                    // When the player already wears the flag, it is used as is. In that case no
                    // plain text is captured and nothing is removed afterwards.
                    bool worn = live.Has(rn.Flag);
                    // The unrenounced description is captured before the flag is set, for the
                    // comparison after it is removed.
                    string plain = worn ? null : StatText.Describe(rn.Attr, 10f);
                    if (!worn) live.Add(rn.Flag, 1f);
                    var perPoint = new Mod(Stat.MaxHealthFlat, 0.5f, false) { From = AffixSource.Stat, Source = rn.Attr, Per = 1f };
                    string desc = StatText.Describe(rn.Attr, 10f);
                    string flat = StatText.DescribeMod(new Mod(rn.Attr, 10f, false));
                    string per = StatText.DescribeMod(perPoint);
                    string shortName = StatText.ShortName(rn.Attr);
                    Ac(desc.Contains(rn.Name) && !desc.Contains(rn.Old) && flat.Contains(rn.Name) && !flat.Contains(rn.Old)
                        && per.Contains(rn.Name) && !per.Contains(rn.Old) && shortName.Contains(rn.Name) && StatText.Seen(rn.Attr) != rn.Attr,
                        rn.Old + " renounced reads as " + rn.Name + ": «" + desc + "» | «" + flat + "» | «" + per + "» | «" + shortName + "»");
                    string seenTerm = StatText.AttrTerm(StatText.Seen(rn.Attr));
                    string term = StatText.AttrTerm(rn.Attr);
                    string nom = L.Id("attr-form." + seenTerm + ".nom", rn.Name);
                    string oldNom = L.Id("attr-form." + term + ".nom", rn.Old);
                    string unarmed = L.Id(rn.Attr == Stat.AttrStrength ? "stat.UnarmedMightScale.fmt" : "stat.UnarmedMightSkill.fmt", "");
                    string travel = L.Id("wiki.travel.text", "");
                    // Only the exact old name and names followed by " / " should become the new
                    // name. A longer title such as "… of the Hearthfire" must stay unchanged.
                    string label = StatText.SeenLabel(oldNom);
                    string labelX = StatText.SeenLabel(oldNom + " / x");
                    string labelOf = StatText.SeenLabel(oldNom + " of the Hearthfire");
                    Wiki.Term article = Wiki.Find(term);
                    string general = L.Id("wiki.attributes.text", "");
                    string pool = L.Id(rn.Attr == Stat.AttrIntelligence ? "wiki.eitr.text" : "wiki.stamina.text", "");
                    // The pool article check is skipped for Strength, and the unarmed check below
                    // is skipped for Intelligence.
                    Ac(!general.Contains("{attr.") && general.IndexOf(oldNom, System.StringComparison.OrdinalIgnoreCase) < 0
                        && general.Contains("skill-factor")
                        && (rn.Attr == Stat.AttrStrength || pool.IndexOf(oldNom, System.StringComparison.OrdinalIgnoreCase) < 0),
                        rn.Old + " renounced: the general articles drop its rule: «" + general + "» | «" + pool + "»");
                    Ac(!unarmed.Contains("{attr.")
                        && (rn.Attr == Stat.AttrIntelligence || unarmed.IndexOf(oldNom, System.StringComparison.OrdinalIgnoreCase) < 0)
                        && !travel.Contains("{attr.") && travel.Contains(nom) && label == nom && labelX.StartsWith(nom)
                        && labelOf == oldNom + " of the Hearthfire" && article != null && article.Key == seenTerm,
                        rn.Old + " renounced is named " + nom + " in sentences, labels and the article: «" + unarmed + "» | «" + travel
                        + "» | «" + label + "» | «" + labelOf + "» | article " + (article != null ? article.Key : null));
                    if (!worn)
                    {
                        // Taking the flag off again restores the live stats, and the text must
                        // then name the old attribute.
                        live.Add(rn.Flag, -1f);
                        Ac(StatText.Seen(rn.Attr) == rn.Attr && StatText.Describe(rn.Attr, 10f) == plain && plain.Contains(rn.Old),
                            "without the jewel " + rn.Old + " reads as itself: «" + plain + "»");
                    }
                }
            }
            Line("  renounce1203: " + acBad + " FAIL(s); errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Stores only the fire, frost, lightning, spirit and poison damage of the hit, overwriting
        /// any earlier probed value.
        /// </summary>
        private static void ResistProbe(HitData hit)
        { probed = hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning + hit.m_damage.m_spirit + hit.m_damage.m_poison; }
    }
}
