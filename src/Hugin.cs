/*
 * Registers one-time hints with the game's tutorial list and shows them for the local player only.
 * Each hint follows the same steps: check that Tutorial.instance and its m_texts exist, add a
 * TutorialText under a fixed key unless an entry with that name is already present, then pass the
 * key to ShowTutorial. The tree and lair hints cache success in static flags, so later calls skip
 * the search. The monolith, start and unidentified hints instead check HaveSeenTutorial before
 * doing any work. Two Harmony postfixes feed spawn and inventory-change events in, and any
 * exception is passed to Guard.Report instead of escaping into the game's own method.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Hugin, the Ravens' messenger: each lesson is registered as a
    // Tutorial.TutorialText (name, topic, label, body) the first time it is
    // needed, and Player.ShowTutorial does the queuing, so no custom window is
    // drawn.
    public static class Hugin
    {
        /// <summary>
        /// The same string is both the entry's m_name, matched by the Exists check, and the
        /// argument to ShowTutorial, so the two must stay identical.
        /// </summary>
        const string Key = "pt_tree";
        /// <summary>
        /// Set only after the entry is confirmed in m_texts and never reset here, so Register
        /// searches the list until it succeeds once.
        /// </summary>
        static bool registered;

        const string LairKey = "pt_rune_lair";
        /// <summary>
        /// Plays the same role for the lair entry as registered does for the tree entry.
        /// </summary>
        static bool lairReady;

        const string MonolithKey = "pt_rune_monolith_area";

        /// <summary>
        /// Internal, unlike the private keys, so it is visible elsewhere in the assembly.
        /// </summary>
        internal const string StartKey = "pt_munin_start";
        /// <summary>
        /// True while an Arrive coroutine is pending, so repeated spawn events cannot start a
        /// second one.
        /// </summary>
        static bool startArmed;
        static Player armedFor;

        internal const string UnidentifiedKey = "pt_unidentified";

        static string Body()
        {
            // Falls back to "P" when ToggleKey is null. The text is built only when the entry is
            // first added, so rebinding the key later does not change the stored text.
            string key = Plugin.ToggleKey != null ? Plugin.ToggleKey.Value.ToString() : "P";
            return string.Format(L.Id("ui.hugin.you-have-grown-v2",
                "You have grown, and I came to tell you what to do about it. Every level grants a point - open the tree with {0}. Click the nodes you mean to reach, then press Apply: nothing is spent until you do. Some notables are masteries: take one, and one more point buys one of its options. Change your mind entirely and coins will buy the points back."), key);
        }

        static void Register()
        {
            if (registered) return;
            Tutorial tut = Tutorial.instance;
            // Returns without setting registered, so the next level-up tries again once the
            // tutorial system exists.
            if (tut == null || tut.m_texts == null) return;
            // Skips adding when an entry with this name is already in the list, so the list never
            // holds two copies.
            if (!tut.m_texts.Exists(x => x.m_name == Key))
                tut.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = Key,
                    m_topic = L.Id("ui.hugin.the-passive-tree", "The Passive Tree"),
                    m_label = L.Id("ui.hugin.the-tree", "The Tree"),
                    m_text = Body()
                });
            registered = true;
        }

        // The lesson shown the first time the player meets a rune lair.
        static string LairBody()
        {
            return L.Id("ui.hugin.rune-lair-tip",
                "Rune defenders keep these lairs at every hour. Their trial brings creatures without end for two minutes, and the last of them must fall. To call them, lay trophies on the altar within - ten for every one of you who will stand in the circle. After victory or defeat, the lair needs one full day to recover. Stand the trial and the tree grants a point to each who fought.");
        }

        static void RegisterLair()
        {
            if (lairReady) return;
            Tutorial tut = Tutorial.instance;
            if (tut == null || tut.m_texts == null) return;
            if (!tut.m_texts.Exists(x => x.m_name == LairKey))
                tut.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = LairKey,
                    m_topic = L.Id("ui.hugin.rune-lairs", "Rune Lairs"),
                    m_label = L.Id("ui.hugin.the-lair", "The Lair"),
                    m_text = LairBody()
                });
            lairReady = true;
        }

        public static void OnRuneLair(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            RegisterLair();
            // Still false only when the tutorial system was missing; the hint is skipped and the
            // next lair visit retries.
            if (!lairReady) return;
            p.ShowTutorial(LairKey);
        }

        // Entering a rune monolith area for the first time points the player at
        // it: ancient power to drain, and the map marker.
        public static void OnMonolithArea(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            // Checked before the list is touched, so after the first showing this method does
            // nothing.
            if (p.HaveSeenTutorial(MonolithKey)) return;
            Tutorial tut = Tutorial.instance;
            if (tut == null || tut.m_texts == null) return;
            if (!tut.m_texts.Exists(x => x.m_name == MonolithKey))
                tut.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = MonolithKey,
                    m_topic = L.Id("ui.hugin.monolith-topic", "Rune Monoliths"),
                    m_label = L.Id("ui.hugin.monolith-label", "Runic Power"),
                    m_text = L.Id("ui.hugin.monolith-tip",
                        "Ancient power lingers here. Rune monoliths are hidden across this world: find and drain them to gain points for your passive tree and grow stronger. The blue area on your map marks the search. It narrows as you search within it, until you find the stone.")
                });
            p.ShowTutorial(MonolithKey);
        }

        /// <summary>
        /// Returns false when the tutorial system is unavailable, and callers then skip
        /// ShowTutorial. Returns true once the entry is known to be present.
        /// </summary>
        static bool RegisterStart()
        {
            Tutorial tut = Tutorial.instance;
            if (tut == null || tut.m_texts == null) return false;
            if (!tut.m_texts.Exists(x => x.m_name == StartKey))
                tut.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = StartKey,
                    m_isMunin = true,
                    m_topic = L.Id("ui.munin.start-topic", "Your Path"),
                    m_label = L.Id("ui.munin.start-label", "The Path and the Halls"),
                    m_text = L.Id("ui.munin.start-tip",
                        "By the starting stones stands the Oath Witness: give him your oath to choose your path in the passive tree. Later the Halls of Oaths await you - there you choose the ascendancy class of your character, and victories in them grant ascendancy points. The first Halls are already marked on your map, and the Elder's vegvisir will show you the way to the Halls of his land.")
                });
            return true;
        }

        // Shown once per player, after the arrival has settled.
        public static void OnSpawned(Player p)
        {
            // Bails out for remote players, while a wait is already armed, or once the hint has
            // been seen.
            if (p == null || p != Player.m_localPlayer || (startArmed && armedFor != null) || p.HaveSeenTutorial(StartKey)) return;
            startArmed = true;
            armedFor = p;
            p.StartCoroutine(Arrive(p));
        }

        static System.Collections.IEnumerator Arrive(Player p)
        {
            float t0 = Time.time;
            // Polls every 0.5 s while the intro, a cutscene, a teleport or a Valkyrie is active,
            // or the player is off the ground. The wait is capped at 120 s of Time.time: if a
            // condition still holds at 121 s, the loop ends anyway.
            while (p != null && (p.InIntro() || p.InCutscene() || p.IsTeleporting() || Valkyrie.m_instance != null || !p.IsOnGround()) && Time.time - t0 < 120f)
                yield return new WaitForSeconds(0.5f);
            // A fixed 4 s pause after everything settles, so the hint does not appear at the
            // instant of landing.
            yield return new WaitForSeconds(4f);
            // Cleared before the final checks, so a death or a missing tutorial system lets a
            // later spawn arm the wait again.
            startArmed = false;
            // Re-checks the player, because it may have been destroyed or replaced during the
            // waits.
            if (p == null || p != Player.m_localPlayer || p.IsDead() || !RegisterStart()) yield break;
            p.ShowTutorial(StartKey);
        }

        // The unidentified-items teacher: the first time the player is carrying an
        // unidentified item we explain the rune that reveals it and how to use it.
        static bool RegisterUnidentified()
        {
            Tutorial tut = Tutorial.instance;
            if (tut == null || tut.m_texts == null) return false;
            if (!tut.m_texts.Exists(x => x.m_name == UnidentifiedKey))
                tut.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = UnidentifiedKey,
                    m_topic = L.Id("ui.hugin.unidentified-topic", "Unidentified Items"),
                    m_label = L.Id("ui.hugin.unidentified-label", "Identify"),
                    m_text = L.Id("ui.hugin.unidentified-tip", "Some treasures hide what they are. An unidentified item shows its properties only once it is identified, and until then it cannot be used. A Rune of Insight reveals it: carve one at the Rune Carver Table from a blank runestone and azurite dust, or find one as loot. Right-click the rune in your bag, then left-click the item.")
                });
            return true;
        }

        public static void OnInventoryChanged(Inventory inv)
        {
            Player p = Player.m_localPlayer;
            // Ignores every inventory except the local player's own, such as containers. The seen
            // check comes first, so the scan stops happening once the hint has shown.
            if (p == null || inv == null || p.GetInventory() != inv || p.HaveSeenTutorial(UnidentifiedKey)) return;
            bool any = false;
            // Stops at the first unidentified item. An empty inventory leaves any false and shows
            // nothing.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (Identify.Unidentified(it)) { any = true; break; }
            if (!any || !RegisterUnidentified()) return;
            p.ShowTutorial(UnidentifiedKey);
        }

        public static void OnLevelUp(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            Register();
            // False only when the tutorial system was not ready; the next level-up retries.
            if (!registered) return;
            p.ShowTutorial(Key);
        }

        // Fires when the player is spawned into the game.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Spawned
        {
            static void Postfix(Player __instance)
            {
                // Runs after the game's own OnSpawned, and a failure here is reported rather than
                // thrown.
                try { Hugin.OnSpawned(__instance); }
                catch (System.Exception e) { Guard.Report("munin start", e); }
            }
        }

        // Hugin's lesson about unidentified items, the first time one is in the
        // player's inventory; checked whenever the inventory changes.
        [HarmonyPatch(typeof(Inventory), "Changed")]
        static class InventoryChanged
        {
            static void Postfix(Inventory __instance)
            {
                // Inventory.Changed fires for every inventory, so OnInventoryChanged does the
                // filtering.
                try { Hugin.OnInventoryChanged(__instance); }
                catch (System.Exception e) { Guard.Report("hugin unidentified", e); }
            }
        }
    }
}
