using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static void Line(string s)
        {
            nt.AppendLine(s);
            Say(s);
        }

        // Replace the developer rows with exactly these and let the game recompute.
        private static void Rows(params Mod[] mods)
        {
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.AddRange(mods);
            Progress.DevAffixesChanged();
        }

        // Give through the real inventory path, then clear the provenance tag a real drop would carry.
        private static ItemDrop.ItemData Give(Player p, string prefab)
        {
            ItemDrop.ItemData it =
                p.GetInventory().AddItem(prefab, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            if (it == null)
            {
                Line("  ! could not give " + prefab);
            }
            else if (!raw)
            {
                // Only the provenance tag is dropped; every other custom data entry the inventory
                // path wrote is kept.
                it.m_customData.Remove("pt.unid");
            }

            return it;
        }

        // Like Give, but keeps the unidentified tag.
        private static ItemDrop.ItemData GiveRaw(Player p, string prefab)
        {
            // The flag is read by Give and always reset in finally, so one raw give never leaves
            // later gives raw.
            raw = true;
            try { return Give(p, prefab); }
            finally { raw = false; }
        }

        // Kit items only: mark them so no implicit is added.
        private static ItemDrop.ItemData Kit(ItemDrop.ItemData it)
        {
            if (it != null)
            {
                if (it.m_customData == null)
                    it.m_customData = new Dictionary<string, string>();
                it.m_customData["pt.qa.noimplicit"] = "1";
            }

            return it;
        }

        private static int CountOf(Player p, string prefab)
        {
            // Counts matching stacks, not the stack sizes, in the inventory and valid dropped
            // instances in the world, so an item that fell to the ground while testing is still
            // found.
            int held = p.GetInventory().GetAllItems()
                .Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            // Any valid ground instance counts too.
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d != null && d.m_itemData?.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == prefab &&
                    (d.GetComponent<ZNetView>()?.IsValid() ?? false))
                    held++;

            return held;
        }

        private static ItemDrop.ItemData Template(string id)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(id);
            // Cloned so a test can change the item without touching the prefab's shared item data.
            ItemDrop.ItemData t = go.GetComponent<ItemDrop>().m_itemData.Clone();
            t.m_dropPrefab = go;
            // The world level is stamped as the game would stamp a crafted or dropped item.
            t.m_worldLevel = (byte)Game.m_worldLevel;
            return t;
        }

        private static bool CraftMasteriesMaps(string name, Stat want)
        {
            try
            {
                // Looks through every static dictionary on CraftMasteries for the name; the first
                // map holding it decides, and any reflection failure counts as not mapped.
                FieldInfo[] fs = typeof(CraftMasteries).GetFields(BindingFlags.NonPublic | BindingFlags.Static |
                                                                  BindingFlags.Public);
                foreach (FieldInfo f in fs)
                {
                    if (!(f.GetValue(null) is Dictionary<string, Stat> map)) continue;
                    if (map.TryGetValue(name, out Stat s)) return s == want;
                }
            }
            catch { }

            return false;
        }

        private static IEnumerator JewelleryAscend534Step(Player p)
        {
            ErrStart();
            int bad = 0;

            void Check(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }

            Clear(p);
            Rows();
            foreach (string prefab in new[] { "PT_Ring_Physical", "PT_BeltMeadows", "BeltStrength" })
            {
                ItemDrop.ItemData it = Give(p, prefab);
                it.m_quality = 3;
                Rarity.Set(it, ItemRarity.Magic);
                // A fixed seed makes the rolled affix the same on every run.
                LootRoller.AddAffix(it, null, null, 0f, new System.Random(33), out string why);
                // Snapshots taken before the ascension; the checks below require all of them to be
                // unchanged apart from the item level.
                string envelopeBefore = GearEnvelope.Of(it)?.Encode();
                Dictionary<string, string> dataBefore = new Dictionary<string, string>(it.m_customData);
                float durability = it.GetMaxDurability();
                float block = it.GetBaseBlockPower();
                float damage = it.GetDamage().GetTotalDamage();
                int cells = Belts.FoodCells(it);

                bool ascended = RuneActions.Apply("PT_BrandQueen", it, out string note, out why, null) &&
                                (ItemAscension.Of(it)?.LevelOnly ?? false);
                Check(ascended, "t1858 ring/belt accepted by real currency path: " + prefab + " " + note);

                int target = BiomeLevels.Of(Heightmap.Biome.AshLands);
                Check(CraftLevel.Of(it) == target && GearEnvelope.Of(it)?.ItemLevel == target,
                    "t1858 item and affix envelope reach target biome: " + prefab);

                // Both sides are decoded and re-encoded so the comparison goes through the same
                // encoding, with only the item level expected to differ.
                GearEnvelope now = GearEnvelope.Decode(GearEnvelope.Of(it).Encode());
                GearEnvelope expected = GearEnvelope.Decode(envelopeBefore);
                expected.ItemLevel = target;
                Check(now.Encode() == expected.Encode() && it.m_quality == 3 && it.GetMaxDurability() == durability &&
                      it.GetBaseBlockPower() == block && it.GetDamage().GetTotalDamage() == damage &&
                      Belts.FoodCells(it) == cells,
                    "t1858 existing affixes/implicit effects/quality/base stats unchanged: " + prefab);
                // The gear envelope entry is left out here because the ascension is expected to
                // rewrite it; every other entry must keep its value.
                Check(dataBefore.Where(k => k.Key != "pt.gear")
                        .All(k => it.m_customData.TryGetValue(k.Key, out string w) && w == k.Value),
                    "t1858 other saved metadata unchanged: " + prefab);

                // Round trip through the game's own inventory serialization.
                Inventory saved = new Inventory("ascend", (Sprite)null, 2, 1);
                ItemDrop.ItemData copy = it.Clone();
                // The copy is placed in the single grid cell of a 2×1 inventory so Load yields
                // exactly one item for Single to take.
                copy.m_gridPos = new Vector2i(0, 0);
                saved.AddItem(copy);
                ZPackage pkg = new ZPackage();
                saved.Save(pkg);
                Inventory loaded = new Inventory("load", (Sprite)null, 2, 1);
                loaded.Load(new ZPackage(pkg.GetArray()));
                ItemDrop.ItemData back = loaded.GetAllItems().Single();
                Check((ItemAscension.Of(back)?.LevelOnly ?? false) && CraftLevel.Of(back) == target &&
                      back.GetMaxDurability() == durability && back.m_quality == 3,
                    "t1858 v2 jewellery metadata survives native item serialization: " + prefab);

                Check(!ItemAscension.CanApply("PT_BrandFader", it, out why),
                    "t1858 existing one-essence limit preserved: " + prefab);
                Check(RuneActions.Apply("PT_RuneOfChange", it, out note, out why, null) &&
                      GearEnvelope.Of(it).ItemLevel == target && GearEnvelope.Of(it).Affixes.Count >= 1,
                    "t1858 subsequent magic reroll uses ascended level: " + prefab + " " + note);
            }

            ItemDrop.ItemData frostRing = Give(p, "PT_Ring_Frost");
            Check(!ItemAscension.CanApply("PT_BrandEikthyr", frostRing, out string reason),
                "t1858 ring's real base biome prevents same/lower ascent");

            // A version 1 weapon ascension as older saves hold it.
            ItemDrop.ItemData axe = Give(p, "AxeFlint");
            ItemAscension.Data legacy = new ItemAscension.Data
            {
                Essence = "PT_EssenceOfEikthyr",
                Biome = Heightmap.Biome.BlackForest,
                D = new HitData.DamageTypes { m_slash = 123f },
                DL = new HitData.DamageTypes { m_slash = 7f },
                Dur = 140f,
                DurL = 11f
            };
            // Encode is called through reflection, so this breaks if the method is renamed or its
            // signature changes.
            string encoded = (string)AccessTools.Method(typeof(ItemAscension), "Encode")
                .Invoke(null, new object[] { legacy });
            axe.m_customData["pt.ascend"] = encoded;
            Line("  legacy fixture: native slash=" + axe.GetDamage(2, 0f).m_slash + ", native durability=" +
                 axe.GetMaxDurability(2) + ", maker bonus=" + Crafting.MakersDurability(axe));
            // 151 is the fixture's durability 140 plus its per-level 11 at quality 2; the stored
            // string must also stay byte for byte as written.
            Check(encoded.StartsWith("1|") && !ItemAscension.Of(axe).LevelOnly &&
                  ItemAscension.Of(axe).D.m_slash == 123f && ItemAscension.Of(axe).DL.m_slash == 7f &&
                  ItemAscension.PlainDurability(axe, 2) == 151f && axe.m_customData["pt.ascend"] == encoded,
                "t1858 historical v1 weapon ascension retains exact damage/durability and saved bytes");

            Clear(p);
            Rows();
            Line("  jewelleryascend534: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield return W(0.1f);
        }

        private static IEnumerator MorePer1105Step(Player p)
        {
            ErrStart();
            exBad = 0;

            // Arguments read as value, fraction per step, step size, extra more; e.g. 30 might
            // with 0.1 per 10 gives 1 + 0.1·3 = 1.3, 5 might gives no full step so ×1, −0.5 per 10
            // at 30 clamps at 0, and an extra ×1.5 gives 1.3 × 1.5 = 1.95.
            float a = MoreFactor(30f, 0.1f, 10f, 0f);
            float b = MoreFactor(5f, 0.1f, 10f, 0f);
            float c = MoreFactor(30f, -0.5f, 10f, 0f);
            float d = MoreFactor(30f, 0.1f, 10f, 0.5f);
            Ex(Mathf.Abs(a - 1.3f) < 0.002f, string.Format("×1.1 for each 10 might at 30 might: ×{0:0.####} (one multiplier 1 + 0.1·3 = ×1.3 expected)", a));
            Ex(Mathf.Abs(b - 1f) < 0.0001f, string.Format("the same row below one step (5 might): ×{0:0.####} (×1 expected)", b));
            Ex(Mathf.Abs(c) < 0.002f, string.Format("×0.5 less for each 10 might at 30 might: ×{0:0.####} (1 − 0.5·3 below zero: ×0 expected)", c));
            Ex(Mathf.Abs(d - 1.9499999f) < 0.003f, string.Format("with another ×1.5 more row: ×{0:0.####} (1.3 × 1.5 = ×1.95 expected - more rows multiply)", d));

            Line("  moreper1105: " + (exBad == 0 ? "OK" : exBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
            yield break;
        }

        private static void MsCount(Character __instance, HitData hit)
        {
            // Counts only damaging hits on the current dummy; zero-damage hits and other
            // characters are ignored.
            if (!__instance || __instance != bvDummy || hit == null || hit.GetTotalDamage() <= 0f) return;
            msHits++;
        }

        // Two real clients: this one (A) and a helper client (B). B spawns the creatures and owns them;
        // A's curses, hits and auras must still land on them.
        private static IEnumerator NetGemsStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            NetQAResult found = new NetQAResult();
            yield return NetQA.Find(p, found, 120f);
            if (!found.Answered)
            {
                Ac(false, "netgems: no helper client");
                yield break;
            }

            // The player's own gem board is saved so finally can put it back even if the step is
            // aborted.
            string keep = GemPlayer.Raw;
            try
            {
                Cell first = GbAt(0, 0);
                Cell second = GbAt(1, 0);
                Cell auraCell = GbAt(1, -1);
                Vector3 fwd = p.transform.forward;
                Vector3 spot = p.transform.position + fwd * 3f;

                NetQAResult a = new NetQAResult();
                yield return NetQA.Spawn("Greydwarf", spot, false, 2000f, a, 15f, 0f, true, true, false);
                NetQAResult b = new NetQAResult();
                yield return NetQA.Spawn("Greydwarf", spot + p.transform.right * 3f, false, 2000f, b, 15f, 0f,
                    true, true, false);
                // The spawn results are checked before any use, since the creatures must exist to
                // be found below.
                if (a.Id == ZDOID.None || b.Id == ZDOID.None)
                {
                    Ac(false, "netgems: no creatures from B");
                    yield break;
                }

                Ac(NetQA.OwnedByOther(a.Id) && NetQA.OwnedByOther(b.Id),
                    string.Format("netgems: both greydwarfs owned by B ({0})", NetQA.OwnerOf(a.Id)));
                Character ga = ZNetScene.instance.FindInstance(a.Id)?.GetComponent<Character>();
                Character gb = ZNetScene.instance.FindInstance(b.Id)?.GetComponent<Character>();

                // Curse the first greydwarf with a light club tap.
                GemRuntime.ForceProc = true;
                GemPlayer.TestSet(GbBoard(new (string, string)[]
                    { (first.Id, "activate-hit"), (second.Id, "curse-elements") }));
                HitData tap = new HitData
                {
                    m_skill = Skills.SkillType.Clubs,
                    m_point = ga.GetCenterPoint(),
                    m_dir = fwd,
                    m_damage = new HitData.DamageTypes { m_blunt = 1f }
                };
                tap.SetAttacker(p);
                ga.Damage(tap);
                float curse = 0f;
                // Polls up to 5 s in 0.2 s steps because the curse is written by B, the owner, and
                // only reaches A after a network round trip.
                for (float t = 0f; t < 5f && curse == 0f; t += 0.2f)
                {
                    yield return W(0.2f);
                    curse = Curses.Of(ga, "curse-elements");
                }

                Ac(curse < 0f && Curses.CountBy(ga, p.GetPlayerID()) == 1,
                    string.Format("netgems: A's curse on B's creature, written by B: value {0:0.##}, curses of A there {1}",
                        curse, Curses.CountBy(ga, p.GetPlayerID())));

                // Equal fire hits on both: the cursed one must lose clearly more.
                NetQAResult cursedBefore = new NetQAResult();
                yield return NetQA.Inspect(a.Id, cursedBefore, 5f);
                NetQAResult plainBefore = new NetQAResult();
                yield return NetQA.Inspect(b.Id, plainBefore, 5f);
                // This row keeps both fire hits without a critical bonus, so the two losses can be
                // compared.
                Rows(new Mod(Stat.CritNoBonus, 1f, false));
                yield return W(0.3f);
                foreach (Character target in new[] { ga, gb })
                {
                    HitData fire = new HitData
                    {
                        m_point = target.GetCenterPoint(),
                        m_dir = fwd,
                        m_damage = new HitData.DamageTypes { m_fire = 100f }
                    };
                    fire.SetAttacker(p);
                    // Both hits are marked through the same echo path so they are handled alike
                    // and the only difference is the curse.
                    Combat.Echo.Mark(fire);
                    target.Damage(fire);
                }

                yield return W(ArenaFlat);
                NetQAResult cursedAfter = new NetQAResult();
                yield return NetQA.Inspect(a.Id, cursedAfter, 5f);
                NetQAResult plainAfter = new NetQAResult();
                yield return NetQA.Inspect(b.Id, plainAfter, 5f);
                float cursedLoss = cursedBefore.Hp - cursedAfter.Hp;
                float plainLoss = plainBefore.Hp - plainAfter.Hp;
                // At least 8% more loss is demanded so that noise cannot pass as a curse effect;
                // the divisor is floored at 0.01 so an uncursed loss of zero cannot divide by
                // zero.
                Ac(plainLoss > 0f && cursedLoss > plainLoss * 1.08f,
                    string.Format("netgems: fire 100 at B's greydwarfs - cursed lost {0:0.#}, uncursed {1:0.#} (x{2:0.##}) at the owner",
                        cursedLoss, plainLoss, cursedLoss / Mathf.Max(0.01f, plainLoss)));

                // Storm proc and rune aura, read back from B.
                GemPlayer.TestSet(GbBoard(new (string, string)[]
                    { (first.Id, "activate-hit"), (second.Id, "storm-proc") }));
                NetQAResult before = new NetQAResult();
                yield return NetQA.Inspect(a.Id, before, 5f);
                HitData stormTap = new HitData
                {
                    m_skill = Skills.SkillType.Clubs,
                    m_point = ga.GetCenterPoint(),
                    m_dir = fwd,
                    m_damage = new HitData.DamageTypes { m_blunt = 1f }
                };
                stormTap.SetAttacker(p);
                ga.Damage(stormTap);
                // Extra maximum eitr is given, presumably so the aura can be paid for while it
                // stays switched on.
                Rows(new Mod(Stat.MaxEitrFlat, 120f, false));
                yield return W(0.5f);
                BoardState board = GbBoard(new (string, string)[] { (auraCell.Id, "rune-aura") });
                board.On.Add(auraCell.Id);
                GemPlayer.TestSet(board);
                // The wait gives the aura time to reach B and for B's report to show it.
                yield return W(2.5f);
                NetQAResult after = new NetQAResult();
                yield return NetQA.Inspect(a.Id, after, 5f);
                Line("  B before: " + before.Note);
                Line("  B after:  " + after.Note);
                Ac(after.Note.Contains("aura rows held 1") || after.Note.Contains("aura rows held 2"),
                    "netgems: A's Rune Veil rows held on B");
                Ac(BoltCount(after.Note) > BoltCount(before.Note),
                    string.Format("netgems: A's bolts drawn on B ({0} -> {1})", BoltCount(before.Note),
                        BoltCount(after.Note)));
            }
            finally
            {
                GemRuntime.ForceProc = false;
                // With no saved board the player gets a fresh one instead of keeping the test
                // board.
                GemPlayer.TestSet(keep != null ? BoardState.Parse(keep) : BoardState.Fresh());
                NetQA.Done();
            }

            Rows();
            Clear(p);
            Line("  netgems: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static bool NetworkHost { get { return false; } }

        private static bool NetworkClient { get { return false; } }

        private static bool NetworkListen
        {
            get
            {
                Read();
                // Reads the current phase and argument first; listening applies only in the newtry
                // phase for these two arguments.
                return Phase == "newtry" && (Arg == "nethmapwipeh" || Arg == "nethmapwipec");
            }
        }

        private static void Clear(Player p)
        {
            p.UnequipAllItems();
            // A copy is iterated because RemoveItem changes the inventory's list.
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems().ToArray())
                p.GetInventory().RemoveItem(i);
        }

        // Equip, retrying while an attack or dodge is in the way, for up to patience seconds.
        private static IEnumerator Wield(Player p, ItemDrop.ItemData item, float patience = 4f)
        {
            if (p == null || item == null)
                yield break;
            float t0 = Time.realtimeSinceStartup;
            // Retries every frame until the item is equipped or the patience runs out, measured in
            // real time so it holds even when game time is scaled.
            while (!p.IsItemEquiped(item) && Time.realtimeSinceStartup - t0 < patience)
            {
                if (!p.InAttack() && !p.InDodge() && p.EquipItem(item))
                    break;
                yield return null;
            }

            // Say so rather than report a green that was never tested.
            if (!p.IsItemEquiped(item))
                Line("  ! could not equip " + item.m_shared.m_name + " (in attack " + p.InAttack() + ", in dodge " +
                     p.InDodge() + ")");
        }

        // n boars in a line ahead of the player; returns the instances.
        private static List<Character> Boars(Player p, int n, float ahead = 3.2f, float spread = 1.4f)
        {
            List<Character> made = new();
            GameObject prefab = ZNetScene.instance.GetPrefab("Boar");
            for (int i = 0; i < n; i++)
            {
                // Odd indices stand 0.6 m further ahead and the row is centred on the player; e.g.
                // n = 3, spread 1.4 gives sideways offsets −1.4, 0 and 1.4 m.
                Vector3 at = p.transform.position + p.transform.forward * (ahead + i % 2 * 0.6f) +
                             p.transform.right * (i - (n - 1) * 0.5f) * spread;
                // Each boar faces the player.
                Character c = UnityEngine.Object.Instantiate(prefab, at,
                    Quaternion.LookRotation(-p.transform.forward)).GetComponent<Character>();
                made.Add(c);
            }

            return made;
        }

        private static void Face(Player p, Character c)
        {
            if (c == null) return;
            Vector3 dir = c.transform.position - p.transform.position;
            dir.y = 0;
            // Below 0.1 m the direction is too short to turn toward reliably.
            if (dir.sqrMagnitude < 0.01f) // standing on the target: keep the previous heading
                return;
            p.transform.rotation = Quaternion.LookRotation(dir);
            p.m_lookDir = dir.normalized;
            p.SetLookDir(dir.normalized);
            Line("  target at " + dir.magnitude.ToString("0.0") + " m");
        }

        // Stop the creatures moving and switch off every AI they carry.
        private static void Calm(List<Character> list)
        {
            foreach (Character c in list)
            {
                if (c == null) continue;
                // Speeds are zeroed first, then the AI is set down, then every BaseAI, including
                // inactive children, is switched off, so nothing moves or acts.
                c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
            }

            CalmAi(list);
            foreach (Character c in list)
            {
                if (c == null) continue;
                foreach (BaseAI ai in c.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
            }
        }

        // The AI alone, not the whole character: no hunting, no fleeing.
        private static void CalmAi(List<Character> list)
        {
            foreach (Character c in list)
            {
                MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null;
                if (ai != null)
                {
                    ai.SetHuntPlayer(false);
                    // Zero means the creature never flees on low health, so damage tests are not
                    // cut short.
                    ai.m_fleeIfLowHealth = 0;
                }
            }
        }

        private static void Gone(List<Character> list)
        {
            foreach (Character c in list)
                if (c != null)
                    ZNetScene.instance.Destroy(c.gameObject);
        }

        private static IEnumerator Shot(string name, float delay = 0.25f)
        {
            yield return new WaitForSecondsRealtime(delay);
            ScreenCapture.CaptureScreenshot(ntBase + "-" + name + ".png");
            yield return new WaitForSecondsRealtime(0.15f);
        }

        // Background recorder: a scaled-down JPEG of the screen about every 0.12 s, written off the main thread.
        private static IEnumerator Recorder(string dir)
        {
            // Only one recorder runs at a time; a second start returns at once. The loop never
            // ends by itself, so it lasts until its coroutine is stopped.
            if (recOn)
                yield break;
            recOn = true;
            Directory.CreateDirectory(dir);
            WaitForEndOfFrame eof = new WaitForEndOfFrame();
            while (true)
            {
                yield return new WaitForSecondsRealtime(0.12f);
                // Waiting for end of frame after the delay means the capture sees a fully rendered
                // frame.
                yield return eof;
                Texture2D screen = null;
                Texture2D small = null;
                RenderTexture scaled = null;
                try
                {
                    screen = ScreenCapture.CaptureScreenshotAsTexture();
                    int width = 800;
                    // Height keeps the screen's aspect at a fixed width of 800, at least 1 pixel;
                    // e.g. a 1920×1080 screen gives 800×450.
                    int height = Mathf.Max(1, Mathf.RoundToInt(screen.height * 800f / screen.width));
                    scaled = RenderTexture.GetTemporary(width, height, 0);
                    Graphics.Blit(screen, scaled);
                    RenderTexture previous = RenderTexture.active;
                    RenderTexture.active = scaled;
                    small = new Texture2D(width, height, TextureFormat.RGB24, false);
                    small.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                    small.Apply(false);
                    // The previously active render target is put back so the game's own rendering
                    // is not left drawing into the temporary texture.
                    RenderTexture.active = previous;
                    byte[] bytes = ImageConversion.EncodeToJPG(small, 72);
                    string file = Path.Combine(dir, "f" + DateTimeOffset.Now.ToUnixTimeMilliseconds() + ".jpg");
                    // Only the encoded bytes cross to the worker thread; the textures stay on the
                    // main thread, where Unity objects must be created and destroyed.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { File.WriteAllBytes(file, bytes); }
                        catch { }
                    });
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[rec] " + ex.Message);
                }
                finally
                {
                    if (scaled != null) RenderTexture.ReleaseTemporary(scaled);
                    if (screen != null) UnityEngine.Object.Destroy(screen);
                    if (small != null) UnityEngine.Object.Destroy(small);
                }
            }
        }

        // Runs one step, ending it cleanly if the character is gone or the step throws.
        private static IEnumerator Safe(string name, IEnumerator body)
        {
            Line("== " + name);
            while (true)
            {
                // Checked before every resume, so a step stops at its next yield once the
                // character dies or respawns instead of acting on a missing player.
                if (CharacterGone)
                {
                    Line("  ! " + name + ": the character is gone (dead or respawning) - step aborted");
                    break;
                }

                // MoveNext runs outside the yield because C# forbids yield return inside a try
                // that has a catch; the value is kept and yielded after the try closes.
                object current;
                try
                {
                    if (!body.MoveNext())
                        break;
                    current = body.Current;
                }
                catch (Exception ex)
                {
                    // Only the first stack frame is kept so the report stays on one line; the full
                    // trace goes to the log below.
                    Line("  ! " + name + ": " + ex.GetType().Name + ": " + ex.Message + " @ " +
                         (ex.StackTrace ?? "").Split(new[] { '\n' }, 2)[0].Trim());
                    Debug.LogException(ex);
                    break;
                }

                yield return current;
            }

            // Dispose runs even after a throw or an aborted step, so finally blocks inside the
            // step (such as the one restoring the gem board in NetGemsStep) still execute; a throw
            // from Dispose itself is only reported.
            try
            {
                (body as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Line("  ! " + name + " cleanup: " + ex.Message);
            }

            // Every step ends here, whether it finished, threw or was aborted, so the freeze flag
            // and the revive never leak into the next step.
            sgFreeze = false;
            Revive();
        }
    }
}
