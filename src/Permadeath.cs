/*
 * Makes each death of the local player end in one of three ways, a Halls death, a forgiven death
 * or a permadeath, all worked out locally. The OnDeath prefix calls Decide, which sets the shared
 * Dying flag. While that flag is up, the CreateTombStone prefix destroys the items in place of a
 * tombstone, and the OnDeath postfix wipes the skill trees and then clears the flag. InHalls is
 * raised for the length of OnDeath, and while it is up the death-penalty world keys read as off.
 * Two timers are stored as strings in the player's customData: a mercy countdown that advances in
 * Player.Update, and a ready time for the one-shot guard that the ApplyDamage prefix checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    // Пермасмерть. Оффлайн: никаких RPC, всё локально.
    //
    // 1. Все вещи уничтожаются — без могилы.
    // 2. Боевое дерево сбрасывается до 1 уровня / 0 опыта / без узлов / без бонусных очков.
    // 3. Ремесленное дерево — то же самое.
    // 4. У существ не бывает модификаторов Блинк и Отражение.
    // 5. Страховка от случайной смерти: удар больше доли максимального здоровья, который убил
    //    бы, вместо этого оставляет единицу — и работает не чаще раза в заданное время.
    // 6. Право на ошибку: смерть, пока право есть, прощается; право возвращается через
    //    заданное число часов игры.
    public static class Permadeath
    {
        /// <summary>
        /// The properties below read these toggles only through Rule. Any rule is therefore off
        /// while Enabled is off or not yet bound, even if its own entry is true.
        /// </summary>
        public static ConfigEntry<bool> Enabled, WipeItems, WipeCombat, WipeCraft,
            NoBlinkMirror, OneShotGuard, SecondChance;

        // Оба значения хранятся в customData игрока.
        private const string MercyKey = "pov.perma.mercy"; // оставшиеся секунды до возврата права
        private const string GuardKey = "pov.perma.guard"; // время ZNet, до которого страховка спит

        /// <summary>
        /// True only from the moment Decide picks a permadeath until the OnDeath postfix clears it.
        /// The tombstone replacement and the tree wipe both check it.
        /// </summary>
        internal static bool Dying;
        /// <summary>
        /// Set in the OnDeath prefix for the local player and cleared by the Finalizer, even when
        /// OnDeath throws. HallsRules reads it while the death is being handled.
        /// </summary>
        internal static bool InHalls;
        /// <summary>
        /// Rises by one each time the one-shot guard turns a killing hit into a survival.
        /// </summary>
        internal static int Saved;
        /// <summary>
        /// After Decide this holds "halls", "forgiven" or "permadeath". It stays empty until the
        /// first decided death.
        /// </summary>
        internal static string LastDeath = "";

        public static bool On => Enabled is not null && Enabled.Value;
        /// <summary>
        /// A rule counts as on only when the master switch and its own entry are both bound and
        /// true.
        /// </summary>
        private static bool Rule(ConfigEntry<bool> e) => On && e is not null && e.Value;
        public static bool Items => Rule(WipeItems);
        public static bool Combat => Rule(WipeCombat);
        public static bool Craft => Rule(WipeCraft);
        public static bool QuietCreatures => Rule(NoBlinkMirror);
        public static bool Guard => Rule(OneShotGuard);
        public static bool Mercy => Rule(SecondChance);

        /// <summary>
        /// True only while the local player's Halls death is in OnDeath and the mode is on.
        /// </summary>
        internal static bool Unpunished => InHalls && On;

        /// <summary>
        /// Every toggle defaults to off, and its description joins the English and Russian text
        /// with a newline.
        /// </summary>
        private static ConfigEntry<bool> B(ConfigFile config, string section, string key,
            string en, string ru) => RuntimeSettings.Bind(config, section, key, false,
                new ConfigDescription($"{en}\n{ru}"));

        public static void Bind(ConfigFile config, string section)
        {
            Enabled = B(config, section, "Permadeath mode",
                "Permadeath mode: off by default. When on, the permadeath rules below apply to every death in this world.",
                "Режим пермасмерти: по умолчанию выключен. Включён - правила пермасмерти ниже действуют на каждую смерть в этом мире.");
            WipeItems = B(config, section, "Permadeath: destroy all items",
                "Permadeath: every item is destroyed on death - no tombstone.",
                "Пермасмерть: все предметы уничтожаются при смерти - без могилы.");
            WipeCombat = B(config, section, "Permadeath: reset the combat tree",
                "Permadeath: the combat tree starts over on death - level 1, no experience, no nodes, no bonus points.",
                "Пермасмерть: боевое дерево начинается заново при смерти - уровень 1, без опыта, узлов и бонусных очков.");
            WipeCraft = B(config, section, "Permadeath: reset the craft tree",
                "Permadeath: the craft tree starts over on death.",
                "Пермасмерть: ремесленное дерево начинается заново при смерти.");
            NoBlinkMirror = B(config, section, "Permadeath: no Blink and Mirror creatures",
                "Permadeath: creatures never carry the Blink and Mirror (reflect) modifiers.",
                "Пермасмерть: у существ не бывает модификаторов Блинк и Отражение.");
            OneShotGuard = B(config, section, "Permadeath: one-shot guard",
                "Permadeath: a single hit for more than 95% of maximum health that would kill you leaves you at 1 health, once per 30 minutes.",
                "Пермасмерть: один удар больше чем на 95% запаса здоровья, который убил бы, оставляет 1 здоровья - раз в 30 минут.");
            SecondChance = B(config, section, "Permadeath: right to a mistake",
                "Permadeath: a death while you hold the right is an ordinary death; the right comes back after 2 hours of play.",
                "Пермасмерть: смерть, пока у вас есть право на ошибку, - обычная смерть; право возвращается через 2 часа игры.");
        }

        // ----- право на ошибку ---------------------------------------------------------

        // Сколько секунд игры осталось до возврата права. Ноль — право есть.
        public static float MercyLeft(Player p)
        {
            // A missing, unparseable or negative value gives 0, so each of these means the right
            // is held. For example, "7200" gives 7200 and "-3" gives 0.
            if (p?.m_customData is null) return 0f;
            return p.m_customData.TryGetValue(MercyKey, out var v)
                && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                    ? Mathf.Max(0f, s) : 0f;
        }

        private static void SetMercy(Player p, float seconds)
        {
            if (p == null) return;
            p.m_customData ??= new Dictionary<string, string>();
            // A non-positive value removes the key, so an absent key means the right is held. The
            // "0.#" format keeps one decimal, so 7199.96 is stored as "7200".
            if (seconds <= 0f) p.m_customData.Remove(MercyKey);
            else p.m_customData[MercyKey] =
                seconds.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // Когда страховка снова готова — время ZNet.
        public static double GuardReadyAt(Player p)
        {
            // A missing or unparseable value gives 0, so the guard counts as ready at any ZNet
            // time of zero or more.
            if (p?.m_customData is null) return 0;
            return p.m_customData.TryGetValue(GuardKey, out var v)
                && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                    ? s : 0;
        }

        internal static void Decide(Player p)
        {
            // Cleared first so that a value left from an earlier death cannot carry into this one.
            Dying = false;
            if (!On || p == null) return;
            // Смерть в Залах решает их собственное правило, а не пермасмерть.
            if (Encounters.HallMaps.HallMapRunDeath.Spared(p)) { LastDeath = "halls"; return; }
            // Using the right starts the countdown at mercy-hours times 3600, but never below 60
            // seconds. For example, 2 hours gives 7200 seconds and 0 hours gives 60.
            if (Mercy && MercyLeft(p) <= 0f)
            {
                SetMercy(p, Mathf.Max(60f, Tunables.Of("permadeath.mercy-hours") * 3600f));
                LastDeath = "forgiven";
                p.Message(MessageHud.MessageType.Center,
                    L.Id("ui.permadeath.forgiven", "Right to a mistake: this death is forgiven"));
                return;
            }
            // Only this path sets Dying. The Halls and forgiven paths leave it false, so items and
            // trees stay as they are.
            Dying = true;
            LastDeath = "permadeath";
            p.Message(MessageHud.MessageType.Center, L.Id("ui.permadeath.died", "Permadeath"));
        }

        // Все вещи — в ничто. Могилу гасит Prefix на CreateTombStone.
        internal static void DestroyItems(Player p)
        {
            // Equipped items are unequipped first, then the whole inventory is emptied. An error
            // is reported and swallowed so the rest of the death still runs.
            try { p.UnequipAllItems(); p.GetInventory()?.RemoveAll(); }
            catch (Exception e) { PassiveTree.Guard.Report("пермасмерть: предметы", e); }
        }

        internal static void Wipe(Player p)
        {
            try
            {
                Progress progress = Progress.Current;
                // Does nothing unless at least one tree rule is on. The two flags are passed
                // through, so each tree is wiped on its own switch.
                if (progress != null && (Combat || Craft))
                    progress.PermadeathWipe(Combat, Craft);
            }
            catch (Exception e) { PassiveTree.Guard.Report("пермасмерть: сброс деревьев", e); }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Death
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance)
            {
                // Computed before Decide, so the world-key override is in place for the whole of
                // OnDeath.
                InHalls = __instance == Player.m_localPlayer
                    && Encounters.HallMaps.HallMapRunDeath.Spared(__instance);
                if (__instance == Player.m_localPlayer)
                {
                    Decide(__instance);
                    return;
                }
                // For any other player the flag is cleared, so only the local player's death can
                // destroy items or wipe trees.
                Dying = false;
            }

            private static void Postfix(Player __instance)
            {
                if (!Dying || __instance != Player.m_localPlayer) return;
                // The finally block lowers the flag even if the wipe throws, so the next tombstone
                // or death is not treated as a permadeath.
                try { Wipe(__instance); }
                finally { Dying = false; }
            }

            private static void Finalizer() { InHalls = false; }
        }

        // В Залах ключи мира, наказывающие за смерть, не действуют.
        [HarmonyPatch(typeof(ZoneSystem), "GetGlobalKey", new[] { typeof(GlobalKeys) })]
        private static class HallsRules
        {
            private static void Postfix(GlobalKeys key, ref bool __result)
            {
                // Only ever turns true into false, and only for the three death-penalty keys while
                // a Halls death is being handled.
                if (__result && InHalls
                    && (key == GlobalKeys.DeathDeleteItems || key == GlobalKeys.DeathDeleteUnequipped
                        || key == GlobalKeys.DeathSkillsReset))
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static class NoTombstone
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Player __instance)
            {
                // Returning false skips the original, so no tombstone is made. In every other case
                // the normal tombstone is created.
                if (!Dying || !Items || __instance != Player.m_localPlayer) return true;
                DestroyItems(__instance);
                return false;
            }
        }

        // Отсчёт до возврата права идёт только пока игрок жив; сохраняется раз в 5 секунд.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class MercyClock
        {
            /// <summary>
            /// The Time.time of the last write. Between writes the stored value goes stale by up to
            /// about five seconds.
            /// </summary>
            private static float saved;

            // Seconds counted down since the last write and not yet stored.
            private static float pending;

            private static void Postfix(Player __instance)
            {
                // The countdown pauses while the player is dead and whenever the
                // right-to-a-mistake rule is off.
                if (__instance != Player.m_localPlayer || !Mercy || __instance.IsDead()) return;
                float left = MercyLeft(__instance);
                if (left <= 0f) return;
                // The true time left is the stored value minus the time pending since the last
                // write. For example, stored 7200 and pending 5.1 give 7194.9 once five seconds
                // have passed; that value is written and pending is reset.
                pending += Time.deltaTime;
                left -= pending;
                if (left <= 0f || Time.time - saved > 5f)
                {
                    saved = Time.time;
                    pending = 0f;
                    SetMercy(__instance, left);
                    // The message shows once. After this write the key is gone, MercyLeft returns
                    // 0 and the early return above stops the clock.
                    if (left <= 0f)
                        __instance.Message(MessageHud.MessageType.Center,
                            L.Id("ui.permadeath.mercy-back", "Right to a mistake is back"));
                }
            }
        }

        // Смертельный удар больше доли максимального здоровья оставляет единицу; потом страховка спит.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class OneShot
        {
            /// <summary>
            /// Runs after the other prefixes, so it sees the hit as they have changed it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!Guard || hit is null || __instance != Player.m_localPlayer) return;
                var p = (Player)__instance;
                if (p.IsDead() || ZNet.instance == null) return;
                float damage = hit.GetTotalDamage();
                float health = p.GetHealth();
                float max = p.GetMaxHealth();
                // Fires only when the hit would kill (damage is at least current health) and is
                // larger than the share of maximum health. With max 100, share 0.95 and health
                // 100, a hit of 120 fires the guard. With health 80, a hit of 90 does not, since
                // 90 is not above 95.
                if (damage < health || damage <= max * Mathf.Clamp01(Tunables.Of("permadeath.oneshot-share"))) return;
                double now = ZNet.instance.GetTimeSeconds();
                if (now < GuardReadyAt(p)) return;
                // The whole hit is scaled by keep/damage. With health 100 and damage 120 the
                // factor is 99/120 = 0.825, which leaves a hit of 99 and 1 health.
                float keep = Mathf.Max(0f, health - 1f);
                hit.m_damage.Modify(damage > 0f ? keep / damage : 0f);
                p.m_customData ??= new Dictionary<string, string>();
                // The cooldown is at least one second and is stored as whole seconds of ZNet time.
                p.m_customData[GuardKey] = (now + Mathf.Max(1f, Tunables.Of("permadeath.oneshot-cooldown")))
                    .ToString("0", CultureInfo.InvariantCulture);
                Saved++;
                p.Message(MessageHud.MessageType.Center,
                    L.Id("ui.permadeath.guard", "One-shot guard: you survive at 1 health"));
            }
        }
    }
}
