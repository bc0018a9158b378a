/*
 * Reads item data from the "EpicLoot" assembly through reflection and turns it into plain Info,
 * Effect, SetPiece and SetBonus objects for our tooltip layout. It also changes how that mod's
 * tooltip box measures width. Look finds the assembly once. Find scans every type for a static
 * method by name, parameter count and first parameter type name, and caches both hits and misses.
 * Call invokes the method and turns any failure into null. Of is the entry point: it reads the
 * magic part first and then, through SetOf, the set part. EpicLootTooltipLayout is patched only
 * when TooltipBox.Fit exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Связь с модом «Epic Loot», пока он есть: через рефлексию читает его редкость, свойства,
    // гнёзда и комплекты, чтобы они попали в нашу вёрстку.
    public static class EpicLootBridge
    {
        /// <summary>
        /// Keyed by "name/args/first"; a null result is stored too, so a missing method is scanned
        /// for and reported only once per key.
        /// </summary>
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Caches GetType results by full name, including null for types that are not there.
        /// </summary>
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        /// <summary>
        /// Set before the scan, so the assembly search runs only once; an assembly loaded after the
        /// first check is never picked up.
        /// </summary>
        static bool looked;
        static Assembly home;

        public static bool Present
        {
            get
            {
                Look();
                return home != null;
            }
        }

        #region Чтение мода

        static void Look()
        {
            if (looked)
                return;
            looked = true;
            // Matches the assembly by its simple name only, and takes the first match.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name != "EpicLoot")
                    continue;
                home = a;
                break;
            }
            if (home == null)
                return;
            Plugin.Log?.LogInfo("[Item tooltip] Epic Loot найден: его редкость, свойства, гнёзда и комплекты идут в нашу вёрстку.");
        }

        static Type T(string full)
        {
            Look();
            if (home == null)
                return null;
            if (types.TryGetValue(full, out var have))
                return have;
            var t = home.GetType(full, false);
            types[full] = t;
            return t;
        }

        /// <summary>
        /// The first argument is compared with the parameter type's short Name, without its
        /// namespace, and null accepts any first parameter. The first match in GetTypes order wins,
        /// so overloads with the same name, count and first type cannot be told apart.
        /// </summary>
        static MethodInfo Find(string name, int args, string first = null)
        {
            Look();
            if (home == null)
                return null;
            // A null first concatenates as empty, so Find("GetSetItemColor", 0, null) uses the key
            // "GetSetItemColor/0/".
            var key = name + "/" + args + "/" + first;
            if (methods.TryGetValue(key, out var have))
                return have;
            MethodInfo found = null;
            try
            {
                foreach (var t in home.GetTypes())
                {
                    foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    {
                        if (m.Name != name)
                            continue;
                        var p = m.GetParameters();
                        if (p.Length != args)
                            continue;
                        if (first != null && (p.Length == 0 || p[0].ParameterType.Name != first))
                            continue;
                        found = m;
                        break;
                    }
                    if (found != null)
                        break;
                }
            }
            catch (Exception e)
            {
                // GetTypes or GetMethods throwing ends the whole scan; found stays null and that
                // null is cached like any other miss.
                LogOnce.Say("[Item tooltip]", "Epic Loot не читается: " + e.Message, true);
            }
            if (found == null)
                LogOnce.Say("[Item tooltip]", "Epic Loot: не нашёлся " + name + "/" + args, true);
            methods[key] = found;
            return found;
        }

        /// <summary>
        /// Returns null both when the method is missing or throws and when it really returns null,
        /// so callers treat all three cases alike.
        /// </summary>
        static object Call(string name, int args, string first, params object[] with)
        {
            var m = Find(name, args, first);
            if (m == null)
                return null;
            try
            {
                return m.Invoke(null, with);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for a public instance field first and then a public property of the same name; a
        /// null object or a missing member gives null.
        /// </summary>
        static object Get(object on, string field)
        {
            if (on == null)
                return null;
            var t = on.GetType();
            var f = t.GetField(field, BindingFlags.Public | BindingFlags.Instance);
            if (f != null)
                return f.GetValue(on);
            var p = t.GetProperty(field, BindingFlags.Public | BindingFlags.Instance);
            return p != null ? p.GetValue(on, null) : null;
        }

        // Цвет редкости — тот же, что в надписи сверху.
        static Color Tone(object rarity)
        {
            // Falls back to white when the colour call fails, returns an empty string, or returns
            // text that does not parse as an HTML colour.
            var hex = Call("GetRarityColor", 1, "ItemRarity", rarity) as string;
            var got = Color.white;
            return !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out var c) ? c : got;
        }

        // Локализует «$se_...»; строка без ключа идёт как есть.
        static string Words(string raw)
        {
            return string.IsNullOrEmpty(raw) ? "" : Localization.instance != null ? Localization.instance.Localize(raw) : raw;
        }

        #endregion

        #region Свойства и сборка

        public sealed class Effect
        {
            public string Text;
            public string Detail;
            public Color Tint;
            public string Kind;
            public bool Socketed;
            public bool Empty;
        }

        public sealed class SetPiece
        {
            public string Name;
            public bool Worn;
        }

        public sealed class SetBonus
        {
            public int Need;
            public string Text;
            public bool Reached;
        }

        public sealed class Info
        {
            public bool Magic;
            public string RarityName;
            public string DisplayName;
            public string TypeName;
            public Color RarityTint;
            public readonly List<Effect> Effects = new List<Effect>();
            public int Sockets;
            public readonly List<Effect> Socketed = new List<Effect>();
            public int Used;
            public string SetName;
            public int SetWorn;
            public int SetSize;
            public Color SetTint;
            public readonly List<SetPiece> SetPieces = new List<SetPiece>();
            public readonly List<SetBonus> SetBonuses = new List<SetBonus>();

            public bool AnySet => SetSize > 0 && !string.IsNullOrEmpty(SetName);
        }

        // Всё, что нужно вёрстке, одним проходом: обычный предмет вернётся null.
        public static Info Of(ItemDrop.ItemData item, bool details)
        {
            // Calls Present, so the first tooltip is what triggers the assembly search.
            if (item == null || !Present)
                return null;
            var gear = Call("GetMagicItem", 1, "ItemData", item);
            // A missing IsSetItem or a null result casts to a null bool? and counts as false.
            var mundane = (bool?)Call("IsSetItem", 1, "ItemData", item) == true;
            if (gear == null && !mundane)
                return null;

            var info = new Info();
            if (gear != null)
            {
                info.Magic = true;
                var rarity = Get(gear, "Rarity");
                info.RarityTint = Tone(rarity);
                info.RarityName = Words(Call("GetRarityDisplayName", 1, "ItemRarity", rarity) as string);
                info.DisplayName = Words(Call("GetDisplayName", 1, "ItemData", item) as string);
                // Passed down to Made for the effect text calls; it stays null when the member is
                // missing.
                var legendary = Get(gear, "LegendaryID") as string;// есть только у легендарок
                // Looked up on the runtime type of the magic item object; if it is missing or the
                // call throws, TypeName stays null.
                var typeName = gear.GetType().GetMethod("GetItemTypeName", BindingFlags.Public | BindingFlags.Instance);
                if (typeName != null)
                {
                    try
                    {
                        info.TypeName = Words(typeName.Invoke(gear, new[] { item }) as string);
                    }
                    catch (Exception)
                    {
                    }
                }
                foreach (var e in Each(Get(gear, "Effects")))
                    info.Effects.Add(Made(e, rarity, legendary, details, info.RarityTint, info.RarityName, false));
                // A missing SocketCount member gives 0 sockets.
                info.Sockets = (int?)Get(gear, "SocketCount") ?? 0;
                foreach (var slot in Each(Get(gear, "Sockets")))
                {
                    var effect = Get(slot, "Effect");
                    var from = Get(slot, "SourceRarity");
                    var hue = Tone(from);
                    var pale = Words(Call("GetRarityDisplayName", 1, "ItemRarity", from) as string);
                    // A shard without an effect still fills a slot and counts toward Used.
                    if (effect != null)
                        info.Socketed.Add(Made(effect, from, null, details, hue, pale, true));
                    else
                        info.Socketed.Add(new Effect { Text = L.Id("ui.item.socket-no-effect", "Shard without an effect"), Tint = hue, Kind = pale, Socketed = true });
                }
                // Counted before the padding step. For example, SocketCount 3 with one filled slot
                // gives Used 1 and two grey Empty entries, so Socketed ends with 3 entries. If
                // there are more slot entries than SocketCount, nothing is padded.
                info.Used = info.Socketed.Count;
                for (var i = info.Used; i < info.Sockets; i++)
                    info.Socketed.Add(new Effect { Text = L.Id("ui.item.empty-socket", "Empty socket"), Tint = new Color(0.55f, 0.55f, 0.55f), Empty = true, Socketed = true });
            }
            if (mundane)
                SetOf(info, item);
            // A set item whose set lookup fails and that has no magic part still comes back as
            // null.
            return info.Magic || info.AnySet ? info : null;
        }

        /// <summary>
        /// Tries the four-argument GetEffectText with the legendary ID first. If that overload is
        /// missing or returns null, it falls back to the three-argument one. The detail block is
        /// fetched only when details is set. An empty text finally falls back to the effect's raw
        /// EffectType, or "".
        /// </summary>
        static Effect Made(object effect, object rarity, string legendary, bool details, Color tint, string kind, bool socketed)
        {
            var made = new Effect { Tint = tint, Kind = kind, Socketed = socketed };
            made.Text = Words(Call("GetEffectText", 4, "MagicItemEffect", effect, rarity, false, legendary) as string ??
                              Call("GetEffectText", 3, "MagicItemEffect", effect, rarity, false) as string);
            if (details)
                made.Detail = Words(Call("GetEffectDetailBlock", 5, "MagicItemEffect", effect, rarity, legendary, null, "") as string);
            if (string.IsNullOrEmpty(made.Text))
                made.Text = Get(effect, "EffectType") as string ?? "";
            return made;
        }

        // Предмет комплекта: к какому комплекту относится, из скольких он собран и кто из них
        // сейчас надет; бонусы комплекта — с их числами.
        static void SetOf(Info info, ItemDrop.ItemData item)
        {
            // GetSetID takes the item and a by-ref bool; reflection writes the by-ref value back
            // into read[1], which is read after Invoke.
            var idFinder = Find("GetSetID", 2, "ItemData");
            if (idFinder == null)
                return;
            var read = new object[] { item, false };
            string id;
            try
            {
                id = idFinder.Invoke(null, read) as string;
            }
            catch (Exception)
            {
                return;
            }
            if (string.IsNullOrEmpty(id))
                return;
            // Taken from read[1] after the call, not from the initial false.
            var mundane = (bool?)read[1] == true;
            info.SetSize = (int?)Call("GetSetSize", 3, "ItemData", item, id, mundane) ?? 0;
            info.SetName = Words(Call("GetSetDisplayName", 2, "ItemData", item, mundane) as string);
            var hex = Call("GetSetItemColor", 0, null) as string;
            // When the mod gives no usable colour, a fixed light blue is used.
            info.SetTint = !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out var color) ? color : new Color(0.66f, 0.84f, 0.95f);

            object pieces = null;
            // With no local player, or when this lookup fails, pieces stays null: SetWorn stays 0
            // and every piece is shown as not worn.
            var wornFinder = Find("GetEquippedSetPieces", 2, "Player");
            if (wornFinder != null && Player.m_localPlayer != null)
            {
                try
                {
                    pieces = wornFinder.Invoke(null, new object[] { Player.m_localPlayer, id });
                }
                catch (Exception)
                {
                }
            }
            // Counts only the non-null entries, because Each skips nulls.
            foreach (var _ in Each(pieces))
                info.SetWorn++;
            foreach (var piece in Each(Call("GetSetPieces", 2, "String", id, mundane)))
            {
                if (!(piece is string name) || name.Length == 0)
                    continue;
                // Only checked when the equipped list exists; a null result from IsSetItemEquipped
                // counts as not worn.
                var worn = pieces != null && (bool?)Call("IsSetItemEquipped", 3, null, pieces, name, mundane) == true;
                info.SetPieces.Add(new SetPiece { Name = Words(PieceName(name, mundane)), Worn = worn });
            }
            // Any missing link in the chain (set info, SetBonuses) makes Each yield nothing, so
            // the set then has no bonuses.
            foreach (var bonus in Each(Get(Call("GetLegendarySetInfo", 1, "ItemData", item), "SetBonuses")))
            {
                var need = (int?)Get(bonus, "Count") ?? 0;
                var effect = Get(bonus, "Effect");
                var kind = Get(effect, "Type") as string;
                var values = Get(effect, "Values");
                // Uses the MinValue of the effect's value range; with no Values, or no MinValue,
                // the number is 0.
                var roll = values != null ? (float?)Get(values, "MinValue") ?? 0f : 0f;
                // TryGet writes the definition into tryGetArgs[1] as its out parameter.
                var tryGetArgs = new object[] { kind, null };
                // Resolved once through the Find cache, even though it sits inside the loop.
                var definitions = Find("TryGet", 2, "String");
                string text = null;
                if (definitions != null && kind != null)
                {
                    try
                    {
                        if ((bool)definitions.Invoke(null, tryGetArgs))
                            text = Call("GetEffectText", 2, "MagicItemEffectDefinition", tryGetArgs[1], roll) as string;
                    }
                    catch (Exception)
                    {
                    }
                }
                // Bonuses without text are dropped. Reached compares pieces worn with pieces
                // needed, so 2 worn against a need of 3 gives false.
                if (!string.IsNullOrEmpty(text))
                    info.SetBonuses.Add(new SetBonus { Need = need, Text = Words(text), Reached = info.SetWorn >= need });
            }
        }

        // Обычная версия комплекта идёт под своим именем; легендарная берёт имя из TryGetLegendaryInfo.
        static string PieceName(string raw, bool mundane)
        {
            if (mundane)
                return raw;
            // TryGetLegendaryInfo fills read[1] through its out parameter; any failure falls back
            // to the raw ID.
            var read = new object[] { raw, null };
            var lookup = Find("TryGetLegendaryInfo", 2, "String");
            if (lookup == null)
                return raw;
            try
            {
                if ((bool)lookup.Invoke(null, read))
                    return Get(read[1], "Name") as string ?? raw;
            }
            catch (Exception)
            {
            }
            return raw;
        }

        /// <summary>
        /// Anything that is not enumerable, including null, yields nothing, and null elements are
        /// skipped, so callers can chain reflection results without null checks.
        /// </summary>
        static IEnumerable Each(object list)
        {
            if (list is IEnumerable all)
                foreach (var one in all)
                {
                    if (one != null)
                        yield return one;
                }
        }

        #endregion
    }

    // Патч TooltipBox.Fit из Epic Loot: если в облачке наша вёрстка, ширина берётся нашей,
    // а не preferredWidth надписи. Метод не найдётся — не будет и патча.
    [HarmonyPatch]
    internal static class EpicLootTooltipLayout
    {
        /// <summary>
        /// Resolved when the class is initialised, and must match the signature Fit(Vector2, ref
        /// Vector2); null turns off the patch and Invalidate.
        /// </summary>
        internal static readonly MethodInfo Fit = FindFit();

        static MethodInfo FindFit()
        {
            var tooltipBox = AccessTools.TypeByName("EpicLoot.TooltipBox");
            return tooltipBox == null ? null : AccessTools.Method(tooltipBox, "Fit", new[] { typeof(Vector2), typeof(Vector2).MakeByRefType() });
        }

        static readonly FieldInfo FittedText = Fit != null ? AccessTools.Field(Fit.DeclaringType, "fittedText") : null;

        // Сбрасывает fittedText у облачка, чтобы Fit измерил его заново.
        internal static void Invalidate(TMP_Text text)
        {
            if (FittedText == null)
                return;
            // Searches the text's parents for a TooltipBox and clears its cached field; text
            // itself must not be null.
            var box = text.GetComponentInParent(Fit.DeclaringType);
            if (box != null)
                FittedText.SetValue(box, null);
        }

        /// <summary>
        /// When false, Harmony skips this patch, so a missing Fit method only disables the layout
        /// fix.
        /// </summary>
        static bool Prepare() => Fit != null;
        static MethodBase TargetMethod() => Fit;

        // Каждое чтение preferredWidth в Fit идёт через PreferredWidth.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var get = AccessTools.PropertyGetter(typeof(TMP_Text), "preferredWidth");
            var mine = AccessTools.Method(typeof(EpicLootTooltipLayout), nameof(PreferredWidth));
            foreach (var code in instructions)
            {
                // The getter call on the instance becomes a static call that takes that same
                // instance as its one argument, so the stack stays the same. The opcode is set to
                // Call because the replacement is static.
                if (code.Calls(get))
                {
                    code.opcode = OpCodes.Call;
                    code.operand = mine;
                }
                yield return code;
            }
        }

        internal static float PreferredWidth(TMP_Text text)
        {
            // Only when ItemTooltip.Wanted is set and the text has a direct child named
            // PT_ItemBody does the box get a fixed width of 400; every other text is measured as
            // before.
            if (ItemTooltip.Wanted && text.transform.Find("PT_ItemBody") != null)
                return 400f;
            return text.preferredWidth;
        }
    }
}
