/*
 * Adds three tutorial texts (the tree, rune lairs, rune monoliths) to the game's tutorial list and
 * shows each to the local player when its event is reported. Texts are added on first use rather
 * than at load, and the tree and lair entries set a flag once added so later calls skip the
 * lookup. Calls for any player other than the local one do nothing.
 */
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;

namespace PassiveTree
{
    public static class Hugin
    {
        const string Key = "pt_tree";
        /// <summary>
        /// Stays false until Register finds a tutorial instance with a text list, so a level up
        /// before then shows nothing and the next one tries again.
        /// </summary>
        static bool registered;

        static string Body()
        {
            // Falls back to "P" when the toggle key setting is null. The text is built once, at
            // registration, so a later change of the key leaves the stored text as it was.
            string key = Plugin.ToggleKey != null ? Plugin.ToggleKey.Value.ToString() : "P";
            return string.Format(L.Id("ui.hugin.you-have-grown-v2",
                "You have grown, and I came to tell you what to do about it. Every level grants a point - open the tree with {0}. Click the nodes you mean to reach, then press Apply: nothing is spent until you do. Some notables are masteries: take one, and one more point buys one of its options. Change your mind entirely and coins will buy the points back."),
                key);
        }

        static void Register()
        {
            if (registered) return;
            var tut = Tutorial.instance;
            if ((Object)tut == (Object)null || tut.m_texts == null) return;
            // The name check keeps a second entry with the same key out of the list if one is
            // already there.
            if (!tut.m_texts.Exists(x => x.m_name == Key))
            {
                tut.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name  = Key,
                    m_topic = L.Id("ui.hugin.the-passive-tree", "The Passive Tree"),
                    m_label = L.Id("ui.hugin.the-tree", "The Tree"),
                    m_text  = Body(),
                });
            }
            registered = true;
        }

        const string LairKey = "pt_rune_lair";
        static bool lairReady;

        static string LairBody()
        {
            return L.Id("ui.hugin.rune-lair-tip",
                "Rune defenders keep these lairs at every hour. Their trial brings creatures without end for two minutes, and the last of them must fall. To call them, lay trophies on the altar within - ten for every one of you who will stand in the circle. After victory or defeat, the lair needs one full day to recover. Stand the trial and the tree grants a point to each who fought.");
        }

        static void RegisterLair()
        {
            if (lairReady) return;
            var tut = Tutorial.instance;
            if ((Object)tut == (Object)null || tut.m_texts == null) return;
            if (!tut.m_texts.Exists(x => x.m_name == LairKey))
            {
                tut.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = LairKey,
                    m_topic = L.Id("ui.hugin.rune-lairs", "Rune Lairs"),
                    m_label = L.Id("ui.hugin.the-lair", "The Lair"),
                    m_text = LairBody(),
                });
            }
            lairReady = true;
        }

        public static void OnRuneLair(Player p)
        {
            if ((Object)p == (Object)null || (Object)p != (Object)Player.m_localPlayer) return;
            RegisterLair();
            // RegisterLair may have returned before the tutorial was ready; nothing is shown then,
            // and the next call retries.
            if (!lairReady) return;
            p.ShowTutorial(LairKey, false);
        }

        const string MonolithKey = "pt_rune_monolith_area";

        public static void OnMonolithArea(Player p)
        {
            // This one keeps no flag: once the player has seen it, it returns before touching the
            // list, and until then only the Exists check below prevents duplicates.
            if ((Object)p == (Object)null || (Object)p != (Object)Player.m_localPlayer || p.HaveSeenTutorial(MonolithKey)) return;
            var tut = Tutorial.instance;
            if ((Object)tut == (Object)null || tut.m_texts == null) return;
            if (!tut.m_texts.Exists(x => x.m_name == MonolithKey))
                tut.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = MonolithKey,
                    m_topic = L.Id("ui.hugin.monolith-topic", "Rune Monoliths"),
                    m_label = L.Id("ui.hugin.monolith-label", "Runic Power"),
                    m_text = L.Id("ui.hugin.monolith-tip", "Ancient power lingers here. Rune monoliths are hidden across this world: find and drain them to gain points for your passive tree and grow stronger. The blue area on your map marks the search. It narrows as you search within it, until you find the stone."),
                });
            p.ShowTutorial(MonolithKey, false);
        }

        public static void OnLevelUp(Player p)
        {
            if ((Object)p == (Object)null || (Object)p != (Object)Player.m_localPlayer) return;
            Register();
            // Same guard as the lair: no tree text is shown until registration has succeeded.
            if (!registered) return;
            p.ShowTutorial(Key, false);
        }
    }
}
