/*
 * Defines the data for the starter staves and the routine that turns a vanilla staff prefab into a
 * new one. Three kindling arrays are read side by side, and a table of rungs gives each new staff
 * its id, shown name, text, source staves, damage, spawn values, costs, bench and recipe; in every
 * rung, Mats, Amounts and Upgrades have the same length, three or four entries. Clone copies a
 * source prefab under the inactive shelf, detaches its item data from the source, and then writes
 * the staff's own name, skill, durability, weight, quality and primary attack while clearing what
 * the source brought along.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class StarterStaves
    {
        /// <summary>
        /// The three kindling arrays are matched by index, so Wood goes with 10 and 5, Resin with 4
        /// and 2, and Coal with 2 and 1; adding, removing or reordering an entry in one array means
        /// doing the same in the other two.
        /// </summary>
        public static readonly string[] KindlingMats = { "Wood", "Resin", "Coal" };
        /// <summary>
        /// Index i of this array belongs to KindlingMats[i]; its length must stay equal to
        /// KindlingMats.
        /// </summary>
        public static readonly int[] KindlingAmounts = { 10, 4, 2 };
        /// <summary>
        /// Index i of this array also belongs to KindlingMats[i], next to the matching
        /// KindlingAmounts entry; keep all three arrays the same length.
        /// </summary>
        public static readonly int[] KindlingUpgrades = { 5, 2, 1 };

        // Рецепты и посохи регистрируются после ванильных; ступени (rungs) ниже
        static readonly Rung[] rungs =
        {
            new Rung { Id = "PT_StaffFrost", Name = "Посох инея", About = "Выстреливает сгусток инея: взрыв при попадании, иней под ногами и на лету ещё у жертвы.\nРуна расходится веером и служит чаще; каждый выстрел быстрее. Руны, луки, боевой снаряд, протаскивающий и сквозной кирпичи.",
                From = new[] { "StaffIceshards", "StaffFireball" }, Blunt = 6, Element = 8, PerLevel = 0, Spawn = 60, SpawnHealth = 4000, Divisor = 5f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                SpawnAs = "PT_FrostBoneCall", Volley = 24,
                Mats = new[] { "TrophyFrostTroll", "Thistle", "Ruby", "FineWood" }, Amounts = new[] { 5, 24, 12, 11 }, Upgrades = new[] { 5, 10, 5, 5 } },
            new Rung { Id = "PT_StaffDirt", Name = "Посох земли", About = "Взрывается коричневым сгустком, от которого немец сворачивается калачиком.",
                From = new[] { "StaffClub", "StaffFireball" }, Blunt = 30, Element = 6, PerLevel = 3, Spawn = 1000, SpawnHealth = 12000, Divisor = 8f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                SpawnAs = "PT_DirtyBoneCall", Volley = 24,
                Mats = new[] { "TrophyHare", "Copper", "Wood", "BoneFragments" }, Amounts = new[] { 4, 6, 17, 24 }, Upgrades = new[] { 5, 5, 5, 10 } },
            new Rung { Id = "PT_StaffStone", Name = "Посох камнеяда", About = "Бьёт камнеядом - зверем из бомбарды. Камнеяд быстрый и разбивает дома; рой падает там, куда упали взрыв и собака.\nРуна быстрее и выстреливает в полёте ещё одну. Руны, выстрел не умножаются, боевой снаряд домов не ломает.",
                From = new[] { "StaffClub", "StaffFireball" }, Blunt = 20, Element = 0, PerLevel = 0, Spawn = 600, SpawnHealth = 10000, Divisor = 6f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                SpawnAs = "PT_SurtlingBoneCall", SpawnScale = 1.5f, Volley = 6,
                Mats = new[] { "TrophyDeer", "Iron", "LoxPelt", "AncientBark" }, Amounts = new[] { 4, 8, 10, 24 }, Upgrades = new[] { 5, 10, 10, 5 } },
            new Rung { Id = "PT_StaffHorn", Name = "Посох рога", About = "Стреляет двойным копью: даёт отскок \"блока щита\". Две цепочки веток рогов и копий; выстрел и урон делятся, присяга копиям не идёт.\nВо второй ступени выстреливает втрое сильнее.",
                From = new[] { "StaffSpear", "StaffAxe" }, Blunt = 30, Element = 0, PerLevel = 0, Divisor = 5f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                Mats = new[] { "AttBoarBrokenBoarTusk2", "Resin", "Feathers", "LinenThread" }, Amounts = new[] { 1, 8, 10, 10 }, Upgrades = new[] { 5, 5, 5, 5 } },
            new Rung { Id = "PT_StaffZap", Name = "Посох жжения", About = "Разрывает кишки на куски: шлейф молний за жертвой под волосок от игрока, жертва пищит.\nРуна стреляет чаще и достаёт на чуть большем расстоянии; урон копится по жертве и пищит. Руны, луки, боевой снаряд, шлейф в кирпичух.",
                From = new[] { "StaffLightning", "StaffFireball" }, Blunt = 0, Element = 12, PerLevel = 4, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                Mats = new[] { "TrophySGolem", "Ruby", "Needle", "DeerStew" }, Amounts = new[] { 2, 20, 6, 10 }, Upgrades = new[] { 5, 10, 5, 5 } },
            new Rung { Id = "PT_StaffLob", Name = "Посох оттяга", About = "Бьёт камнеядом - зверем из бомбарды. Камнеяд быстрее и разбивает дома; рой падает там, куда упали взрыв и собака.\nРуна быстрее и выстреливает в полёте ещё двух. Руны, выстрел не умножаются, боевой снаряд домов не ломает.",
                From = new[] { "StaffClub", "StaffFireball" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 500, SpawnHealth = 12000, Divisor = 6f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                SpawnAs = "PT_OranceBoneCall", SpawnScale = 1.5f, Volley = 6,
                Mats = new[] { "TrophyDeer", "Iron", "LoxPelt", "AncientBark" }, Amounts = new[] { 4, 8, 10, 24 }, Upgrades = new[] { 5, 10, 10, 5 } },
            new Rung { Id = "PT_StaffMorgen", Name = "Посох утра", About = "Жарит словно симуран, идиотской осанкой - идиот выносит игрока из боя, он даёт дуба.\nВыстрел и урон делятся; руны выносят игрока из зоны больнее, чем его, и идиот ещё прослушивается на расстоянии. Руны, луки, боевой снаряд.",
                From = new[] { "StaffFireball" }, Blunt = 20, Element = 4, PerLevel = 2, Spawn = 2000, SpawnHealth = 20000, SpawnScale = 1.5f, Volley = 24, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                Mats = new[] { "TrophyDragonQueen", "Flametal", "TurnipStew", "Needle" }, Amounts = new[] { 1, 20, 10, 30 }, Upgrades = new[] { 5, 10, 10, 10 } },

            new Rung { Id = "PT_StaffBreast", Name = "Посох груди", About = "Металл насыщения - резак для тянущего мяса; луна держит снаряды круглыми. Стреляет залпом в восемь выстрелов.\nВо второй ступени резак и луна сильнее; урон делится, выстрел не множится. Тянет руна, боевой снаряд и любая руна веток.",
                From = new[] { "StaffGreydwarf", "StaffIceshards", "StaffFireball" }, Blunt = 30, Element = 8, PerLevel = 0, Spawn = 60, SpawnHealth = 8000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 0f, Bench = 2,
                Mats = new[] { "Velvet", "SilverNecklace", "FreezeGland" }, Amounts = new[] { 20, 1, 10 }, Upgrades = new[] { 6, 1, 5 } },
            new Rung { Id = "PT_StaffWallofPain", Name = "Посох стены боли", About = "Металл насыщения - резак, упавший на ветку; луна держит снаряды круглыми. Стреляет залпом в восемь выстрелов.\nВо второй ступени резак и луна сильнее; урон делится, выстрел не множится. Тянет руна, боевой снаряд и любая руна веток.",
                From = new[] { "PT_StaffTrolley", "StaffFireball" }, Blunt = 30, Element = 8, PerLevel = 0, Spawn = 500, SpawnHealth = 15000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 0f, Bench = 2,
                Mats = new[] { "Velvet", "SilverNecklace", "HareMeat" }, Amounts = new[] { 20, 1, 10 }, Upgrades = new[] { 6, 1, 5 } },
            new Rung { Id = "PT_StaffKarak", Name = "Посох каркаса", About = "Металл насыщения - резак, упавший на ветку; луна держит снаряды круглыми. Стреляет залпом в восемь выстрелов.\nВо второй ступени резак и луна сильнее; урон делится, выстрел не множится. Тянет руна, боевой снаряд и любая руна веток.",
                From = new[] { "StaffFireball", "StaffFlametal" }, Blunt = 30, Element = 0, PerLevel = 40, Spawn = 60, SpawnHealth = 100000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 0f, Bench = 2,
                SpawnAs = "PT_KarakBoneCall", SpawnScale = 1.5f,
                Mats = new[] { "TrophyFenringMale", "SilverNecklace", "Void" }, Amounts = new[] { 2, 1, 2 }, Upgrades = new[] { 6, 1, 1 } },

            new Rung { Id = "PT_StaffEliel", Name = "Посох ангела зари", About = "Оболочка волка - вложить что-то своё, а ландшафт - склонить в свой угол. Лечит всю партию, даёт промыв, и наказывает жминщика.\nВо второй ступени этажный: точка отсчёта - высота призвания игрока. Руны, боевой посох с оболочкой волка, кирпичи.",
                From = new[] { "StaffGreylingStaff", "StaffFireball" }, Blunt = 30, Element = 0, PerLevel = 0, Spawn = 60, SpawnHealth = 8000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 3,
                Mats = new[] { "Thunderstone", "TrophyWraith", "PrickySole" }, Amounts = new[] { 4, 1, 10 }, Upgrades = new[] { 3, 3, 5 } },
            new Rung { Id = "PT_StaffHeart", Name = "Посох сердца", About = "Оболочка волка - вложить что-то своё, а ландшафт - склонить в свой угол. Лечит всю партию, даёт промыв, и наказывает жминщика.\nВо второй ступени этажный: точка отсчёта - высота призвания игрока. Руны, боевой посох с оболочкой волка, кирпичи.",
                From = new[] { "StaffFenring", "StaffFireball" }, Blunt = 30, Element = 0, PerLevel = 0, Spawn = 500, SpawnHealth = 20000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 3,
                Mats = new[] { "Thunderstone", "TrophyWraith2", "PrickySole" }, Amounts = new[] { 4, 1, 20 }, Upgrades = new[] { 3, 3, 10 } },
            new Rung { Id = "PT_StaffEyetail", Name = "Посох глады и жажды", About = "Оболочка волка - вложить что-то своё, а ландшафт - склонить в свой угол. Лечит всю партию, даёт промыв, и наказывает жминщика.\nВо второй ступени этажный: точка отсчёта - высота призвания игрока. Руны, боевой посох с оболочкой волка, кирпичи.",
                From = new[] { "StaffFireball" }, Blunt = 30, Element = 0, PerLevel = 40, Spawn = 2000, SpawnHealth = 100000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 3,
                Mats = new[] { "Thunderstone", "TrophyWraith2", "PrickySole" }, Amounts = new[] { 4, 1, 20 }, Upgrades = new[] { 3, 3, 10 } },

            new Rung { Id = "PT_StaffUnsaflag", Name = "Посох овна", About = "Пуля с огоньком крушит и влетает сквозь щели. Цель-сеятель и брошенное в него могут тронуть соседа по той же преграде - дальнобойный моб хуже боевого снаряда.",
                From = new[] { "StaffFireball" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 30, SpawnHealth = 3000, SpawnAs = "PT_UnsaflagBoneCall", Divisor = 5f, Kind = Element.Fire, Eitr = SparkEitrCost, Stamina = 14f, Bench = 7,
                Mats = new[] { "Bolt", "TrophyBonemass", "NeckTail", "Needle" }, Amounts = new[] { 30, 2, 7, 10 }, Upgrades = new[] { 5, 1, 3, 5 } },

            new Rung { Id = "PT_StaffForestLord", Name = "Посох лесного владыки", About = "Круглый осветитель кладёт новый круглый осветитель под основу снаряда в половину его размаха. Игрок вообще не присутствует при первом: место нового взято из координат попадания. Зигзага нет.",
                From = new[] { "StaffFireball" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 30, SpawnHealth = 3000, SpawnAs = "PT_ForestLordBoneCall", Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 7,
                Mats = new[] { "Bolt", "TrophyNecromancer", "NeckTail", "Needle" }, Amounts = new[] { 30, 8, 7, 10 }, Upgrades = new[] { 5, 1, 3, 5 } },

            new Rung { Id = "PT_StaffCleaver", Name = "Посох рассекателя", About = "Дробящий снаряд с теней хлещет цепью по небу: генератор бежит туда, где полетел предшественник, и его число ростом не меняется. Дальнобойный сеятель посывает ударный снаряд.\nЧетверорукий владыка вносится во вторую ступень только как цель-сеятель.",
                From = new[] { "StaffFireball" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 30, SpawnHealth = 3000, SpawnAs = "PT_CleaverBoneCall", Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 7,
                Mats = new[] { "Bolt", "TrophyFader", "NeckTail", "Needle" }, Amounts = new[] { 30, 5, 7, 10 }, Upgrades = new[] { 5, 1, 3, 5 } },
            new Rung { Id = "PT_StaffFear", Name = "Посох страха", About = "Посылает сеятеля теней, который ткнул, повернул и отступил: преграда (холм, стена, потолок) между ними срезает точку, и на новом отрезке смысл отступления переворачивается сам собой. Преграды не найдено, множество стоит - цепь идёт пол пока смысл переворачивается так. С ненаходкой и без переворота останавливается насовсем.",
                From = new[] { "StaffClub" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 30, SpawnHealth = 3000, SpawnAs = "PT_FearBoneCall", Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 7,
                Mats = new[] { "Bolt", "TrophyCultist", "NeckTail", "Needle" }, Amounts = new[] { 30, 6, 7, 10 }, Upgrades = new[] { 5, 3, 3, 5 } }
        };

        /// <summary>
        /// The source is never changed: every write below goes to the copy or to data copied off
        /// it. Stamina, health and eitr reach only StarterAttack, and skill becomes the clone's
        /// skill type.
        /// </summary>
        static GameObject Clone(GameObject source, string id, string name, Skills.SkillType skill, float stamina, float health, float eitr)
        {
            // The clone is made under the inactive shelf, so components on the copy do not wake
            // while it is being edited.
            GameObject go = UnityEngine.Object.Instantiate(source, Shelf());
            // The copy is switched off while its fields are rewritten and switched back on just
            // before it is returned.
            go.SetActive(false);
            // Unity gives an instantiated object the source's name with a "(Clone)" suffix, so the
            // name is set to the rung id, which is what name-based lookups of this prefab will
            // see.
            go.name = id;
            // The source must carry an ItemDrop; without one, drop is null and the next statement
            // throws a NullReferenceException.
            ItemDrop drop = go.GetComponent<ItemDrop>();
            // ItemData and SharedData are copied separately. Otherwise editing the name, attack or
            // icons would change the vanilla staff it came from.
            drop.m_itemData = drop.m_itemData.Clone();
            // MemberwiseClone is protected, so it is called through reflection. The copy is
            // shallow, which is why arrays such as m_icons are cloned next.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // The drop prefab must point at the clone. Recipes, lookups by m_dropPrefab.name and
            // the Setup postfix all depend on it.
            drop.m_itemData.m_dropPrefab = go;
            // From here on, shared is the clone's own SharedData, so every assignment below
            // changes only the new staff.
            var shared = drop.m_itemData.m_shared;
            // The array is copied so the clone can hold its own icon list; the Sprite objects in
            // it are still the ones the source uses.
            shared.m_icons = (Sprite[])shared.m_icons.Clone();
            // The shown name is built from the id, so PT_StaffFrost gives the key
            // item.PT_StaffFrost.name, with the rung's name passed alongside it.
            shared.m_name = L.Id("item." + id + ".name", name);
            // The skill comes from the caller, not from the source staff, so a clone can level a
            // different skill from the vanilla staff it copies.
            shared.m_skillType = skill;
            // The weight is the same fixed 1.5 for every clone, whatever the source weighed.
            shared.m_weight = 1.5f;
            // Each clone allows qualities up to 3, whatever the source allowed.
            shared.m_maxQuality = 3;
            // The maximum durability and the gain per level come from the class constants, so
            // every clone shares them.
            shared.m_maxDurability = StaffDurability;
            shared.m_durabilityPerLevel = StaffDurabilityPerLevel;
            // Durability use is switched on here, so the clone wears down even when the source
            // staff did not.
            shared.m_useDurability = true;
            // The source's primary attack is handed to StarterAttack together with the stamina,
            // health and eitr costs, and the attack it returns becomes the clone's.
            shared.m_attack = StarterAttack(shared.m_attack, stamina, health, eitr);
            // A fresh Attack replaces the secondary one, so whatever secondary attack the vanilla
            // staff had does not carry over into the clone.
            shared.m_secondaryAttack = new Attack();
            // The ammo type is emptied, so the source's ammo setting is not inherited.
            shared.m_ammoType = "";
            // The status effects on consume and on attack, and the spawns on hit and on terrain
            // hit, are cleared in the lines that follow, so none of the vanilla staff's side
            // effects stay on the clone.
            shared.m_consumeStatusEffect = null;
            shared.m_attackStatusEffect = null;
            shared.m_spawnOnHit = null;
            shared.m_spawnOnHitTerrain = null;
            // Attack force and backstab bonus are set to fixed values, so the source's values for
            // them are not kept.
            shared.m_attackForce = 5f;
            shared.m_backstabBonus = 1f;
            // Durability belongs to ItemData, not SharedData, so the item itself starts at full
            // durability, equal to the maximum set above.
            drop.m_itemData.m_durability = StaffDurability;
            // The clone is re-enabled, but it stays inactive in the hierarchy because the shelf
            // parent is off.
            go.SetActive(true);
            // The object returned is active in itself but stays inactive in the scene while its
            // parent shelf is off.
            return go;
        }

        private sealed partial class Rung
        {
        }
    }
}
