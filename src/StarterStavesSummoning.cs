/*
 * Lists the mod's own summoning staves as Call entries: the staff item id, the creature it raises
 * with its name and fists item, base health and damage, and the materials for crafting and
 * upgrades. SheetOf in the vanilla-staff code finds an entry through CallOf and builds the tooltip
 * minion from it. It scales Health by staff quality and stage, and sums Blunt and Slash into base
 * damage.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class StarterStaves
    {
        /// <summary>
        /// Health is the quality-1 value before the stage factor, so at quality 2 the first entry
        /// gets 6000 × (1 + ThrallQualityStep). Its damage base is 30 + 20 = 50.
        /// </summary>
        internal static readonly Call[] Calls =
        {
            new Call { Id = BoneCall, Name = "Посох костяников", About = "Костяники - падальщики и стражи темницы, о двух видах и трёх жизнях. Призывает костеника: атакует, разрывает туши, под бурей даёт дуба, грабит мусор и металл. Вид и здоровье - от места находки. Не уходит и обороняет, пока горит кость. Классический пинок из-за спины не взводит автатаку.", Thrall = BoneThrall, ThrallName = "Костяник", Fists = "PT_FistBone", Scale = 1f, Health = 6000, Blunt = 30, Slash = 20, Bench = 1, Life = -1f, Stamina = 12f, Mats = new[] { "BoneFragments", "Wood", "TrophySkeleton", "Crystal" }, Amounts = new[] { 10, 13, 16, 4 }, Upgrades = new[] { 5, 5, 5, 4 } },
            new Call { Id = GraveCall, Name = "Посох могилы", About = "Могильник земляной и гремучий (Blame Base) - ходячая форма из комода со дна, хвост хрящей за ним: разрывает туши земляные и болотные, дрожит в бурю, копит урон. Вид и здоровье - от места находки. Без формы у залы фойе трогает только цедящих.", Thrall = GraveThrall, ThrallName = "Могильник", Fists = "PT_FistGrave", Scale = 1f, Health = 4000, Blunt = 25, Slash = 25, Bench = 4, Life = 600f, Stamina = 12f, Mats = new[] { "Resin", "Wood", "TrophySkeleton", "Ruby" }, Amounts = new[] { 11, 6, 22, 9 }, Upgrades = new[] { 5, 1, 10, 5 } },
            new Call { Id = FrostboneCall, Name = "Посох костей стужи", About = "Кость мороза: воров и скелетов быстрее, и дыхание стужи мрачнее. Призывает мороз умер, кость Вары, стрелу, дыхание и мрак.\nВо второй ступени кости сильнее в полтора, и уйдя недалеко, мёртвый выпускает омут (Frostbone 1.1.1).\nОборотня не сломать, и ветки дробь лапы: это про кость Камнедера.", Model = "frostbonecall", Thrall = "PT_FrostboneThrall", ThrallName = "Стужник", Fists = "PT_FistFrostbone", Scale = 1.2f, Health = 90000, Blunt = 40, Slash = 30, Stage = EnemyDifficulty.Stage.Ashlands, Bench = 7, Life = -1f, Stamina = 12f, Mats = new[] { "BoneFragments", "CopperOre", "FreezeGland", "DragonTear", "SeekerClaw" }, Amounts = new[] { 9, 12, 18, 3, 3 }, Upgrades = new[] { 5, 5, 5, 2, 3 } },
            new Call { Id = WarboneCall, Name = "Посох костей битвы", About = "Кость битв верховой: старый боец, с ним окружение бегает быстрее, и чужие мертвецы слушают мёртвого. Зовёт ревосов мёртвая и князя Дворфа пробуждённый, щит, пытки и клювы.\nВо второй ступени кости сильнее в полтора, и мёртвый вынимает мёртвецов из земли под собой (Warbone 1.0.1).\nОборотня не вычерпнуть, и ветки пилы его дерева: это про кость Камнедера.", Model = "warbonecall", Thrall = "PT_WarboneThrall", ThrallName = "Рефлексус", Fists = "PT_FistWarbone", Scale = 1.6f, Health = 90000, Blunt = 40, Slash = 30, Stage = EnemyDifficulty.Stage.Ashlands, Bench = 7, Life = -1f, Stamina = 12f, Mats = new[] { "BoneFragments", "Stone", "TrophyKing", "DragonTear", "Needle" }, Amounts = new[] { 9, 12, 3, 3, 5 }, Upgrades = new[] { 5, 5, 2, 3, 4 } },
        };

        internal sealed partial class Call
        {
            /// <summary>
            /// Id is matched against the staff item's prefab name, and Thrall and ThrallName name
            /// the creature it raises.
            /// </summary>
            public string Id, Name, About;
            public string Thrall, ThrallName, Fists;
            public string Weapon, Shield;
            /// <summary>
            /// Blunt and Slash only enter the tooltip as their sum, never separately.
            /// </summary>
            public float Health, Blunt, Slash;
            /// <summary>
            /// Amounts and Upgrades line up with Mats by index, and every entry keeps all three the
            /// same length: four items for the first two staves, five for the last two.
            /// </summary>
            public int[] Amounts, Upgrades;
        }
    }
}
