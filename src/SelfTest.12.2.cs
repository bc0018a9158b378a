using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// Automated in-game edge-case tests: builds a scratch character through the modifier pipeline,
    /// exercises tricky points and reports pass/fail lines.
    /// </summary>
    public static partial class SelfTest
    {
        // ---- C1029 -----------------------------------------------------------------------------
        private static IEnumerator C1029Throw(Player p)
        {
            Clear(p);
            var butcher = GiveRaw(p, "KnifeButcher");
            var flint = GiveRaw(p, "KnifeFlint");
            if (butcher == null || flint == null) { C1029(false, $"items: KnifeButcher {butcher != null}, KnifeFlint {flint != null}"); yield break; }
            C1029(butcher.m_shared.m_tamedOnly, $"KnifeButcher is tamed-only in the game data: {butcher.m_shared.m_tamedOnly}");

            // Target rules: the tamed-only knife must not hurt a wild creature but must hurt a tamed one,
            // and the flint knife hurts a wild one.
            var wild = C1029Dummy(p, 4f);
            var tame = C1029Dummy(p, -4f);
            var fwd = p.transform.forward;
            try
            {
                if (wild == null || tame == null) { C1029(false, "could not spawn the test creatures"); yield break; }
                tame.SetTamed(true);
                yield return W(.3f);
                C1029(!ThrownWeapons.WeaponCanHurt(butcher, wild) && ThrownWeapons.WeaponCanHurt(butcher, tame) && ThrownWeapons.WeaponCanHurt(flint, wild),
                      $"rule: Butcher Knife hurts wild {ThrownWeapons.WeaponCanHurt(butcher, wild)}, tamed {ThrownWeapons.WeaponCanHurt(butcher, tame)}; flint knife hurts wild {ThrownWeapons.WeaponCanHurt(flint, wild)}");

                var sticking = C1029Shot(p, butcher, p.transform.position + Vector3.up * 1.5f, 1000f, 0);
                var flying = C1029Shot(p, flint, p.transform.position + Vector3.up * 1.5f, 10, 0);
                if (sticking != null && flying != null)
                    C1029(!sticking.IsValidTarget(wild) && sticking.IsValidTarget(tame) && flying.IsValidTarget(wild),
                          $"projectile targets: thrown Butcher Knife -> wild {sticking.IsValidTarget(wild)}, tamed {sticking.IsValidTarget(tame)}; thrown flint knife -> wild {flying.IsValidTarget(wild)}");
                else C1029(false, "no spear projectile prefab to test with");
                if (sticking != null) ZNetScene.instance.Destroy(sticking.gameObject);
                if (flying != null) ZNetScene.instance.Destroy(flying.gameObject);

                // Live throws, both items, against a wild creature and against a tame one.
                Rows(new Mod(Stat.KnifeAltThrow, 1), new Mod(Stat.CritNoBonus, 1));
                yield return W(.4f);
                foreach (var (_, name, wantsHit, aim) in new[] { (butcher, "Butcher Knife", false, wild),
                          (flint, "flint knife", true, wild), (butcher, "Butcher Knife (tamed target)", true, tame) })
                {
                    var item = name.StartsWith("flint") ? flint : butcher;
                    yield return Wield(p, item, 4f);
                    if (aim == null || aim.IsDead()) { C1029(false, $"{name}: target gone"); continue; }
                    Face(p, aim);
                    p.AddStamina(999);
                    c1029Victim = aim; c1029VictimDamage = 0; c1029VictimHits = 0;
                    // The probe is patched only around this single attack and removed in the
                    // finally, so other damage in the scene is never counted and an early exit
                    // still leaves ApplyDamage unpatched.
                    var hp = new Harmony("pov.selftest.c1029victim");
                    hp.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1029VictimProbe)));
                    bool started;
                    try { started = p.StartAttack(null, true); yield return W(2.5f); }
                    finally { hp.UnpatchSelf(); c1029Victim = null; }
                    // A 0.5 threshold rather than zero absorbs rounding noise: a throw that must
                    // miss passes only below half a point, one that must hit only above it.
                    bool dealt = wantsHit ? c1029VictimDamage > .5f : c1029VictimDamage < .5f;
                    C1029(started && dealt, $"live throw of the {name}: started {started}, hits reaching it {c1029VictimHits}, damage {c1029VictimDamage:0.#} (expected {(wantsHit ? "> 0" : "0")})");

                    // Pick up and restock for the next round.
                    foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                        if (drop != null && drop.m_itemData?.m_dropPrefab != null && drop.m_itemData.m_dropPrefab.name == item.m_dropPrefab?.name)
                        {
                            var nv = drop.GetComponent<ZNetView>();
                            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); p.GetInventory().AddItem(drop.m_itemData.Clone()); ZNetScene.instance.Destroy(drop.gameObject); }
                        }
                    if (!p.GetInventory().ContainsItem(item))
                    {
                        var again = GiveRaw(p, item.m_dropPrefab.name);
                        if (item == butcher) butcher = again; else flint = again;
                    }
                }
                // Back to no modifier rows.
                Rows();
                yield return W(.3f);

                // ---- Through a real hit ---------------------------------------------------------
                // Everything above goes through damage on a creature. A hit can also end in the damage of a
                // tree, a rock or a destructible; the same two knives are sent there: the tamed-only one must
                // deal nothing, the flint one must deal something.
                var thingCases = new[] { "Beech1" /* a growing tree */, "MineRock_Tin", "rock4_copper" };
                var probe = new Harmony("pov.selftest.c1029thing");
                foreach (var t in new Type[] { typeof(TreeBase), typeof(MineRock), typeof(MineRock5), typeof(Destructible) })
                {
                    var m = AccessTools.Method(t, "Damage", new Type[] { typeof(HitData) });
                    if (m != null) probe.Patch(m, new HarmonyMethod(typeof(SelfTest), nameof(C1029ThingProbe)));
                }
                try
                {
                    foreach (var name in thingCases)
                    {
                        var prefab = ZNetScene.instance.GetPrefab(name);
                        if (prefab == null) { Line("  (no " + name + " prefab, skipped)"); continue; }
                        var thing = UnityEngine.Object.Instantiate(prefab, p.transform.position + fwd * 6 + p.transform.right * 3, Quaternion.identity);
                        yield return W(.5f);
                        var col = thing.GetComponentInChildren<Collider>();
                        if (col == null) { C1029(false, $"{name}: no collider"); ZNetScene.instance.Destroy(thing); continue; }
                        var at = col.bounds.center;
                        c1029Thing = thing; c1029ThingDamage = 0;
                        var thrown = C1029Shot(p, butcher, at - fwd, 1000, 1000);
                        if (thrown != null) thrown.OnHit(col, at, false, -fwd);
                        float butcherDealt = c1029ThingDamage;
                        c1029ThingDamage = 0;
                        var flinging = C1029Shot(p, flint, at - fwd, 10, 10);
                        if (flinging != null) flinging.OnHit(col, at, false, -fwd);
                        float flintDealt = c1029ThingDamage;
                        c1029Thing = null;
                        C1029(thrown != null && flinging != null && butcherDealt <= .01f && flintDealt > 0,
                              $"{name}: thrown Butcher Knife deals {butcherDealt:0.##} (expected 0), thrown flint knife {flintDealt:0.##} (expected > 0)");
                        foreach (UnityEngine.Component o in new UnityEngine.Component[] { thrown, flinging })
                            if (o != null && o.GetComponent<ZNetView>()?.IsValid() == true) ZNetScene.instance.Destroy(o.gameObject);
                        if (thing != null && thing.GetComponent<ZNetView>()?.IsValid() == true) ZNetScene.instance.Destroy(thing);
                    }
                }
                finally { probe.UnpatchSelf(); c1029Thing = null; }
            }
            finally
            {
                if (wild != null) ZNetScene.instance.Destroy(wild.gameObject);
                if (tame != null) ZNetScene.instance.Destroy(tame.gameObject);
                Clear(p);
                Rows();
            }
        }

        /// <summary>
        /// Returns the count of a static collection field on DamageNet, or -1 when the field is
        /// absent or not a collection, so a caller can tell a missing pool from an empty one.
        /// </summary>
        static int C1029Pool(string field) => AccessTools.Field(typeof(DamageNet), field)?.GetValue(null) is System.Collections.ICollection c ? c.Count : -1;

        private static IEnumerator C1029Share(Player p)
        {
            // ---- Synced status numbers, read back through the game's own ZDO reads (no second client) ----
            var target = C1029Dummy(p, 3f);
            try
            {
                if (target == null) { C1029(false, "no target"); yield break; }
                yield return W(.3f);
                var nv = target.m_nview; var z = nv.GetZDO();
                var store = AccessTools.Method(typeof(AilmentShare), "Store");
                long now = (long)(ZNet.instance.GetTimeSeconds() * 1000);
                // Two writes to the same key within the live window: the second, smaller value
                // with an earlier end must not replace the first. With 0.6 until +8 s then 0.3
                // until +4 s the stored pair stays 0.6 and +8 s.
                store.Invoke(null, new object[] { nv, "pt.corr", .6f, "pt.corr.till", now + 8000L });
                store.Invoke(null, new object[] { nv, "pt.corr", .3f, "pt.corr.till", now + 4000L });
                float cv = z.GetFloat("pt.corr", 0); long ct = z.GetLong("pt.corr.till", 0);
                C1029(Mathf.Abs(cv - .6f) < .001f && ct == now + 8000, $"live armour break 0.6 then a second write 0.3: stays {cv:0.##}, ends +{(ct - now) / 1000f:0.#} s (expected 0.6, +8 s)");
                store.Invoke(null, new object[] { nv, "pt.corr", .8f, "pt.corr.till", now + 8000L });
                cv = z.GetFloat("pt.corr", 0);
                C1029(Mathf.Abs(cv - .8f) < .001f, $"a larger write raises it: {cv:0.##} (expected 0.8)");
                C1029(Mathf.Abs(Corrosion.On(target) - .8f) < .001f, $"Corrosion.On reads the shared value: {Corrosion.On(target):0.##}");
                // Moving the end time one second into the past marks the value as expired without
                // waiting, so the next write must start over even though 0.2 is smaller than the
                // 0.8 stored.
                z.Set("pt.corr.till", now - 1000);
                store.Invoke(null, new object[] { nv, "pt.corr", .2f, "pt.corr.till", now + 8000L });
                cv = z.GetFloat("pt.corr", 0);
                C1029(Mathf.Abs(cv - .2f) < .001f, $"after expiry a new write starts over: {cv:0.##} (expected 0.2)");
                // The impale count behaves the same.
                store.Invoke(null, new object[] { nv, "pt.impale", 3f, "pt.impale.till", now + 6000L });
                store.Invoke(null, new object[] { nv, "pt.impale", 1f, "pt.impale.till", now + 6000L });
                C1029(Mathf.Abs(z.GetFloat("pt.impale", 0) - 3) < .001f, $"impale 3 then a second write 1: stays {z.GetFloat("pt.impale", 0):0} (expected 3)");
                // Zeroing both end times leaves the values expired on the ZDO, so a later check
                // that reuses this creature or its keys starts from a clean state.
                z.Set("pt.corr.till", 0L); z.Set("pt.impale.till", 0L);
            }
            finally
            {
                if (target != null) ZNetScene.instance.Destroy(target.gameObject);
            }
        }

        private static IEnumerator C1029Crossbow(Player p)
        {
            // ---- Crossbow: the gem bonus, the tooltip, and the bolt's share of a crossbow hit ---------
            Clear(p);
            var xbow = GiveRaw(p, "CrossbowArbalest");
            var bolt = GiveRaw(p, "BoltBlackmetal") ?? GiveRaw(p, "BoltIron") ?? GiveRaw(p, "BoltBone");
            if (xbow == null || bolt == null) { C1029(false, $"items: CrossbowArbalest {xbow != null}, bolt {bolt != null}"); yield break; }
            // Vanilla first: the tooltip must read its shipped number, so a stat that ever gains a base
            // cannot hide behind the rows that were left equipped by an earlier check.
            Rows(); yield return W(.4f);
            var bare = Preview.Typed(xbow, Progress.Current.Stats).GetTotalDamage();
            var boltBare = Preview.Typed(bolt, Progress.Current.Stats).GetTotalDamage();
            Rows(new Mod(Stat.DamagePct, .5f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
            yield return W(.4f);
            var boosted = Preview.Typed(xbow, Progress.Current.Stats).GetTotalDamage();
            var boostedBolt = Preview.Typed(bolt, Progress.Current.Stats).GetTotalDamage();
            // The bar is 1.2x rather than 1.5x so that only a real increase passes, without
            // depending on how the +50% combines with other damage parts of the Arbalest.
            C1029(bare > 0 && boosted > bare * 1.2f, $"Arbalest tooltip with +50% crossbow damage: {bare:0.#} -> {boosted:0.#}");
            C1029(Mathf.Abs(boostedBolt - boltBare) < .5f, $"bolt tooltip ignores crossbow damage: {boltBare:0.#} -> {boostedBolt:0.#}");

            // The bolt's share of the shot, with the crossbow's attack set as the one under creation.
            Rows();
            yield return W(.3f);
            // AmmoShare reads the attack under creation from this static field, so it is set by
            // reflection for the call and restored in the finally; leaving it set would leak into
            // the next real shot.
            var field = AccessTools.Field(typeof(ProjectileMods), "creatingProjectile");
            var saved = field.GetValue(null);
            var attack = xbow.m_shared.m_attack.Clone(); attack.m_weapon = xbow; attack.m_ammoItem = bolt;
            float share;
            try { field.SetValue(null, attack); share = ProjectileMods.AmmoShare(); }
            finally { field.SetValue(null, saved); }
            var dx = xbow.GetDamage(); var db = bolt.GetDamage();
            // Without chop — chopping is not how a bolt hits, so chopping does not move the split.
            float px = dx.GetTotalDamage() - dx.m_chop - dx.m_pickaxe, pb = db.GetTotalDamage() - db.m_chop - db.m_pickaxe;
            float expect = pb / (px + pb);
            Line($"  Arbalest damage: pierce {dx.m_pierce:0}, chop {dx.m_chop:0}; bolt pierce {db.m_pierce:0}");
            C1029(Mathf.Abs(share - expect) < .005f, $"bolt share of the shot without chop: {share:0.###} (expected {expect:0.###}; with chop it would be {(db.GetTotalDamage() / (dx.GetTotalDamage() + db.GetTotalDamage())):0.###})");
            Clear(p);
        }
        static IEnumerator Combat1110Step(Player p)
        {
            ErrStart(); acBad = 0;
            // Three independent checks of today's combat gems, each on a clean character in the arena.
            foreach (var (name, fn) in new (string, Func<Player, IEnumerator>)[]
                { ("t2194 ranks of drawbacks", T2194Ranks), ("t2188 off-hand butcher knife", T2188Pair), ("t2199 tempered on the sheet", T2199Tempered) })
            {
                // Each check starts from a cleared character with no rows and god mode on, so a
                // failure or leftover state in one cannot change the numbers seen by the next.
                Clear(p); Rows(); p.SetGodMode(true);
                yield return ToArena(p);
                // Safe wraps each check so an exception in one is reported under its name and the
                // loop still runs the remaining ones.
                yield return Safe(name, fn(p));
            }
            Line("  combat1110: " + (acBad == 0 ? "OK" : (acBad + " FAIL(s)")) + "; errors: " + ErrStop());
        }
        // ------------------------------------ combat1110: drawbacks by rank
        static IEnumerator T2194Ranks(Player p)
        {
            // t2194 ranks of drawbacks: a support drawback softens with rank, so rank 1 reads the authored
            // number, rank 5 reads 80% of it, and every rank is below the one before.
            foreach (var (id, key) in new[] {
                ("extra-projectile", "less"), ("chain", "less"), ("pierce", "less"), ("wide", "less"), ("duration", "cost"), ("buildup", "less"),
                ("economy", "slower"), ("minion-life", "less"), ("knockback", "slower"), ("support-heart", "self"),
                ("support-curse-power", "shorter"), ("poison-aura", "self") })
            {
                var def = GemCatalog.Find(id);
                float at1 = GemCatalog.Value(def, key, 1), at5 = GemCatalog.Value(def, key, 5);
                bool monotonic = true;
                // Every rank must be strictly below the one before, so a flat step between two
                // ranks fails as well as a rising one.
                for (int r = 2; r <= 5; r++) monotonic &= GemCatalog.Value(def, key, r) < GemCatalog.Value(def, key, r - 1);
                // Rank 5 must equal 80% of the authored value within 0.0005, which is four steps
                // of 5% of the base: 1 - 4 × 0.05 = 0.8.
                Ac(def.Drawbacks.Contains(key) && Mathf.Approximately(at1, def.P(key)) && Mathf.Abs(at5 - def.P(key) * .8f) < .0005f && monotonic,
                    $"t2194 {id}.{key}: rank 1 {at1:0.###}, rank 5 {at5:0.###}, base {def.P(key):0.###} (a drawback softens 5% of itself per rank, never grows)");
            }
            // And the check above only reads gems it already knows are drawbacks. This one reads the key
            // straight out of the authored parameters instead: a support whose parameter is drawback-shaped
            // and not marked one would not be softened.
            var stillFlat = GemCatalog.OfRole(Role.Support).SelectMany(g => g.Params
                .Where(k => new[] { "less", "self", "shorter", "slower", "cost" }.Contains(k.Key) && !g.Drawbacks.Contains(k.Key))
                .Select(k => g.Id + "." + k.Key)).ToList();
            Ac(stillFlat.Count == 0, "t2194 every support drawback marked: " + (stillFlat.Count == 0 ? "yes" : string.Join(", ", stillFlat)));

            // What the tooltip says at rank 5 and what the effect does, and two benefits that must still grow.
            var chain = GemCatalog.Find("chain");
            var line = GemCatalog.Describe(chain, 5, false);
            // The rank-5 text must show the softened drawback and the grown chance, and must not
            // show the numbers the rank-1 drawback or an unsoftened value would print.
            Ac(line.Contains("12%") && line.Contains("340%") && !line.Contains("15%") && !line.Contains("21%"),
                "t2194 Leap at rank 5 says: " + line);
            var applied = GemBoard.SupportOn(new GemInstance { Def = chain, Rank = 5 }, GemCatalog.Find("storm-proc"));
            float chance = applied.Stats.Get(Stat.ProjectileChainChance);
            // The applied damage multiplier is 1 minus the softened drawback, so the effect is
            // held to the same 80% rule the text shows; the chain chance of 3.4 is the 340% the
            // tooltip prints.
            Ac(Mathf.Abs(applied.DamageMore - (1f - chain.P("less") * .8f)) < .0005f && Mathf.Abs(chance - 3.4f) < .0005f,
                $"t2194 Leap at rank 5 in the game: damage x{applied.DamageMore:0.###}, ProjectileChainChance {chance * 100:0}% (the text and the effect agree)");

            var wide = GemCatalog.Find("wide");
            var weak = GemCatalog.Find("curse-enfeeble");
            // Benefits must grow by more than 30% by rank 5, so the softening applied to drawbacks
            // cannot have spread to ordinary parameters.
            Ac(GemCatalog.Value(wide, "area", 5) > wide.P("area") * 1.3f && GemCatalog.Value(weak, "less", 5) > weak.P("less") * 1.3f,
                $"t2194 benefits still grow: Wide Echo area {wide.P("area"):0.##} -> {GemCatalog.Value(wide, "area", 5):0.##}, Broken Will less {weak.P("less"):0.##} -> {GemCatalog.Value(weak, "less", 5):0.##}");
            yield break;
        }
        // ------------------------------------ combat1110: the off-hand knife pair, measured in a fight
        // Free dual wield lets a character carry the Butcher Knife in the off hand beside a flint knife:
        // the off-hand Butcher Knife must not strike a wild enemy, an off-hand flint knife must.
        static IEnumerator T2188Swing(Player p, string name, bool wantsOff)
        {
            yield return W(.3f);
            var wild = C1029Dummy(p, 1.4f); yield return W(.4f);
            if (wild == null) { Ac(false, "t2188 " + name + ": no target"); yield break; }
            Face(p, wild); p.AddStamina(999);
            c1029Victim = wild; c1029VictimDamage = 0; c1029VictimHits = 0;
            // Off-hand use is measured as the rise in a running counter across the swing, not its
            // absolute value, since earlier swings also add to it.
            int blows = Grips.OffHandBlows;
            var hp = new Harmony("pov.selftest.combat1110");
            hp.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1029VictimProbe)));
            bool started;
            try { started = p.StartAttack(null, false); yield return W(1.4f); }
            finally { hp.UnpatchSelf(); c1029Victim = null; }
            int used = Grips.OffHandBlows - blows;
            // With a striking off hand one swing lands at least two hits and one off-hand blow; with an off
            // hand that strikes nothing, one hit and no off-hand blow.
            Ac(started && (wantsOff ? used == 1 && c1029VictimHits >= 2
                                    : used == 0 && c1029VictimHits == 1 && c1029VictimDamage < 300),
               $"t2188 {name}: started {started}, hits {c1029VictimHits}, off-hand blows {used}, damage {c1029VictimDamage:0.#} (expected {(wantsOff ? "2 hits, one of them the off hand" : "1 hit, the off hand strikes nothing")})");
            ZNetScene.instance.Destroy(wild.gameObject);
        }
        static IEnumerator T2188Pair(Player p)
        {
            Rows(new Mod(Stat.FreeDualWield, 1f) { Form = Form.Flat }, new Mod(Stat.CritNoBonus, 1));
            yield return W(.4f);
            // A flint knife in the main hand, then the Butcher Knife and after it a second flint knife in
            // the off hand.
            var main = GiveRaw(p, "KnifeFlint"); var butcher = GiveRaw(p, "KnifeButcher"); var other = GiveRaw(p, "KnifeFlint");
            yield return Wield(p, main, 4f); yield return W(.3f);
            // The second argument equips the item into the off hand; the assertion after the wait
            // confirms the grip really took it before any swing is measured.
            p.EquipItem(butcher, true); yield return W(.5f);
            Ac(Grips.OffHand(p) == butcher, "t2188 the pair is the flint knife and an off-hand Butcher Knife: right " + p.m_rightItem?.m_dropPrefab?.name + ", off hand " + Grips.OffHand(p)?.m_dropPrefab?.name);
            // A gem effect's weapon base: the Butcher Knife counts as fists there, whatever the item itself deals.
            float baseButcher = PassiveTree.Gems.GemRuntime.WeaponBase(p, butcher), baseMain = PassiveTree.Gems.GemRuntime.WeaponBase(p, main);
            // The item's own damage must stay above 100 while the gem base stays at fist level,
            // showing the base is chosen by the item and not read from its damage.
            Ac(baseButcher <= 10f && butcher.GetDamage().GetTotalDamage() > 100f,
                $"t2188 weapon base for a gem effect: Butcher Knife {baseButcher:0.#} (fists; the item itself deals {butcher.GetDamage().GetTotalDamage():0}), flint knife {baseMain:0.#}");
            yield return T2188Swing(p, "off-hand Butcher Knife on a wild enemy", false);

            p.UnequipItem(butcher, true); yield return W(.3f);
            p.EquipItem(other, true); yield return W(.5f);
            Ac(Grips.OffHand(p) == other, "t2188 off hand now a flint knife: " + Grips.OffHand(p)?.m_dropPrefab?.name);
            yield return T2188Swing(p, "off-hand flint knife on a wild enemy", true);
        }
        // ------------------------------------ combat1110: Tempered, shown where you can see it
        // Tempered is checked on the effect itself and on the equipment window's endurance row, then
        // again after it wears off.
        static IEnumerator T2199Tempered(Player p)
        {
            Berserker.Reset();
            Rows(new Mod(Stat.TemperedOnFoe, 1f),
                 new Mod(Stat.SteadfastReductionPct, .51f) { Form = Form.Inc },
                 new Mod(Stat.SteadfastThresholdFlat, 1000f) { Form = Form.Flat });
            yield return W(.4f);
            var s = Progress.Current.Stats;
            float more = 1f + Tunables.Of("berserker.temper-more");
            float red0 = Endurance.Reduction(s);
            // The equipment window only exists while the gear module is on, so it is switched on
            // and given a second to build before the sheet is looked up.
            if (!Gear.Module.Enabled.Value) { Gear.Module.Enabled.Value = true; yield return W(1f); }
            var gui = InventoryGui.instance;
            gui.Show(null, 1);
            yield return W(1.2f);
            var sheet = PassiveTree.Gear.Module.CurrentSheet;
            if (sheet == null) { Ac(false, "t2199 no equipment window"); yield break; }
            sheet.LayerButton(true).onClick.Invoke();
            sheet.CharTabButtonOf(2).onClick.Invoke();
            yield return W(.6f);
            CharacterSheet stats = sheet.StatsSheet;
            stats.SelectTab("Defence");
            stats.ForceRefresh(p);
            yield return W(.3f);
            string before = stats.RowValue("auto:SteadfastReductionPct");

            // A creature is broken by a hit from the player, which grants Tempered.
            var mob = C1029Dummy(p, 4f);
            yield return W(.3f);
            var hit = new HitData(); hit.SetAttacker(p);
            int t0 = Berserker.Tempers;
            // Breaking the creature directly with a hit whose attacker is the player grants
            // Tempered without a real fight; the counter must rise by exactly one.
            Berserker.Broke(mob, hit);
            yield return W(.2f);

            // Refresh the sheet directly rather than waiting for its own refresh.
            stats.ForceRefresh(p);
            yield return W(.2f);
            float risen = Endurance.Reduction(s);
            string during = stats.RowValue("auto:SteadfastReductionPct");
            // The reduction is compared as a ratio to the value before, so it must rise by the
            // tunable's multiplier and not by an added amount.
            Ac(Berserker.Tempers - t0 == 1 && Berserker.Tempered && Mathf.Abs(risen / red0 - more) < .01f,
               $"t2199 the effect itself: endurance reduction {red0:P1} -> {risen:P1} (x{more:0.##})");
            // With a 51% increase multiplied by Tempered the row should read about 126.5%, so its
            // text must contain "126" and must differ from the reading taken before.
            Ac(s.MulOf(Stat.SteadfastReductionPct) > more - .01f && before != null && during != null && before != during && during.Contains("126"),
               $"t2199 the sheet's endurance row: {before} -> {during} while tempered (expected +51% -> +126.5%)");

            // And back, on the clock, sheet included.
            float seconds = Berserker.LastTemperSeconds;
            // Waiting the buff's own last duration plus a margin makes the expiry check follow the
            // configured time instead of a fixed wait.
            yield return W(seconds + .6f);
            stats.ForceRefresh(p);
            yield return W(.2f);
            string after = stats.RowValue("auto:SteadfastReductionPct");
            // After expiry both the row text and the reduction must return to their first
            // readings, so a buff that wears off in one place but not the other fails.
            Ac(!Berserker.Tempered && after == before && Mathf.Abs(Endurance.Reduction(s) - red0) < .001f,
               $"t2199 after {seconds:0.#} s the row and the reduction are back: {after}, {Endurance.Reduction(s):P1}");

            gui.Hide();
            ZNetScene.instance.Destroy(mob.gameObject);
        }
        static GameObject C12Piece(string prefab, Vector3 at)
        {
            var prefabObj = ZNetScene.instance?.GetPrefab(prefab);
            // A missing prefab is reported and returns null instead of throwing, so callers must
            // check the result.
            if (prefabObj == null) { Line("  ! no prefab " + prefab); return null; }
            return UnityEngine.Object.Instantiate(prefabObj, at, Quaternion.identity);
        }
    }
    
}
