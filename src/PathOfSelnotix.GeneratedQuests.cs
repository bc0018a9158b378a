/*
 * Builds the fixed catalogue of quest templates and gives the class's shared lookup state its
 * starting values, all in the static constructor. Each template is made by AddTemplate from an id,
 * a profession, an action key, English and Russian texts, a base amount, an enabled flag, a target
 * array, a rule array, extra fact strings and three Russian unit forms. It is then stored under
 * its id in a local dictionary. Target and rule arrays come from small factory methods that build
 * a new array on every call, so no two templates share one. The dictionary is assigned to
 * Templates only after every entry is added, so if any addition throws, Templates is left unset
 * and the type fails to initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CraftQuestComposer
    {
        /// <summary>
        /// The runtime runs this once, before the class is first used. An exception thrown here,
        /// such as the one Dictionary.Add raises for a repeated template id, becomes a
        /// TypeInitializationException on every later use of the class. The whole table must
        /// therefore build without error.
        /// </summary>
        static CraftQuestComposer()
        {
            // recipeTargets starts empty. It maps a string to a flag.
            recipeTargets = new Dictionary<string, bool>();
            // The revision and count markers start at -1, a value that no real count of entries
            // can equal.
            recipeTargetsRevision = -1;
            recipeTargetsCount = -1;
            // gameNames maps strings to strings and starts empty here.
            gameNames = new Dictionary<string, string>();
            // Five lower-case language names. A HashSet<string> with the default comparer is
            // case-sensitive, so a lookup with "Russian" in that casing finds nothing.
            slavic = new HashSet<string> { "russian", "ukrainian", "belarusian", "serbian", "croatian" };
            // The rounding mode is the string "ceil". It is set before any template is built.
            Rounding = "ceil";

            // Templates go into this local dictionary first and are published only once it is
            // complete.
            Dictionary<string, Template> templates = new Dictionary<string, Template>();

            // The only template whose list starts with PlantedRule, where its siblings use
            // TypeRule; it also carries ToolRule and ShoreRule. The eight tree targets use
            // lower-case keys, and their integers run from 0 to 6, with Ash (6) after Yggdrasil
            // (5). The three unit forms follow Russian agreement with a count: 1 дерево, 3 дерева,
            // 5 деревьев.
            AddTemplate(templates, "woodcutter-a1", "woodcutter", "fell", "Fell trees", "Срубить", 30, true,
                new[]
                {
                    new Target("Бук", new[] { "beech" }, 0, "Beech"),
                    new Target("Берёза", new[] { "birch" }, 1, "Birch"),
                    new Target("Сосна", new[] { "pine" }, 1, "Pine"),
                    new Target("Дуб", new[] { "oak" }, 1, "Oak"),
                    new Target("Ель", new[] { "fir" }, 1, "Fir"),
                    new Target("Древнее дерево", new[] { "ancient" }, 2, "Ancient"),
                    new Target("Иггдрасиль", new[] { "yggdrasil" }, 5, "Yggdrasil"),
                    new Target("Ясень", new[] { "ash" }, 6, "Ash")
                },
                new[] { PlantedRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ToolRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "дерево", "дерева", "деревьев" });

            // Same first five trees as woodcutter-a1, without the ancient, Yggdrasil and ash
            // entries. The rule list swaps PlantedRule for TypeRule and keeps the other eight
            // rules in the same order.
            AddTemplate(templates, "woodcutter-a2", "woodcutter", "tree-plant", "Plant trees", "Посадить", 30, true,
                new[]
                {
                    new Target("Бук", new[] { "beech" }, 0, "Beech"),
                    new Target("Берёза", new[] { "birch" }, 1, "Birch"),
                    new Target("Сосна", new[] { "pine" }, 1, "Pine"),
                    new Target("Дуб", new[] { "oak" }, 1, "Oak"),
                    new Target("Ель", new[] { "fir" }, 1, "Fir")
                },
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ToolRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "дерево", "дерева", "деревьев" });

            // Base 80 units of wood over the shared WoodTargets list. The rules match
            // woodcutter-a2 minus ToolRule. The unit repeats "ед. древесины" three times because
            // the abbreviated form does not change with the count.
            AddTemplate(templates, "woodcutter-a3", "woodcutter", "burn", "Add wood to a campfire", "Подбросить в костёр", 80, true,
                WoodTargets(),
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "ед. древесины", "ед. древесины", "ед. древесины" });

            // First of the many profession-specific "wind-sacrifice" entries. It reuses the
            // woodcutter's wood list with StandardRules, which carry neither ToolRule nor
            // ShoreRule, and a base of 50.
            AddTemplate(templates, "woodcutter-mountain-1", "woodcutter", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 50, true,
                WoodTargets(), StandardRules(),
                new string[0], new[] { "ед. древесины", "ед. древесины", "ед. древесины" });

            // Identical to the mountain entry above except for the action "sea-sacrifice" and its
            // texts. The two entries form a pair, as they do for most professions below.
            AddTemplate(templates, "woodcutter-sea-1", "woodcutter", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 50, true,
                WoodTargets(), StandardRules(),
                new string[0], new[] { "ед. древесины", "ед. древесины", "ед. древесины" });

            // Targets here use capitalised keys, unlike the lower-case tree keys. The last target
            // lists two keys, and both belong to the same entry. The rules carry ToolRule and
            // ShoreRule but no TypeRule; the base is 20 rock or ore sections.
            AddTemplate(templates, "miner-a1", "miner", "mine", "Break rock or ore sections", "Разбить", 20, true,
                new[]
                {
                    new Target("Камень", new[] { "Stone" }, 0, "Stone"),
                    new Target("Медь", new[] { "Copper" }, 1, "Copper"),
                    new Target("Олово", new[] { "Tin" }, 1, "Tin"),
                    new Target("Железо", new[] { "Iron" }, 2, "Iron"),
                    new Target("Серебро", new[] { "Silver" }, 3, "Silver"),
                    new Target("Обсидиан", new[] { "Obsidian" }, 3, "Obsidian"),
                    new Target("Чёрный мрамор", new[] { "BlackMarble" }, 5, "Black Marble"),
                    new Target("Огнеметалл", new[] { "Flametal", "FlametalNew" }, 6, "Ancient Metal")
                },
                new[] { NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ToolRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "секцию породы", "секции породы", "секций породы" });

            // The miner's "wind-sacrifice" entry, under an id that does not follow the
            // "-mountain-" naming used by the other professions. Its thirteen targets mix ore and
            // scrap items, with integers from 0 to 6 in no sorted order. The rules are
            // woodcutter-a3's set: TypeRule through RainRule without ToolRule.
            AddTemplate(templates, "miner-a2", "miner", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 50, true,
                new[]
                {
                    new Target("Камень", new[] { "Stone" }, 0, "Stone"),
                    new Target("Медь", new[] { "CopperOre" }, 1, "Copper Ore"),
                    new Target("Олово", new[] { "TinOre" }, 1, "Tin Ore"),
                    new Target("Железо", new[] { "IronScrap" }, 2, "Scrap Iron"),
                    new Target("Серебро", new[] { "SilverOre" }, 3, "Silver Ore"),
                    new Target("Огнеметалл", new[] { "FlametalOre", "FlametalOreNew" }, 6, "Glowing Metal Ore"),
                    new Target("Медная руда", new[] { "CopperOre" }, 1, "Copper Ore"),
                    new Target("Оловянная руда", new[] { "TinOre" }, 1, "Tin Ore"),
                    new Target("Обломки железа", new[] { "IronScrap" }, 2, "Scrap Iron"),
                    new Target("Серебряная руда", new[] { "SilverOre" }, 3, "Silver Ore"),
                    new Target("Обсидиан", new[] { "Obsidian" }, 3, "Obsidian"),
                    new Target("Обломки чёрного металла", new[] { "BlackMetalScrap" }, 4, "Black Metal Scrap"),
                    new Target("Обломки меди", new[] { "CopperScrap" }, 5, "Copper Scrap")
                },
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "ед. руды", "ед. руды", "ед. руды" });

            // The miner's sea counterpart, stored under the id exactly as written. It passes an
            // empty rule array, so this template carries no rules at all, unlike every other
            // entry. Its unit is the bare abbreviation "ед.", so the text names no material.
            AddTemplate(templates, "3c114ec1-89fc-4c36-86b5-af47aca8bd1f", "miner", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 50, true,
                new[]
                {
                    new Target("Камень", new[] { "Stone" }, 0, "Stone"),
                    new Target("Медь", new[] { "CopperOre" }, 1, "Copper Ore"),
                    new Target("Олово", new[] { "TinOre" }, 1, "Tin Ore"),
                    new Target("Железо", new[] { "IronScrap" }, 2, "Scrap Iron"),
                    new Target("Серебро", new[] { "SilverOre" }, 3, "Silver Ore"),
                    new Target("Огнеметалл", new[] { "FlametalOre", "FlametalOreNew" }, 6, "Glowing Metal Ore")
                },
                new Rule[0],
                new string[0], new[] { "ед.", "ед.", "ед." });

            // Crafting and upgrading share GearMaterialTargets, a list of twelve stone, flint,
            // metal and nail materials. Upgrading asks for 8 against crafting's 4.
            AddTemplate(templates, "smith-a1", "smith", "craft-gear", "Craft equipment with metal, stone, flint or obsidian in its recipe", "Изготовить", 4, true,
                GearMaterialTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            AddTemplate(templates, "smith-a2", "smith", "upgrade-gear", "Upgrade equipment with metal, stone, flint or obsidian in its recipe", "Улучшить", 8, true,
                GearMaterialTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            // The rule list is cut down to TypeRule and LifeRule. The six ingot targets match
            // IngotTargets without Bronze.
            AddTemplate(templates, "smith-a3", "smith", "smelt", "Smelt ingots", "Выплавить", 30, true,
                new[]
                {
                    new Target("Медь", new[] { "Copper" }, 1, "Copper"),
                    new Target("Олово", new[] { "Tin" }, 1, "Tin"),
                    new Target("Железо", new[] { "Iron" }, 2, "Iron"),
                    new Target("Серебро", new[] { "Silver" }, 3, "Silver"),
                    new Target("Чёрный металл", new[] { "BlackMetal" }, 4, "Black Metal"),
                    new Target("Огнеметалл", new[] { "Flametal", "FlametalNew" }, 6, "Ancient Metal")
                },
                new[] { TypeRule(), LifeRule() },
                new string[0], new[] { "слиток", "слитка", "слитков" });

            // Two targets keyed by item groups ("Axes", "Pickaxes"), both with integer 0. The
            // rules include ToolRule but not ShoreRule, the same as delver-a3.
            AddTemplate(templates, "smith-a4", "smith", "own-tool-used", "Use your crafted tool for its intended work", "Выполнить инструментом своей ковки", 40, true,
                new[]
                {
                    new Target("Топор", new[] { "Axes" }, 0, "Axes"),
                    new Target("Кирка", new[] { "Pickaxes" }, 0, "Pickaxes")
                },
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ToolRule(), RainRule() },
                new string[0], new[] { "действие", "действия", "действий" });

            // The smith has two mountain and two sea entries. This one counts ingots against a
            // base of 50; the second counts whole equipment pieces against a base of 6.
            AddTemplate(templates, "smith-mountain-1", "smith", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 50, true,
                IngotTargets(), StandardRules(),
                new string[0], new[] { "слиток", "слитка", "слитков" });

            // Same material list as smith-a1 but counted as equipment pieces, which is why the
            // base drops to 6.
            AddTemplate(templates, "smith-mountain-2", "smith", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 6, true,
                GearMaterialTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            // Sea version of the ingot entry, with the same targets, rules and base as
            // smith-mountain-1.
            AddTemplate(templates, "smith-sea-1", "smith", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 50, true,
                IngotTargets(), StandardRules(),
                new string[0], new[] { "слиток", "слитка", "слитков" });

            // Sea version of the equipment entry, with a base of 6 like smith-mountain-2.
            AddTemplate(templates, "smith-sea-2", "smith", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 6, true,
                GearMaterialTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            // One target can carry several keys: the wooden piece lists four and the stone piece
            // two. The unit forms are phrased as "new piece(s)", and the base is 30.
            AddTemplate(templates, "builder-a1", "builder", "place-building", "Place new building pieces", "Установить", 30, true,
                new[]
                {
                    new Target("Деревянная деталь", new[] { "wood", "core", "darkwood", "ashwood" }, 0, "Wood"),
                    new Target("Каменная деталь", new[] { "stone", "grausten" }, 2, "Stone"),
                    new Target("Железная деталь", new[] { "iron" }, 2, "Iron"),
                    new Target("Мраморная деталь", new[] { "marble" }, 5, "Marble")
                },
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "новую деталь", "новые детали", "новых деталей" });

            // Here the Russian text is a whole sentence rather than the single verb most entries
            // use. Each English label repeats the first key of its target, so the brazier reads
            // "Piece Brazierceiling01" although it has two keys.
            AddTemplate(templates, "builder-a3", "builder", "new-light-fuel", "Place new lights and fuel those that need fuel", "Установить новые источники света и заправить те, которым нужно топливо", 6, true,
                new[]
                {
                    new Target("Факел", new[] { "piece_groundtorch_wood", "piece_groundtorch", "piece_walltorch" }, 0, "Piece Groundtorch Wood"),
                    new Target("Жаровня", new[] { "piece_brazierceiling01", "piece_brazierfloor01" }, 2, "Piece Brazierceiling01"),
                    new Target("Лампа", new[] { "piece_lantern" }, 5, "Piece Lantern")
                },
                StandardRules(),
                new string[0], new[] { "источник света", "источника света", "источников света" });

            // The unit forms are metres, so the base of 500 is a distance. Both shipwright entries
            // draw on ShipTargets.
            AddTemplate(templates, "shipwright-a1", "shipwright", "sail", "Travel at the helm", "Проплыть за штурвалом", 500, true,
                ShipTargets(), StandardRules(),
                new string[0], new[] { "метр", "метра", "метров" });

            // The only entry with the fact "ocean". The base of 300 counts durability points, with
            // the same abbreviated unit in all three forms.
            AddTemplate(templates, "shipwright-a2", "shipwright", "repair-ocean", "Restore ship durability while you and the ship are in the Ocean", "Восстановить прочность судна на", 300, true,
                ShipTargets(), StandardRules(),
                new[] { "ocean" }, new[] { "ед. прочности", "ед. прочности", "ед. прочности" });

            // Sixteen animals. The list is not sorted by its integers: Bjorn (1) comes last, after
            // several 6s, so nothing should assume an order. The rules omit TypeRule but include
            // ToolRule and ShoreRule.
            AddTemplate(templates, "hunter-a1", "hunter", "hunt", "Hunt wild animals", "Добыть", 6, true,
                new[]
                {
                    new Target("Кабан", new[] { "Boar" }, 0, "Boar"),
                    new Target("Олень", new[] { "Deer" }, 0, "Deer"),
                    new Target("Никс", new[] { "Neck" }, 0, "Neck"),
                    new Target("Чайка", new[] { "Seagal" }, 0, "Seagal"),
                    new Target("Ворон", new[] { "Crow" }, 0, "Crow"),
                    new Target("Морской змей", new[] { "Serpent" }, 2, "Serpent"),
                    new Target("Волк", new[] { "Wolf" }, 3, "Wolf"),
                    new Target("Летучая мышь", new[] { "Bat" }, 3, "Bat"),
                    new Target("Дракончик", new[] { "Hatchling" }, 3, "Hatchling"),
                    new Target("Быкозавр", new[] { "Lox" }, 4, "Lox"),
                    new Target("Заяц", new[] { "Hare" }, 5, "Hare"),
                    new Target("Курица", new[] { "Hen" }, 5, "Hen"),
                    new Target("Асксвин", new[] { "Asksvin" }, 6, "Asksvin"),
                    new Target("Вольтур", new[] { "Volture" }, 6, "Volture"),
                    new Target("Костеглот", new[] { "BonemawSerpent" }, 6, "Bonemaw Serpent"),
                    new Target("Медведь", new[] { "Bjorn" }, 1, "Bjorn")
                },
                new[] { NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ToolRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "животное", "животных", "животных" });

            // Loot counting uses AnimalLootTargets. The rules match hunter-a1 without ToolRule,
            // and the base is 10.
            AddTemplate(templates, "hunter-a2", "hunter", "animal-loot", "Get loot from animals", "Выбить с животных", 10, true,
                AnimalLootTargets(),
                new[] { NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "ед.", "ед.", "ед." });

            // The hunter's sacrifice entries ask for 25 rather than the usual 50 and reuse the
            // loot list.
            AddTemplate(templates, "hunter-mountain-1", "hunter", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 25, true,
                AnimalLootTargets(), StandardRules(),
                new string[0], new[] { "ед. добычи животных", "ед. добычи животных", "ед. добычи животных" });

            // Sea counterpart with the same base of 25.
            AddTemplate(templates, "hunter-sea-1", "hunter", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 25, true,
                AnimalLootTargets(), StandardRules(),
                new string[0], new[] { "ед. добычи животных", "ед. добычи животных", "ед. добычи животных" });

            // The armorer's crafting and upgrading use ArmorMaterialTargets, which mixes hides,
            // bones, feathers, thread and jute. The bases are 4 and 8, as for the smith.
            AddTemplate(templates, "armorer-a1", "armorer", "craft-armor", "Craft equipment with hides, leather, bones, feathers or cloth in its recipe (wooden clubs also count)", "Изготовить", 4, true,
                ArmorMaterialTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            // Upgrade counterpart, with a base of 8 over the same material list.
            AddTemplate(templates, "armorer-a2", "armorer", "upgrade-armor", "Upgrade equipment with hides, leather, bones, feathers or cloth in its recipe (wooden clubs also count)", "Улучшить", 8, true,
                ArmorMaterialTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            // The smallest non-empty rule list in the file: LifeRule alone. There is one thread
            // target and a base of 30.
            AddTemplate(templates, "armorer-a3", "armorer", "thread", "Produce linen thread", "Изготовить", 30, true,
                ThreadTargets(),
                new[] { LifeRule() },
                new string[0], new[] { "ед. нити", "ед. нити", "ед. нити" });

            // The armorer's sacrifice entries come in two kinds. Equipment uses a base of 6 with
            // StandardRules.
            AddTemplate(templates, "armorer-mountain-1", "armorer", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 6, true,
                ArmorMaterialTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            // Thread uses a base of 50 with UntypedRules, which leave out TypeRule; ThreadTargets
            // holds a single entry.
            AddTemplate(templates, "armorer-mountain-2", "armorer", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 50, true,
                ThreadTargets(), UntypedRules(),
                new string[0], new[] { "ед. нити", "ед. нити", "ед. нити" });

            // Sea equipment entry with a base of 6.
            AddTemplate(templates, "armorer-sea-1", "armorer", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 6, true,
                ArmorMaterialTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            // Sea thread entry, matching armorer-mountain-2.
            AddTemplate(templates, "armorer-sea-2", "armorer", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 50, true,
                ThreadTargets(), UntypedRules(),
                new string[0], new[] { "ед. нити", "ед. нити", "ед. нити" });

            // All four herder animal entries use TameAnimalTargets, five animals with integers 0
            // to 6. Feeding asks for 3.
            AddTemplate(templates, "herder-a1", "herder", "feed", "Feed hungry tamed animals", "Накормить голодных приручённых животных", 3, true,
                TameAnimalTargets(), StandardRules(),
                new string[0], new[] { "животное", "животных", "животных" });

            // Taming and raising ask for just 1 each. Their rules are only TypeRule and LifeRule.
            AddTemplate(templates, "herder-a2", "herder", "tame", "Tame animals", "Приручить", 1, true,
                TameAnimalTargets(),
                new[] { TypeRule(), LifeRule() },
                new string[0], new[] { "животное", "животных", "животных" });

            // The unit forms here count young animals rather than animals.
            AddTemplate(templates, "herder-a3", "herder", "adult", "Raise animals to adulthood", "Вырастить до взрослого возраста", 1, true,
                TameAnimalTargets(),
                new[] { TypeRule(), LifeRule() },
                new string[0], new[] { "детёныша", "детёнышей", "детёнышей" });

            // The herder's sacrifice entries use HerdProductTargets, which include eggs, and a
            // base of 50.
            AddTemplate(templates, "herder-mountain-1", "herder", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 50, true,
                HerdProductTargets(), StandardRules(),
                new string[0], new[] { "ед. продукции скотоводства", "ед. продукции скотоводства", "ед. продукции скотоводства" });

            // Sea counterpart of herder-mountain-1.
            AddTemplate(templates, "herder-sea-1", "herder", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 50, true,
                HerdProductTargets(), StandardRules(),
                new string[0], new[] { "ед. продукции скотоводства", "ед. продукции скотоводства", "ед. продукции скотоводства" });

            // Stored under the id exactly as written. It carries the full nine-rule set: TypeRule,
            // ToolRule and ShoreRule together with the six common rules.
            AddTemplate(templates, "555e7c33-3edc-4070-99e9-7aacc2fba364", "herder", "slaughter", "Kill adult tamed animals", "Забить", 3, true,
                TameAnimalTargets(),
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ToolRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "взрослое приручённое животное", "взрослых приручённых животных", "взрослых приручённых животных" });

            // Planting carries the full nine-rule set and a base of 20 over CropTargets.
            AddTemplate(templates, "farmer-a1", "farmer", "plant-crop", "Plant crops", "Посадить", 20, true,
                CropTargets(),
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ToolRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "растение", "растения", "растений" });

            // Harvesting drops TypeRule and ToolRule and raises the base to 40.
            AddTemplate(templates, "farmer-a2", "farmer", "crop", "Harvest your own crops", "Собрать свой урожай", 40, true,
                CropTargets(),
                new[] { NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "растение", "растения", "растений" });

            // The seed harvest narrows CropTargets to its first three entries, keeping the same
            // integers.
            AddTemplate(templates, "farmer-a3", "farmer", "seed-crop", "Harvest your own seed crops", "Собрать свой урожай семян", 40, true,
                new[]
                {
                    new Target("Морковь", new[] { "Carrot" }, 1, "Carrot"),
                    new Target("Репа", new[] { "Turnip" }, 2, "Turnip"),
                    new Target("Лук", new[] { "Onion" }, 3, "Onion")
                },
                new[] { NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "растение", "растения", "растений" });

            // The farmer's sacrifice entries reuse CropTargets with a base of 50.
            AddTemplate(templates, "farmer-mountain-1", "farmer", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 50, true,
                CropTargets(), StandardRules(),
                new string[0], new[] { "ед. урожая", "ед. урожая", "ед. урожая" });

            // Sea counterpart of farmer-mountain-1.
            AddTemplate(templates, "farmer-sea-1", "farmer", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 50, true,
                CropTargets(), StandardRules(),
                new string[0], new[] { "ед. урожая", "ед. урожая", "ед. урожая" });

            // Three templates share the action "cook" and a base of 5, so the action key is not
            // unique; only the id tells them apart. This one uses the full MealTargets list and
            // StandardRules.
            AddTemplate(templates, "cook-a1", "cook", "cook", "Prepare meals", "Приготовить", 5, true,
                MealTargets(), StandardRules(),
                new string[0], new[] { "порцию еды", "порции еды", "порций еды" });

            // Limited to eight plainly cooked meats and fish. It carries the fact "fire" and a
            // rule list that adds ShoreRule to the standard set.
            AddTemplate(templates, "cook-a2", "cook", "cook", "Prepare meals", "Приготовить", 5, true,
                new[]
                {
                    new Target("Приготовленное мясо кабана", new[] { "CookedMeat" }, 0, "Cooked Boar Meat"),
                    new Target("Приготовленное мясо оленя", new[] { "CookedDeerMeat" }, 0, "Cooked Deer Meat"),
                    new Target("Жареный хвост никса", new[] { "NeckTailGrilled" }, 0, "Grilled Neck Tail"),
                    new Target("Приготовленная рыба", new[] { "FishCooked" }, 0, "Cooked Fish"),
                    new Target("Приготовленное мясо волка", new[] { "CookedWolfMeat" }, 3, "Cooked Wolf Meat"),
                    new Target("Приготовленное мясо курицы", new[] { "CookedChickenMeat" }, 5, "Cooked Chicken Meat"),
                    new Target("Приготовленное мясо зайца", new[] { "CookedHareMeat" }, 5, "Cooked Hare Meat"),
                    new Target("Приготовленное мясо медведя", new[] { "CookedBjornMeat" }, 1, "Cooked Bear Meat")
                },
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new[] { "fire" }, new[] { "порцию еды", "порции еды", "порций еды" });

            // Limited to prepared dishes, none of the plain cooked meats. It carries the fact
            // "own-kitchen" and uses UntypedRules, so TypeRule is absent.
            AddTemplate(templates, "cook-a3", "cook", "cook", "Prepare meals", "Приготовить", 5, true,
                new[]
                {
                    new Target("Морковный суп", new[] { "CarrotSoup" }, 1, "Carrot Soup"),
                    new Target("Королевский джем", new[] { "QueensJam" }, 1, "Queen's Jam"),
                    new Target("Мясной фарш", new[] { "MinceMeatSauce" }, 1, "Minced Meat Sauce"),
                    new Target("Оленье рагу", new[] { "DeerStew" }, 1, "Deer Stew"),
                    new Target("Вяленое мясо кабана", new[] { "BoarJerky" }, 1, "Boar Jerky"),
                    new Target("Чёрный суп", new[] { "BlackSoup" }, 2, "Black Soup"),
                    new Target("Колбаски", new[] { "Sausages" }, 2, "Sausages"),
                    new Target("Рагу из репы", new[] { "TurnipStew" }, 2, "Turnip Stew"),
                    new Target("Рагу из морского змея", new[] { "SerpentStew" }, 2, "Serpent Stew"),
                    new Target("Волчий шашлык", new[] { "WolfMeatSkewer" }, 3, "Wolf Skewer"),
                    new Target("Вяленое мясо волка", new[] { "WolfJerky" }, 3, "Wolf Jerky"),
                    new Target("Луковый суп", new[] { "OnionSoup" }, 3, "Onion Soup"),
                    new Target("Ледяной крем", new[] { "Eyescream" }, 3, "Eyescream"),
                    new Target("Пирог с мясом быкозавра", new[] { "LoxPie" }, 4, "Lox Meat Pie"),
                    new Target("Хлеб", new[] { "Bread" }, 4, "Bread"),
                    new Target("Рыбные рулеты", new[] { "FishWraps" }, 4, "Fish Wraps"),
                    new Target("Кровяной пудинг", new[] { "BloodPudding" }, 4, "Blood Pudding"),
                    new Target("Салат", new[] { "Salad" }, 5, "Salad"),
                    new Target("Грибной омлет", new[] { "MushroomOmelette" }, 5, "Mushroom Omelette"),
                    new Target("Курица в меду", new[] { "HoneyGlazedChicken" }, 5, "Honey Glazed Chicken"),
                    new Target("Рыба с хлебом", new[] { "FishAndBread" }, 5, "Fish 'n' Bread"),
                    new Target("Заливное из искателя", new[] { "SeekerAspic" }, 5, "Seeker Aspic"),
                    new Target("Каша Иггдрасиля", new[] { "YggdrasilPorridge" }, 5, "Yggdrasil Porridge"),
                    new Target("Фаршированный гриб", new[] { "MagicallyStuffedShroom" }, 5, "Stuffed Mushroom"),
                    new Target("Мясное ассорти", new[] { "MeatPlatter" }, 5, "Meat Platter"),
                    new Target("Заячье рагу", new[] { "MisthareSupreme" }, 5, "Misthare Supreme"),
                    new Target("Пикантный пирог", new[] { "PiquantPie" }, 6, "Piquant Pie"),
                    new Target("Огненное рагу", new[] { "FierySvinstew" }, 6, "Fiery Svinstew"),
                    new Target("Острый мармелад", new[] { "SpicyMarmalade" }, 6, "Spicy Marmalade"),
                    new Target("Пюре из мяса", new[] { "MashedMeat" }, 6, "Mashed Meat"),
                    new Target("Грязевой коктейль", new[] { "ShocklateSmoothie" }, 2, "Muckshake"),
                    new Target("Обжигающая смесь", new[] { "ScorchingMedley" }, 6, "Scorching Medley"),
                    new Target("Пирог с жареной корочкой", new[] { "RoastedCrustPie" }, 6, "Roasted Crust Pie"),
                    new Target("Шипящий ягодный отвар", new[] { "SizzlingBerryBroth" }, 6, "Sizzling Berry Broth"),
                    new Target("Искрящийся грибной коктейль", new[] { "SparklingShroomshake" }, 6, "Sparkling Shroomshake"),
                    new Target("Маринованная зелень", new[] { "MarinatedGreens" }, 6, "Marinated Greens")
                },
                UntypedRules(),
                new[] { "own-kitchen" }, new[] { "порцию еды", "порции еды", "порций еды" });

            // The cook's sacrifice entries count prepared food over MealTargets with a base of 50.
            AddTemplate(templates, "cook-mountain-1", "cook", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 50, true,
                MealTargets(), StandardRules(),
                new string[0], new[] { "порцию готовой еды", "порции готовой еды", "порций готовой еды" });

            // Sea counterpart of cook-mountain-1.
            AddTemplate(templates, "cook-sea-1", "cook", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 50, true,
                MealTargets(), StandardRules(),
                new string[0], new[] { "порцию готовой еды", "порции готовой еды", "порций готовой еды" });

            // Both fisher catch entries share the action "fish", a base of 3, FishTargets and
            // UntypedRules. They differ only in the facts: this one has none.
            AddTemplate(templates, "fisher-a1", "fisher", "fish", "Catch fish", "Поймать", 3, true,
                FishTargets(), UntypedRules(),
                new string[0], new[] { "рыбу", "рыбы", "рыб" });

            // Adds the fact "on-ship" to an otherwise identical catch entry.
            AddTemplate(templates, "fisher-a2", "fisher", "fish", "Catch fish", "Поймать", 3, true,
                FishTargets(), UntypedRules(),
                new[] { "on-ship" }, new[] { "рыбу", "рыбы", "рыб" });

            // Fish sacrifice entries use StandardRules, so unlike the catch entries they keep
            // TypeRule.
            AddTemplate(templates, "fisher-mountain-1", "fisher", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 50, true,
                FishTargets(), StandardRules(),
                new string[0], new[] { "рыбу", "рыбы", "рыб" });

            // Sea counterpart of fisher-mountain-1.
            AddTemplate(templates, "fisher-sea-1", "fisher", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 50, true,
                FishTargets(), StandardRules(),
                new string[0], new[] { "рыбу", "рыбы", "рыб" });

            // Three forager entries share the action "forage", a base of 10 and the same seven
            // rules. This one takes the whole ForageTargets list and no facts.
            AddTemplate(templates, "forager-a1", "forager", "forage", "Gather wild resources", "Собрать в дикой природе", 10, true,
                ForageTargets(),
                new[] { NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "растение", "растения", "растений" });

            // Berries only, each drawn from ForageTargets with the same integer. The fact "berry"
            // and berry unit forms go with it.
            AddTemplate(templates, "forager-a2", "forager", "forage", "Gather wild resources", "Собрать в дикой природе", 10, true,
                new[]
                {
                    new Target("Малина", new[] { "Raspberry" }, 0, "Raspberries"),
                    new Target("Черника", new[] { "Blueberries" }, 1, "Blueberries"),
                    new Target("Морошка", new[] { "Cloudberry" }, 4, "Cloudberries"),
                    new Target("Гроздь винограда", new[] { "Vineberry" }, 6, "Vineberry Cluster")
                },
                new[] { NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new[] { "berry" }, new[] { "ягоду", "ягоды", "ягод" });

            // Mushrooms only, with the fact "mushroom".
            AddTemplate(templates, "forager-a3", "forager", "forage", "Gather wild resources", "Собрать в дикой природе", 10, true,
                new[]
                {
                    new Target("Гриб", new[] { "Mushroom" }, 0, "Mushroom"),
                    new Target("Жёлтый гриб", new[] { "MushroomYellow" }, 1, "Yellow Mushroom"),
                    new Target("Йотунские побеги", new[] { "MushroomJotunPuffs" }, 5, "Jotun Puffs"),
                    new Target("Магические грибы", new[] { "MushroomMagecap" }, 5, "Magecap"),
                    new Target("Дымный гриб", new[] { "MushroomSmokePuff" }, 6, "Smoke Puff")
                },
                new[] { NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new[] { "mushroom" }, new[] { "гриб", "гриба", "грибов" });

            // The forager's sacrifice entries ask for 30, below the usual 50.
            AddTemplate(templates, "forager-mountain-1", "forager", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 30, true,
                ForageTargets(), StandardRules(),
                new string[0], new[] { "ед. собранных растений", "ед. собранных растений", "ед. собранных растений" });

            // Sea counterpart of forager-mountain-1.
            AddTemplate(templates, "forager-sea-1", "forager", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 30, true,
                ForageTargets(), StandardRules(),
                new string[0], new[] { "ед. собранных растений", "ед. собранных растений", "ед. собранных растений" });

            // All four beekeeper entries pass an empty target array and UntypedRules. The unit
            // forms alone say what is counted: honey here, with a base of 30.
            AddTemplate(templates, "beekeeper-a1", "beekeeper", "honey", "Collect honey from your own hives", "Собрать из своих ульев", 30, true,
                new Target[0], UntypedRules(),
                new string[0], new[] { "ед. мёда", "ед. мёда", "ед. мёда" });

            // A base of 15 counted as full hives. The unit forms read 1 полный улей, 3 полных
            // улья, 5 полных ульев.
            AddTemplate(templates, "beekeeper-a2", "beekeeper", "full-hive", "Collect full hives", "Опустошить", 15, true,
                new Target[0], UntypedRules(),
                new string[0], new[] { "полный улей", "полных улья", "полных ульев" });

            // Empty target list again. The unit is honey with a base of 50.
            AddTemplate(templates, "beekeeper-mountain-1", "beekeeper", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 50, true,
                new Target[0], UntypedRules(),
                new string[0], new[] { "ед. мёда", "ед. мёда", "ед. мёда" });

            // Sea counterpart, also with no targets.
            AddTemplate(templates, "beekeeper-sea-1", "beekeeper", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 50, true,
                new Target[0], UntypedRules(),
                new string[0], new[] { "ед. мёда", "ед. мёда", "ед. мёда" });

            // Mead bases are counted in batches, with a base of 20 over MeadTargets.
            AddTemplate(templates, "brewer-a1", "brewer", "mead-base", "Prepare mead bases", "Приготовить основу медовухи", 20, true,
                MeadTargets(), StandardRules(),
                new string[0], new[] { "партию", "партии", "партий" });

            // Same targets as brewer-a1, but the rules are cut to TypeRule and LifeRule.
            AddTemplate(templates, "brewer-a2", "brewer", "brew", "Collect drinks from a fermenter", "Разлить из бродильной бочки", 20, true,
                MeadTargets(),
                new[] { TypeRule(), LifeRule() },
                new string[0], new[] { "напиток", "напитка", "напитков" });

            // A single target with key "PT_Oil" and integer 0. It uses UntypedRules and counts
            // batches of oil.
            AddTemplate(templates, "brewer-a3", "brewer", "oil", "Craft weapon oils", "Изготовить", 20, true,
                new[] { new Target("Доступное оружейное масло", new[] { "PT_Oil" }, 0, "Pt Oil") },
                UntypedRules(),
                new string[0], new[] { "партию масла", "партии масла", "партий масла" });

            // The brewer's sacrifice entries ask for 40.
            AddTemplate(templates, "brewer-mountain-1", "brewer", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 40, true,
                MeadTargets(), StandardRules(),
                new string[0], new[] { "ед. напитка", "ед. напитка", "ед. напитка" });

            // Sea counterpart of brewer-mountain-1.
            AddTemplate(templates, "brewer-sea-1", "brewer", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 40, true,
                MeadTargets(), StandardRules(),
                new string[0], new[] { "ед. напитка", "ед. напитка", "ед. напитка" });

            // The only entry using MountainFootRule. Together with ShoreRule it gives this
            // template two rules in the "place" group. The base of 1000 is in metres over
            // BiomeTargets.
            AddTemplate(templates, "pathfinder-a1", "pathfinder", "walk", "Travel on foot", "Пройти пешком", 1000, true,
                BiomeTargets(),
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule(), MountainFootRule() },
                new string[0], new[] { "метр", "метра", "метров" });

            // No targets. The six rules leave out TypeRule, EnemiesRule and ToolRule. The base of
            // 300 is in metres.
            AddTemplate(templates, "pathfinder-a2", "pathfinder", "bed-return", "Leave your bed and return without building another bed", "Отойти от кровати и вернуться, не строя новую", 300, true,
                new Target[0],
                new[] { NightRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "метр", "метра", "метров" });

            // No targets, and the rule list has no NightRule. The 600 m threshold lives only in
            // the English text, not in any field. Five nights are asked for.
            AddTemplate(templates, "pathfinder-night-away", "pathfinder", "night-away", "Meet nightfall at least 600 m from your bed", "Встретить", 5, true,
                new Target[0],
                new[] { EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "ночь", "ночи", "ночей" });

            // Counts map cells, with a base of 100 over the biome list.
            AddTemplate(templates, "pathfinder-unexplored-cells", "pathfinder", "map-reveal", "Reveal unexplored map cells", "Открыть", 100, true,
                BiomeTargets(),
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "новую клетку карты", "новые клетки карты", "новых клеток карты" });

            // Deposit targets use lower-case single-word keys, unlike the capitalised item keys
            // elsewhere. The base is 3.
            AddTemplate(templates, "pathfinder-find-deposits", "pathfinder", "find-deposit", "Discover ore deposits", "Найти", 3, true,
                new[]
                {
                    new Target("Медная залежь", new[] { "copper" }, 1, "Copper"),
                    new Target("Оловянная залежь", new[] { "tin" }, 1, "Tin"),
                    new Target("Залежь железного металлолома", new[] { "iron" }, 2, "Iron"),
                    new Target("Серебряная жила", new[] { "silver" }, 3, "Silver"),
                    new Target("Огнеметаллическая залежь", new[] { "flametal" }, 6, "Flametal")
                },
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "новую залежь руды", "новые залежи руды", "новых залежей руды" });

            // The rule list leaves out WetRule; otherwise it matches the other biome entries. The
            // base of 100 is in metres.
            AddTemplate(templates, "pathfinder-swim", "pathfinder", "swim", "Swim", "Проплыть вплавь", 100, true,
                BiomeTargets(),
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "метр", "метра", "метров" });

            // The unit forms are seconds, so the base of 30 is a duration.
            AddTemplate(templates, "pathfinder-airtime", "pathfinder", "airtime", "Spend time airborne", "Провести в воздухе", 30, true,
                BiomeTargets(),
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "секунду", "секунды", "секунд" });

            // Targets mix location-style keys with plain lower-case words in the same key array,
            // as in the burial chamber entry with "burial". The last three targets are not ordered
            // by integer. The base is 2.
            AddTemplate(templates, "pathfinder-find-dungeons", "pathfinder", "find-dungeon", "Discover dungeon entrances", "Найти", 2, true,
                new[]
                {
                    new Target("Пещера тролля", new[] { "TrollCave", "TrollCave02" }, 1, "Troll Cave"),
                    new Target("Погребальная камера", new[] { "Crypt2", "Crypt3", "Crypt4", "burial" }, 1, "Crypt2"),
                    new Target("Затонувший склеп", new[] { "SunkenCrypt4", "crypt" }, 2, "Sunken Crypt4"),
                    new Target("Морозная пещера", new[] { "MountainCave02", "frost" }, 3, "Mountain Cave02"),
                    new Target("Заражённая шахта", new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2", "mine" }, 5, "Mistlands Dvergr Town Entrance1"),
                    new Target("Гнилой провал", new[] { "MorgenHole1", "MorgenHole2", "MorgenHole3", "putrid" }, 6, "Morgen Hole1"),
                    new Target("Пылающая гробница", new[] { "Hildir_crypt" }, 1, "Hildir Crypt"),
                    new Target("Воющая пещера", new[] { "Hildir_cave" }, 3, "Hildir Cave"),
                    new Target("Запечатанная башня", new[] { "Hildir_plainsfortress" }, 4, "Hildir Plainsfortress")
                },
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ShoreRule(), RainRule() },
                new string[0], new[] { "новое подземелье", "новых подземелья", "новых подземелий" });

            // Chest targets reuse four dungeon entries from the dungeon list and add "surface" (0)
            // and "CharredFortress" (6). The base is 4.
            AddTemplate(templates, "delver-a1", "delver", "chest", "Open untouched chests", "Открыть", 4, true,
                new[]
                {
                    new Target("Поверхностная руина", new[] { "surface" }, 0, "Surface"),
                    new Target("Погребальная камера", new[] { "Crypt2", "Crypt3", "Crypt4", "burial" }, 1, "Crypt2"),
                    new Target("Затонувший склеп", new[] { "SunkenCrypt4", "crypt" }, 2, "Sunken Crypt4"),
                    new Target("Морозная пещера", new[] { "MountainCave02", "frost" }, 3, "Mountain Cave02"),
                    new Target("Заражённая шахта", new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2", "mine" }, 5, "Mistlands Dvergr Town Entrance1"),
                    new Target("Обугленная крепость", new[] { "CharredFortress" }, 6, "Charred Fortress")
                },
                StandardRules(),
                new string[0], new[] { "нетронутый сундук", "нетронутых сундука", "нетронутых сундуков" });

            // Eight treasure items with a base of 10. The first five valuables reappear in
            // ValuableTargets.
            AddTemplate(templates, "delver-a2", "delver", "dungeon-resource", "Collect dungeon treasures", "Собрать в подземелье", 10, true,
                new[]
                {
                    new Target("Ядро суртлинга", new[] { "SurtlingCore" }, 1, "Surtling Core"),
                    new Target("Монета", new[] { "Coins" }, 1, "Coins"),
                    new Target("Янтарь", new[] { "Amber" }, 1, "Amber"),
                    new Target("Янтарная жемчужина", new[] { "AmberPearl" }, 1, "Amber Pearl"),
                    new Target("Рубин", new[] { "Ruby" }, 1, "Ruby"),
                    new Target("Серебряное ожерелье", new[] { "SilverNecklace" }, 2, "Silver Necklace"),
                    new Target("Чёрное ядро", new[] { "BlackCore" }, 5, "Black Core"),
                    new Target("Королевское желе", new[] { "RoyalJelly" }, 5, "Royal Jelly")
                },
                StandardRules(),
                new string[0], new[] { "находку", "находки", "находок" });

            // The Draugr target groups three keys and the Seeker target two. The rules include
            // ToolRule without ShoreRule. The base is 12.
            AddTemplate(templates, "delver-a3", "delver", "dungeon-kill", "Defeat dungeon enemies", "Победить в подземелье", 12, true,
                new[]
                {
                    new Target("Скелет", new[] { "Skeleton" }, 1, "Skeleton"),
                    new Target("Драугр", new[] { "Draugr", "Draugr_Elite", "Draugr_Ranged" }, 2, "Draugr"),
                    new Target("Искатель", new[] { "Seeker", "SeekerBrute" }, 5, "Seeker")
                },
                new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), ToolRule(), RainRule() },
                new string[0], new[] { "врага", "врагов", "врагов" });

            // The delver's sacrifice entries use ValuableTargets with a base of 20.
            AddTemplate(templates, "delver-mountain-1", "delver", "wind-sacrifice", "Send items down a mountain", "Сбросить с горы", 20, true,
                ValuableTargets(), StandardRules(),
                new string[0], new[] { "ед. найденных ценностей", "ед. найденных ценностей", "ед. найденных ценностей" });

            // Sea counterpart of delver-mountain-1.
            AddTemplate(templates, "delver-sea-1", "delver", "sea-sacrifice", "Sacrifice items to the sea", "Пожертвовать морю", 20, true,
                ValuableTargets(), StandardRules(),
                new string[0], new[] { "ед. найденных ценностей", "ед. найденных ценностей", "ед. найденных ценностей" });

            // The two runecarver entries are the only ones built with enabled set to false. Their
            // base is 2 and EitrTargets holds a single target.
            AddTemplate(templates, "runecarver-a1", "runecarver", "craft-runic", "Craft equipment containing refined eitr", "Изготовить", 2, false,
                EitrTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            // Upgrade counterpart, also disabled.
            AddTemplate(templates, "runecarver-a2", "runecarver", "upgrade-runic", "Upgrade equipment containing refined eitr", "Улучшить", 2, false,
                EitrTargets(), StandardRules(),
                new string[0], new[] { "предмет снаряжения", "предмета снаряжения", "предметов снаряжения" });

            // Publishing here, after the last AddTemplate, means Templates never refers to a
            // half-filled dictionary.
            Templates = templates;
        }

        /// <summary>
        /// Copies each argument onto a new Template and files it under id. None of the arguments is
        /// checked here, so a null array is stored as given. Dictionary.Add throws
        /// ArgumentException for an id already present, so ids must be unique across the whole
        /// constructor.
        /// </summary>
        private static void AddTemplate(Dictionary<string, Template> templates, string id, string profession, string action, string english, string russian, int baseAmount, bool enabled, Target[] targets, Rule[] rules, string[] facts, string[] units)
        {
            Template template = new Template();
            template.Id = id;
            template.Profession = profession;
            template.Action = action;
            template.English = english;
            template.Russian = russian;
            // Base holds the raw amount; the unit forms give what it counts, for example 500
            // metres for sailing or 30 seconds airborne.
            template.Base = baseAmount;
            template.Enabled = enabled;
            template.Targets = targets;
            template.Rules = rules;
            template.Facts = facts;
            // Units must hold three forms that follow Russian agreement with one, a few and many;
            // entries whose abbreviated noun does not inflect repeat one string three times.
            template.Units = units;
            // Add rather than the indexer, so a repeated id throws instead of silently replacing
            // the earlier template.
            templates.Add(id, template);
        }

        /// <summary>
        /// Each rule factory returns a new Rule from an id, a group string and two numbers.
        /// PlantedRule, group "origin", appears only in woodcutter-a1.
        /// </summary>
        private static Rule PlantedRule() { return new Rule("planted", "origin", 0.85, 1d); }
        /// <summary>
        /// TypeRule's second number, 3, is the largest second number of these factories.
        /// </summary>
        private static Rule TypeRule() { return new Rule("type", "type", 0.85, 3d); }
        /// <summary>
        /// NightRule, group "time", is left out of pathfinder-night-away.
        /// </summary>
        private static Rule NightRule() { return new Rule("night", "time", 0.85, 1d); }
        /// <summary>
        /// EnemiesRule uses 0.35 for both numbers, the same first number as CorpseRule.
        /// </summary>
        private static Rule EnemiesRule() { return new Rule("enemies", "danger", 0.35, 0.35); }
        /// <summary>
        /// LifeRule has the highest first number, 0.95. It is the only rule in every non-empty rule
        /// list in the file.
        /// </summary>
        private static Rule LifeRule() { return new Rule("life", "reset", 0.95, 1d); }
        /// <summary>
        /// WetRule, group "state", is absent from pathfinder-swim.
        /// </summary>
        private static Rule WetRule() { return new Rule("wet", "state", 0.85, 0.2); }
        /// <summary>
        /// CorpseRule's second number, 0.02, is the smallest of these factories.
        /// </summary>
        private static Rule CorpseRule() { return new Rule("corpse", "buff", 0.35, 0.02); }
        /// <summary>
        /// ToolRule's first number, 0.6, lies between the 0.35 and 0.85 used elsewhere. Neither
        /// StandardRules nor UntypedRules contains it.
        /// </summary>
        private static Rule ToolRule() { return new Rule("tool", "tool", 0.6, 0.5); }
        /// <summary>
        /// ShoreRule and MountainFootRule share the group "place" and the same two numbers; only
        /// the id differs.
        /// </summary>
        private static Rule ShoreRule() { return new Rule("shore", "place", 0.85, 1d); }
        /// <summary>
        /// RainRule, group "weather", ends every shared rule list.
        /// </summary>
        private static Rule RainRule() { return new Rule("rain", "weather", 0.85, 0.15); }
        /// <summary>
        /// MountainFootRule is used by pathfinder-a1 alone.
        /// </summary>
        private static Rule MountainFootRule() { return new Rule("mountain-foot", "place", 0.85, 1d); }

        /// <summary>
        /// Seven rules, in a fixed order, for the most common case. There is no PlantedRule,
        /// ToolRule, ShoreRule or MountainFootRule.
        /// </summary>
        private static Rule[] StandardRules()
        {
            return new[] { TypeRule(), NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), RainRule() };
        }

        /// <summary>
        /// StandardRules without TypeRule, in the same order. It is used for entries with no
        /// targets, a single target, or where TypeRule is left out.
        /// </summary>
        private static Rule[] UntypedRules()
        {
            return new[] { NightRule(), EnemiesRule(), LifeRule(), WetRule(), CorpseRule(), RainRule() };
        }

        /// <summary>
        /// Six wood items, shared by woodcutter-a3 and the woodcutter's two sacrifice entries.
        /// </summary>
        private static Target[] WoodTargets()
        {
            // A new array and new Target objects are built on every call, so each template owns
            // its list and editing one in place cannot change another. The same holds for every
            // target factory below.
            return new[]
            {
                new Target("Обычная древесина", new[] { "Wood" }, 0, "Wood"),
                new Target("Цельная древесина", new[] { "RoundLog" }, 1, "Corewood"),
                new Target("Качественная древесина", new[] { "FineWood" }, 1, "Finewood"),
                new Target("Древняя кора", new[] { "ElderBark" }, 2, "Ancient Bark"),
                new Target("Древесина Иггдрасиля", new[] { "YggdrasilWood" }, 5, "Yggdrasil Wood"),
                new Target("Ясеневая древесина", new[] { "Blackwood" }, 6, "Ashwood")
            };
        }

        /// <summary>
        /// Stone, flint, obsidian, the metals and both nail kinds. The list backs smith crafting,
        /// upgrading and the smith's equipment sacrifice entries.
        /// </summary>
        private static Target[] GearMaterialTargets()
        {
            return new[]
            {
                new Target("Камень", new[] { "Stone" }, 0, "Stone"),
                new Target("Кремень", new[] { "Flint" }, 0, "Flint"),
                new Target("Обсидиан", new[] { "Obsidian" }, 3, "Obsidian"),
                new Target("Медь", new[] { "Copper" }, 1, "Copper"),
                new Target("Олово", new[] { "Tin" }, 1, "Tin"),
                new Target("Бронза", new[] { "Bronze" }, 1, "Bronze"),
                new Target("Железо", new[] { "Iron" }, 2, "Iron"),
                new Target("Серебро", new[] { "Silver" }, 3, "Silver"),
                new Target("Чёрный металл", new[] { "BlackMetal" }, 4, "Black Metal"),
                new Target("Огнеметалл", new[] { "Flametal", "FlametalNew" }, 6, "Ancient Metal"),
                new Target("Бронзовые гвозди", new[] { "BronzeNails" }, 1, "Bronze Nails"),
                new Target("Железные гвозди", new[] { "IronNails" }, 2, "Iron Nails")
            };
        }

        /// <summary>
        /// The smith's ingot sacrifice list. It is the inline smith-a3 list plus Bronze.
        /// </summary>
        private static Target[] IngotTargets()
        {
            return new[]
            {
                new Target("Медь", new[] { "Copper" }, 1, "Copper"),
                new Target("Олово", new[] { "Tin" }, 1, "Tin"),
                new Target("Бронза", new[] { "Bronze" }, 1, "Bronze"),
                new Target("Железо", new[] { "Iron" }, 2, "Iron"),
                new Target("Серебро", new[] { "Silver" }, 3, "Silver"),
                new Target("Чёрный металл", new[] { "BlackMetal" }, 4, "Black Metal"),
                new Target("Огнеметалл", new[] { "Flametal", "FlametalNew" }, 6, "Ancient Metal")
            };
        }

        /// <summary>
        /// Four ships with integers 0, 1, 4 and 6, shared by both shipwright entries.
        /// </summary>
        private static Target[] ShipTargets()
        {
            return new[]
            {
                new Target("Плот", new[] { "Raft" }, 0, "Raft"),
                new Target("Карве", new[] { "Karve" }, 1, "Karve"),
                new Target("Драккар", new[] { "VikingShip" }, 4, "Viking Ship"),
                new Target("Драккар пепельных земель", new[] { "VikingShip_Ashlands" }, 6, "Viking Ship Ashlands")
            };
        }

        /// <summary>
        /// Hides, meats, trophies and other animal drops. One target, the Asksvin hide, carries two
        /// keys. Shared by hunter-a2 and the hunter's two sacrifice entries.
        /// </summary>
        private static Target[] AnimalLootTargets()
        {
            return new[]
            {
                new Target("Обрывки кожи", new[] { "LeatherScraps" }, 0, "Leather Scraps"),
                new Target("Оленья шкура", new[] { "DeerHide" }, 0, "Deer Hide"),
                new Target("Перья", new[] { "Feathers" }, 0, "Feathers"),
                new Target("Мясо кабана", new[] { "RawMeat" }, 0, "Boar Meat"),
                new Target("Мясо оленя", new[] { "DeerMeat" }, 0, "Deer Meat"),
                new Target("Хвост никса", new[] { "NeckTail" }, 0, "Neck Tail"),
                new Target("Трофей кабана", new[] { "TrophyBoar" }, 0, "Boar Trophy"),
                new Target("Трофей оленя", new[] { "TrophyDeer" }, 0, "Deer Trophy"),
                new Target("Трофей никса", new[] { "TrophyNeck" }, 0, "Neck Trophy"),
                new Target("Мясо морского змея", new[] { "SerpentMeat" }, 2, "Serpent Meat"),
                new Target("Чешуя морского змея", new[] { "SerpentScale" }, 2, "Serpent Scale"),
                new Target("Трофей морского змея", new[] { "TrophySerpent" }, 2, "Serpent Trophy"),
                new Target("Волчья шкура", new[] { "WolfPelt" }, 3, "Wolf Pelt"),
                new Target("Мясо волка", new[] { "WolfMeat" }, 3, "Wolf Meat"),
                new Target("Волчий клык", new[] { "WolfFang" }, 3, "Wolf Fang"),
                new Target("Морозная железа", new[] { "FreezeGland" }, 3, "Freeze Gland"),
                new Target("Трофей волка", new[] { "TrophyWolf" }, 3, "Wolf Trophy"),
                new Target("Трофей дракончика", new[] { "TrophyHatchling" }, 3, "Drake Trophy"),
                new Target("Шкура быкозавра", new[] { "LoxPelt" }, 4, "Lox Pelt"),
                new Target("Мясо быкозавра", new[] { "LoxMeat" }, 4, "Lox Meat"),
                new Target("Трофей быкозавра", new[] { "TrophyLox" }, 4, "Lox Trophy"),
                new Target("Чешуйчатая шкура", new[] { "ScaleHide" }, 5, "Scale Hide"),
                new Target("Мясо зайца", new[] { "HareMeat" }, 5, "Hare Meat"),
                new Target("Мясо курицы", new[] { "ChickenMeat" }, 5, "Chicken Meat"),
                new Target("Шкура асксвина", new[] { "AskHide", "AsksvinHide" }, 6, "Asksvin Hide"),
                new Target("Хвост асксвина", new[] { "AsksvinMeat" }, 6, "Asksvin Tail"),
                new Target("Пузырь асксвина", new[] { "AskBladder" }, 6, "Asksvin Bladder"),
                new Target("Трофей асксвина", new[] { "TrophyAsksvin" }, 6, "Asksvin Trophy"),
                new Target("Мясо вольтура", new[] { "VoltureMeat" }, 6, "Volture Meat"),
                new Target("Трофей вольтура", new[] { "TrophyVolture" }, 6, "Volture Trophy"),
                new Target("Мясо костеглота", new[] { "BoneMawSerpentMeat" }, 6, "Bonemaw Meat"),
                new Target("Трофей костеглота", new[] { "TrophyBonemawSerpent" }, 6, "Bonemaw Trophy"),
                new Target("Медвежья шкура", new[] { "BjornHide" }, 1, "Bear Hide"),
                new Target("Мясо медведя", new[] { "BjornMeat" }, 1, "Bear Meat"),
                new Target("Медвежья лапа", new[] { "BjornPaw" }, 1, "Bear Paw"),
                new Target("Трофей медведя", new[] { "TrophyBjorn" }, 1, "Bear Trophy"),
                new Target("Яйцо вольтура", new[] { "VoltureEgg" }, 6, "Volture Egg"),
                new Target("Зуб костеглота", new[] { "BonemawSerpentTooth" }, 6, "Bone Maw Serpent Tooth")
            };
        }

        /// <summary>
        /// Hides, bones, feathers, thread and jute. The list backs armorer crafting, upgrading and
        /// the armorer's equipment sacrifice entries.
        /// </summary>
        private static Target[] ArmorMaterialTargets()
        {
            return new[]
            {
                new Target("Обрывки кожи", new[] { "LeatherScraps" }, 0, "Leather Scraps"),
                new Target("Оленья шкура", new[] { "DeerHide" }, 0, "Deer Hide"),
                new Target("Шкура тролля", new[] { "TrollHide" }, 1, "Troll Hide"),
                new Target("Волчья шкура", new[] { "WolfPelt" }, 3, "Wolf Pelt"),
                new Target("Шкура быкозавра", new[] { "LoxPelt" }, 4, "Lox Pelt"),
                new Target("Чешуйчатая шкура", new[] { "ScaleHide" }, 5, "Scale Hide"),
                new Target("Шкура асксвина", new[] { "AskHide", "AsksvinHide" }, 6, "Asksvin Hide"),
                new Target("Кости", new[] { "BoneFragments" }, 1, "Bone Fragments"),
                new Target("Перья", new[] { "Feathers" }, 0, "Feathers"),
                new Target("Льняная нить", new[] { "LinenThread" }, 4, "Linen Thread"),
                new Target("Красный джут", new[] { "JuteRed" }, 3, "Red Jute"),
                new Target("Синий джут", new[] { "JuteBlue" }, 5, "Blue Jute"),
                new Target("Медвежья шкура", new[] { "BjornHide" }, 1, "Bear Hide")
            };
        }

        /// <summary>
        /// A one-entry list used by the armorer's thread entries.
        /// </summary>
        private static Target[] ThreadTargets()
        {
            return new[] { new Target("Льняная нить", new[] { "LinenThread" }, 4, "Linen Thread") };
        }

        /// <summary>
        /// Five tamable animals. Every herder entry except the two sacrifice entries uses this
        /// list.
        /// </summary>
        private static Target[] TameAnimalTargets()
        {
            return new[]
            {
                new Target("Кабан", new[] { "Boar" }, 0, "Boar"),
                new Target("Волк", new[] { "Wolf" }, 3, "Wolf"),
                new Target("Быкозавр", new[] { "Lox" }, 4, "Lox"),
                new Target("Курица", new[] { "Hen" }, 5, "Hen"),
                new Target("Асксвин", new[] { "Asksvin" }, 6, "Asksvin")
            };
        }

        /// <summary>
        /// Meats, hides, feathers and eggs from the tamed animals, used by the herder's sacrifice
        /// entries.
        /// </summary>
        private static Target[] HerdProductTargets()
        {
            return new[]
            {
                new Target("Мясо кабана", new[] { "RawMeat" }, 0, "Boar Meat"),
                new Target("Обрывки кожи", new[] { "LeatherScraps" }, 0, "Leather Scraps"),
                new Target("Мясо волка", new[] { "WolfMeat" }, 3, "Wolf Meat"),
                new Target("Волчья шкура", new[] { "WolfPelt" }, 3, "Wolf Pelt"),
                new Target("Волчий клык", new[] { "WolfFang" }, 3, "Wolf Fang"),
                new Target("Мясо быкозавра", new[] { "LoxMeat" }, 4, "Lox Meat"),
                new Target("Шкура быкозавра", new[] { "LoxPelt" }, 4, "Lox Pelt"),
                new Target("Мясо курицы", new[] { "ChickenMeat" }, 5, "Chicken Meat"),
                new Target("Перья", new[] { "Feathers" }, 0, "Feathers"),
                new Target("Яйцо", new[] { "ChickenEgg" }, 5, "Egg"),
                new Target("Шкура асксвина", new[] { "AskHide", "AsksvinHide" }, 6, "Asksvin Hide"),
                new Target("Хвост асксвина", new[] { "AsksvinMeat" }, 6, "Asksvin Tail"),
                new Target("Пузырь асксвина", new[] { "AskBladder" }, 6, "Asksvin Bladder"),
                new Target("Яйцо асксвина", new[] { "AsksvinEgg" }, 6, "Asksvin Egg")
            };
        }

        /// <summary>
        /// Seven crops. The last two are mushrooms that also appear, with the same keys and
        /// integers, in ForageTargets.
        /// </summary>
        private static Target[] CropTargets()
        {
            return new[]
            {
                new Target("Морковь", new[] { "Carrot" }, 1, "Carrot"),
                new Target("Репа", new[] { "Turnip" }, 2, "Turnip"),
                new Target("Лук", new[] { "Onion" }, 3, "Onion"),
                new Target("Ячмень", new[] { "Barley" }, 4, "Barley"),
                new Target("Лён", new[] { "Flax" }, 4, "Flax"),
                new Target("Йотунские побеги", new[] { "MushroomJotunPuffs" }, 5, "Jotun Puffs"),
                new Target("Магические грибы", new[] { "MushroomMagecap" }, 5, "Magecap")
            };
        }

        /// <summary>
        /// Every cooked meat and prepared dish in one list. It backs cook-a1 and the cook's
        /// sacrifice entries. Its integers are not sorted: Bjorn meat (1) and the muckshake (2)
        /// follow several 6s.
        /// </summary>
        private static Target[] MealTargets()
        {
            return new[]
            {
                new Target("Приготовленное мясо кабана", new[] { "CookedMeat" }, 0, "Cooked Boar Meat"),
                new Target("Приготовленное мясо оленя", new[] { "CookedDeerMeat" }, 0, "Cooked Deer Meat"),
                new Target("Жареный хвост никса", new[] { "NeckTailGrilled" }, 0, "Grilled Neck Tail"),
                new Target("Приготовленная рыба", new[] { "FishCooked" }, 0, "Cooked Fish"),
                new Target("Морковный суп", new[] { "CarrotSoup" }, 1, "Carrot Soup"),
                new Target("Королевский джем", new[] { "QueensJam" }, 1, "Queen's Jam"),
                new Target("Мясной фарш", new[] { "MinceMeatSauce" }, 1, "Minced Meat Sauce"),
                new Target("Оленье рагу", new[] { "DeerStew" }, 1, "Deer Stew"),
                new Target("Вяленое мясо кабана", new[] { "BoarJerky" }, 1, "Boar Jerky"),
                new Target("Чёрный суп", new[] { "BlackSoup" }, 2, "Black Soup"),
                new Target("Колбаски", new[] { "Sausages" }, 2, "Sausages"),
                new Target("Рагу из репы", new[] { "TurnipStew" }, 2, "Turnip Stew"),
                new Target("Приготовленное мясо морского змея", new[] { "SerpentMeatCooked" }, 2, "Cooked Serpent Meat"),
                new Target("Рагу из морского змея", new[] { "SerpentStew" }, 2, "Serpent Stew"),
                new Target("Приготовленное мясо волка", new[] { "CookedWolfMeat" }, 3, "Cooked Wolf Meat"),
                new Target("Волчий шашлык", new[] { "WolfMeatSkewer" }, 3, "Wolf Skewer"),
                new Target("Вяленое мясо волка", new[] { "WolfJerky" }, 3, "Wolf Jerky"),
                new Target("Луковый суп", new[] { "OnionSoup" }, 3, "Onion Soup"),
                new Target("Ледяной крем", new[] { "Eyescream" }, 3, "Eyescream"),
                new Target("Приготовленное мясо быкозавра", new[] { "CookedLoxMeat" }, 4, "Cooked Lox Meat"),
                new Target("Пирог с мясом быкозавра", new[] { "LoxPie" }, 4, "Lox Meat Pie"),
                new Target("Хлеб", new[] { "Bread" }, 4, "Bread"),
                new Target("Рыбные рулеты", new[] { "FishWraps" }, 4, "Fish Wraps"),
                new Target("Кровяной пудинг", new[] { "BloodPudding" }, 4, "Blood Pudding"),
                new Target("Приготовленное мясо зайца", new[] { "CookedHareMeat" }, 5, "Cooked Hare Meat"),
                new Target("Приготовленное мясо курицы", new[] { "CookedChickenMeat" }, 5, "Cooked Chicken Meat"),
                new Target("Приготовленное мясо искателя", new[] { "CookedBugMeat" }, 5, "Cooked Seeker Meat"),
                new Target("Салат", new[] { "Salad" }, 5, "Salad"),
                new Target("Грибной омлет", new[] { "MushroomOmelette" }, 5, "Mushroom Omelette"),
                new Target("Курица в меду", new[] { "HoneyGlazedChicken" }, 5, "Honey Glazed Chicken"),
                new Target("Рыба с хлебом", new[] { "FishAndBread" }, 5, "Fish 'n' Bread"),
                new Target("Заливное из искателя", new[] { "SeekerAspic" }, 5, "Seeker Aspic"),
                new Target("Каша Иггдрасиля", new[] { "YggdrasilPorridge" }, 5, "Yggdrasil Porridge"),
                new Target("Фаршированный гриб", new[] { "MagicallyStuffedShroom" }, 5, "Stuffed Mushroom"),
                new Target("Мясное ассорти", new[] { "MeatPlatter" }, 5, "Meat Platter"),
                new Target("Заячье рагу", new[] { "MisthareSupreme" }, 5, "Misthare Supreme"),
                new Target("Приготовленный хвост асксвина", new[] { "CookedAsksvinMeat" }, 6, "Cooked Asksvin Tail"),
                new Target("Приготовленное мясо вольтура", new[] { "CookedVoltureMeat" }, 6, "Cooked Volture Meat"),
                new Target("Приготовленное мясо костеглота", new[] { "CookedBoneMawSerpentMeat" }, 6, "Cooked Bonemaw Meat"),
                new Target("Пикантный пирог", new[] { "PiquantPie" }, 6, "Piquant Pie"),
                new Target("Огненное рагу", new[] { "FierySvinstew" }, 6, "Fiery Svinstew"),
                new Target("Острый мармелад", new[] { "SpicyMarmalade" }, 6, "Spicy Marmalade"),
                new Target("Пюре из мяса", new[] { "MashedMeat" }, 6, "Mashed Meat"),
                new Target("Приготовленное мясо медведя", new[] { "CookedBjornMeat" }, 1, "Cooked Bear Meat"),
                new Target("Грязевой коктейль", new[] { "ShocklateSmoothie" }, 2, "Muckshake"),
                new Target("Обжигающая смесь", new[] { "ScorchingMedley" }, 6, "Scorching Medley"),
                new Target("Пирог с жареной корочкой", new[] { "RoastedCrustPie" }, 6, "Roasted Crust Pie"),
                new Target("Шипящий ягодный отвар", new[] { "SizzlingBerryBroth" }, 6, "Sizzling Berry Broth"),
                new Target("Искрящийся грибной коктейль", new[] { "SparklingShroomshake" }, 6, "Sparkling Shroomshake"),
                new Target("Маринованная зелень", new[] { "MarinatedGreens" }, 6, "Marinated Greens")
            };
        }

        /// <summary>
        /// Keys are numbered fish identifiers, one with a "_cave" suffix. Northern Salmon carries
        /// integer 7, the only 7 in the file, so the integers here span 0 to 7.
        /// </summary>
        private static Target[] FishTargets()
        {
            return new[]
            {
                new Target("Окунь", new[] { "Fish1" }, 0, "Perch"),
                new Target("Щука", new[] { "Fish2" }, 0, "Pike"),
                new Target("Рыба-тролль", new[] { "Fish5" }, 1, "Trollfish"),
                new Target("Гигантская сельдь", new[] { "Fish6" }, 2, "Giant Herring"),
                new Target("Тунец", new[] { "Fish3" }, 2, "Tuna"),
                new Target("Коралловая треска", new[] { "Fish8" }, 2, "Coral Cod"),
                new Target("Тетра", new[] { "Fish4_cave" }, 3, "Tetra"),
                new Target("Иглобрюх", new[] { "Fish12" }, 4, "Pufferfish"),
                new Target("Удильщик", new[] { "Fish9" }, 5, "Anglerfish"),
                new Target("Магмовая рыба", new[] { "Fish11" }, 6, "Magmafish"),
                new Target("Групер", new[] { "Fish7" }, 4, "Grouper"),
                new Target("Северный лосось", new[] { "Fish10" }, 7, "Northern Salmon")
            };
        }

        /// <summary>
        /// Wild berries, mushrooms and plants, shared by forager-a1 and the forager's sacrifice
        /// entries. forager-a2 and forager-a3 pick subsets of it.
        /// </summary>
        private static Target[] ForageTargets()
        {
            return new[]
            {
                new Target("Малина", new[] { "Raspberry" }, 0, "Raspberries"),
                new Target("Гриб", new[] { "Mushroom" }, 0, "Mushroom"),
                new Target("Одуванчик", new[] { "Dandelion" }, 0, "Dandelion"),
                new Target("Черника", new[] { "Blueberries" }, 1, "Blueberries"),
                new Target("Жёлтый гриб", new[] { "MushroomYellow" }, 1, "Yellow Mushroom"),
                new Target("Чертополох", new[] { "Thistle" }, 1, "Thistle"),
                new Target("Морошка", new[] { "Cloudberry" }, 4, "Cloudberries"),
                new Target("Йотунские побеги", new[] { "MushroomJotunPuffs" }, 5, "Jotun Puffs"),
                new Target("Магические грибы", new[] { "MushroomMagecap" }, 5, "Magecap"),
                new Target("Дымный гриб", new[] { "MushroomSmokePuff" }, 6, "Smoke Puff"),
                new Target("Папоротник", new[] { "Fiddleheadfern" }, 6, "Fiddlehead"),
                new Target("Гроздь винограда", new[] { "Vineberry" }, 6, "Vineberry Cluster")
            };
        }

        /// <summary>
        /// Meads and potions with integers 1 to 6, not sorted: the last seven drinks restart at 1.
        /// </summary>
        private static Target[] MeadTargets()
        {
            return new[]
            {
                new Target("Малая лечебная медовуха", new[] { "MeadHealthMinor" }, 1, "Minor Healing Mead"),
                new Target("Малая медовуха выносливости", new[] { "MeadStaminaMinor" }, 1, "Minor Stamina Mead"),
                new Target("Медовуха сопротивления яду", new[] { "MeadPoisonResist" }, 1, "Poison Resistance Mead"),
                new Target("Вкусная медовуха", new[] { "MeadTasty" }, 1, "Tasty Mead"),
                new Target("Средняя лечебная медовуха", new[] { "MeadHealthMedium" }, 2, "Medium Healing Mead"),
                new Target("Медовуха сопротивления холоду", new[] { "MeadFrostResist" }, 2, "Frost Resistance Mead"),
                new Target("Средняя медовуха выносливости", new[] { "MeadStaminaMedium" }, 3, "Medium Stamina Mead"),
                new Target("Медовуха сопротивления огню", new[] { "BarleyWine" }, 4, "Fire Resistance Barley Wine"),
                new Target("Сильная лечебная медовуха", new[] { "MeadHealthMajor" }, 5, "Major Healing Mead"),
                new Target("Длительная медовуха выносливости", new[] { "MeadStaminaLingering" }, 5, "Lingering Stamina Mead"),
                new Target("Малая медовуха эйтра", new[] { "MeadEitrMinor" }, 5, "Minor Eitr Mead"),
                new Target("Длительная лечебная медовуха", new[] { "MeadHealthLingering" }, 6, "Lingering Healing Mead"),
                new Target("Длительная медовуха эйтра", new[] { "MeadEitrLingering" }, 6, "Lingering Eitr Mead"),
                new Target("Тоник Рататоска", new[] { "MeadHasty" }, 1, "Tonic of Ratatosk"),
                new Target("Медовуха тролльей выносливости", new[] { "MeadStrength" }, 1, "Mead of Troll Endurance"),
                new Target("Настой Вананидира", new[] { "MeadSwimmer" }, 2, "Draught of Vananidir"),
                new Target("Медовуха берсерка", new[] { "MeadBzerker" }, 2, "Berserkir Mead"),
                new Target("Напиток шёпота животных", new[] { "MeadTamer" }, 3, "Brew of Animal Whispers"),
                new Target("Настой против жала", new[] { "MeadBugRepellent" }, 4, "Anti-Sting Concoction"),
                new Target("Медовуха лёгкого шага", new[] { "MeadLightfoot" }, 5, "Lightfoot Mead")
            };
        }

        /// <summary>
        /// One target per biome with integers 0 to 6. Keys are stored exactly as written, and their
        /// casing varies between entries such as "forest" and "AshLands".
        /// </summary>
        private static Target[] BiomeTargets()
        {
            return new[]
            {
                new Target("Луга", new[] { "Meadows" }, 0, "Meadows"),
                new Target("Чёрный лес", new[] { "forest" }, 1, "Forest"),
                new Target("Болота", new[] { "Swamp" }, 2, "Swamp"),
                new Target("Горы", new[] { "Mountain" }, 3, "Mountain"),
                new Target("Равнины", new[] { "Plains" }, 4, "Plains"),
                new Target("Туманные земли", new[] { "Mistlands" }, 5, "Mistlands"),
                new Target("Пепельные земли", new[] { "AshLands" }, 6, "Ash Lands")
            };
        }

        /// <summary>
        /// Five valuables shared by the delver's sacrifice entries, all also present in delver-a2's
        /// list.
        /// </summary>
        private static Target[] ValuableTargets()
        {
            return new[]
            {
                new Target("Монета", new[] { "Coins" }, 1, "Coins"),
                new Target("Рубин", new[] { "Ruby" }, 1, "Ruby"),
                new Target("Янтарь", new[] { "Amber" }, 1, "Amber"),
                new Target("Янтарная жемчужина", new[] { "AmberPearl" }, 1, "Amber Pearl"),
                new Target("Серебряное ожерелье", new[] { "SilverNecklace" }, 2, "Silver Necklace")
            };
        }

        /// <summary>
        /// A single refined eitr target with integer 5, used by both runecarver entries.
        /// </summary>
        private static Target[] EitrTargets()
        {
            return new[] { new Target("Очищенный эйтр", new[] { "Eitr" }, 5, "Refined Eitr") };
        }
    }
}
