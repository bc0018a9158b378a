/*
 * Discounts building costs for the local player, stores per-piece build data in each piece's ZDO,
 * and uses that data for refunds, rain wear, roof checks and support loss. Placement runs through
 * PlacePiece, where Place fixes the paid factor. ConsumeResources (Pay) charges by that factor,
 * and SetCreator (Created) writes the factor, the rain reduction and the floor-as-roof flag to the
 * ZDO. PaidRequirements reads them back when DropResources refunds. Several patches swap
 * Piece.m_resources for a discounted copy and restore it in a finalizer, so the piece's recipe is
 * changed only for the patched call. The local player's own pieces use current stats and other
 * pieces use the author's stored flags, which Wear's prefix keeps current while the author owns
 * the ZDO.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Узлы экономики стройки: скидка на стоимость, защита от дождя, пол как крыша и облегчённая
    // рама. Всё привязано к автору постройки: фактор оплаты фиксируется в ZDO при размещении,
    // для чужих построек значения читаются из ZDO, записанного автором.
    public static class BuildingEconomy
    {
        /// <summary>
        /// Price multiplier for the placement in progress. Place sets it to 1 minus the local
        /// discount, so a 0.3 discount gives 0.7, and Created writes it to the ZDO. A value of 1
        /// means full price.
        /// </summary>
        static float paidFactor = 1f;

        // Фактор, с которым Piece был построен в кадре размещения; оплата в том же кадре
        // читает его, чтобы списать ровно столько же.
        static int placedFrame = -1;
        static float placedFactor = 1f;

        /// <summary>
        /// Undiscounted recipes stashed by Have's prefix while a piece's m_resources holds the
        /// discounted copy. Original reads them, and Have's finalizer removes the entry.
        /// </summary>
        static readonly Dictionary<Piece, Piece.Requirement[]> originals = new Dictionary<Piece, Piece.Requirement[]>();

        // Ключи ZDO: фактор оплаты, снижение от дождя и пол как крыша, записанные автором постройки.
        const string Paid = "PT_BuildPaidFactor";
        const string Rain = "PT_BuildRainReduction";
        const string Floor = "PT_FloorRoof";

        // Пометка бесплатной постройки: при разборе она ничего не возвращает.
        const string Free = "PT_BuildSaved";
        /// <summary>
        /// Piece whose creator was just set by the local player, with the frame it happened in.
        /// MarkFree acts on it only within that same frame.
        /// </summary>
        static Piece lastPlaced;
        static int lastPlacedFrame = -1;

        // Флаг облегчённой рамы автора постройки.
        const string Light = "pt.lightframe";

        /// <summary>
        /// Player inside the current PlacePiece call. Created writes ZDO data only when this is the
        /// local player, and Place restores the previous value afterwards.
        /// </summary>
        static Player placing;
        /// <summary>
        /// Piece passed to the local player's latest PlacePiece. Pay compares its m_resources with
        /// the array being consumed to recognise the placement charge.
        /// </summary>
        static Piece placedPiece;

        /// <summary>
        /// Stats of the current progress, or null when there is none; every caller treats null as
        /// no bonus.
        /// </summary>
        static StatSet S
        {
            get { return Progress.Current?.Stats; }
        }

        // Стоимость со скидкой; скидка не больше половины.
        public static int Cost(int original, float reduction)
        {
            // Zero or negative amounts cost nothing. The epsilon keeps float error from rounding a
            // whole result up: 10 with 0.3 gives 6.99999 and so 7, and 5 with 0.3 gives 3.5 and so
            // 4. A 0.8 reduction is clamped to 0.5, so 10 costs 5.
            if (original <= 0) return 0;
            return Mathf.CeilToInt(original * (1f - Mathf.Clamp(reduction, 0f, 0.5f)) - 1e-5f);
        }

        // Копия рецепта с подменёнными суммами; оригинал не трогаем.
        public static Piece.Requirement[] Requirements(Piece.Requirement[] original, float reduction)
        {
            // With no discount or a null recipe, the input array itself is returned, not a copy.
            if (original == null || reduction <= 0f) return original;
            var result = new Piece.Requirement[original.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var requirement = original[i];
                // Null entries stay null in the copy, which keeps the indexes aligned with the
                // original.
                if (requirement == null) continue;
                // Only m_amount is discounted; the per-level amount and the other fields are
                // copied as they are.
                result[i] = new Piece.Requirement
                {
                    m_resItem = requirement.m_resItem,
                    m_amount = Cost(requirement.m_amount, reduction),
                    m_amountPerLevel = requirement.m_amountPerLevel,
                    m_extraAmountOnlyOneIngredient = requirement.m_extraAmountOnlyOneIngredient,
                    m_upgraderResource = requirement.m_upgraderResource,
                    m_recover = requirement.m_recover,
                };
            }
            return result;
        }

        // Скидка действует только для локального игрока.
        static float Reduction(Player p)
        {
            // Other players get no discount, so patches that run for remote players leave their
            // costs untouched. The stat is clamped to the same 0.5 cap that Cost uses.
            if (p != Player.m_localPlayer) return 0f;
            return Mathf.Clamp(S?.Get(Stat.BuildCostReductionPct) ?? 0f, 0f, 0.5f);
        }

        static Piece.Requirement[] Original(Piece p)
        {
            Piece.Requirement[] original;
            // Falls back to the current m_resources when no stash exists, for example when Have's
            // prefix found no discount.
            return originals.TryGetValue(p, out original) && original != null ? original : p.m_resources;
        }

        // Помечает только что размещённую постройку как бесплатную.
        public static void MarkFree()
        {
            // Acts only in the frame in which Created recorded the piece, so a later call cannot
            // mark an older piece; only the ZDO owner writes the flag.
            if (lastPlaced == null || lastPlacedFrame != Time.frameCount) return;
            var nview = lastPlaced.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            nview.GetZDO().Set(Free, true);
        }

        // Что вернёт разбор постройки: бесплатная — ничего, иначе рецепт по уплаченному фактору.
        public static Piece.Requirement[] PaidRequirements(Piece p)
        {
            var zdo = p?.m_nview?.GetZDO();
            // Without a ZDO, the current recipe is refunded unchanged; a free piece refunds an
            // empty list.
            if (zdo == null) return p?.m_resources;
            if (zdo.GetBool(Free)) return new Piece.Requirement[0];
            // A missing factor defaults to 1, which means a full refund. A stored 0.7 gives a 0.3
            // reduction, so a recipe of 10 refunds 7. A factor of 0 or below counts as no
            // reduction. Because Cost caps the reduction at 0.5, any factor under 0.5 still
            // refunds half, rounded up.
            float payments = Mathf.Clamp01(zdo.GetFloat(Paid, 1f));
            return Requirements(p.m_resources, payments <= 0f ? 0f : 1f - payments);
        }

        /// <summary>
        /// Decides floor pieces only by whether the prefab name contains floor, ignoring case; null
        /// or empty names are not floors.
        /// </summary>
        public static bool IsFloor(string prefab)
        {
            return !string.IsNullOrEmpty(prefab)
                && prefab.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Stands in for GameObject.CompareTag in roof checks, and a null object counts as not
        /// matching. If the roof logic throws, the plain tag comparison is used, so the check still
        /// returns a value.
        /// </summary>
        public static bool Leaky(GameObject obj, string tag)
        {
            if (obj == null) return false;
            try { return LeakyCore(obj, tag); }
            catch (Exception e)
            {
                // При сбое остаётся обычная проверка тега.
                Plugin.Log?.LogWarning("Проверка крыши сорвалась: " + e.Message);
                return obj.CompareTag(tag);
            }
        }

        static bool LeakyCore(GameObject obj, string tag)
        {
            // Any tag other than leaky, or an object not tagged leaky, gets the ordinary
            // comparison result.
            if (tag != "leaky" || !obj.CompareTag(tag)) return obj.CompareTag(tag);
            var piece = obj.GetComponentInParent<Piece>();
            // Objects with no Piece among their parents, pieces with no creator and pieces that
            // are not floors stay leaky as tagged.
            if (piece == null || piece.GetCreator() == 0 || !IsFloor(Utils.GetPrefabName(piece.gameObject))) return true;
            Player local = Player.m_localPlayer;
            // Свой пол решают свои статы, чужой — флаг автора в ZDO.
            bool roof = local != null && piece.GetCreator() == local.GetPlayerID()
                ? (S?.Has(Stat.FloorAsRoof) ?? false)
                : (piece.m_nview?.GetZDO()?.GetBool(Floor) ?? false);
            // A floor that counts as a roof is reported as not leaky, so the roof checks treat it
            // as cover.
            return !roof;
        }

        // Подменяет CompareTag на Leaky в проверках крыши у Cover и у WearNTear.
        static IEnumerable<CodeInstruction> RoofCalls(IEnumerable<CodeInstruction> code)
        {
            // Looks up the instance method CompareTag(string) that is replaced and the static
            // Leaky that takes its place.
            var compare = typeof(GameObject).GetMethod("CompareTag", new[] { typeof(string) });
            var own = typeof(BuildingEconomy).GetMethod(nameof(Leaky));
            foreach (var i in code)
            {
                if (i.Calls(compare))
                {
                    // The GameObject and the tag already on the stack match Leaky's (GameObject,
                    // string) parameters. Call replaces the virtual call because Leaky is static.
                    i.opcode = System.Reflection.Emit.OpCodes.Call;
                    i.operand = own;
                }
                // Every instruction is passed on, changed or not.
                yield return i;
            }
        }

        // Снижение применяется только к проценту износа не выше 5.
        public static float RainPercent(float nativePercent, float reduction)
        {
            // Percents above 5, with a small tolerance, pass unchanged. At 5, a 0.4 reduction
            // gives 3 and a full reduction gives 0.
            if (nativePercent > 5.0001f) return nativePercent;
            return nativePercent * (1f - Mathf.Clamp01(reduction));
        }

        public static float WearPercent(WearNTear w, float nativePercent)
        {
            // A missing component, a missing piece or a piece with no creator keeps the game's
            // value.
            if (w == null) return nativePercent;
            var piece = w.m_piece;
            if (piece == null || piece.GetCreator() == 0) return nativePercent;
            var zdo = piece.m_nview?.GetZDO();
            Player local = Player.m_localPlayer;
            // The local creator's pieces use live stats, and other pieces use the reduction the
            // author stored, which defaults to 0.
            float reduction = local != null && piece.GetCreator() == local.GetPlayerID()
                ? OwnRain()
                : zdo?.GetFloat(Rain) ?? 0f;
            return RainPercent(nativePercent, reduction);
        }

        // Вызывается в UpdateWear сразу после константы 5.
        public static float RainStack(float nativePercent, WearNTear w)
        {
            // The parameter order matches the stack at the patch point. The constant 5 is pushed
            // first, then the inserted Ldarg_0 loads the WearNTear instance. The result replaces
            // the 5 before the following Add.
            return WearPercent(w, nativePercent);
        }

        // Weatherproof даёт полную защиту, иначе — процент снижения.
        static float OwnRain()
        {
            // Weatherproof overrides the percent with a full 1, which drives RainPercent's result
            // to 0.
            if (S?.Has(Stat.Weatherproof) ?? false) return 1f;
            return Mathf.Clamp01(S?.Get(Stat.BuildRainReductionPct) ?? 0f);
        }

        // Сброс состояния размещения при выгрузке сцены.
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class Clear
        {
            /// <summary>
            /// Resets only the placing player and the paid factor; the placed-piece fields stay and
            /// are guarded by frame checks.
            /// </summary>
            static void Prefix()
            {
                placing = null;
                paidFactor = 1f;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        static class Have
        {
            // Runs first, so the other prefixes and the original method see the discounted recipe;
            // IsKnown checks are left alone.
            [HarmonyPriority(Priority.First)]
            static void Prefix(Player __instance, Piece piece, Player.RequirementMode mode, out Piece.Requirement[] __state)
            {
                __state = null;
                if (piece == null || mode == Player.RequirementMode.IsKnown) return;
                float reduction = Reduction(__instance);
                if (reduction <= 0f) return;
                // __state keeps the original array for the finalizer. The dictionary lets Postfix
                // reach that array through Original while m_resources holds the copy.
                __state = piece.m_resources;
                originals[piece] = __state;
                piece.m_resources = Requirements(__state, reduction);
            }

            // Если не хватает только без скидки — строить можно.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // Re-evaluates only a failed CanBuild check, and only for the local player with a
                // discount.
                if (__result || piece == null || mode != Player.RequirementMode.CanBuild
                    || __instance != Player.m_localPlayer) return;
                float reduction = Reduction(__instance);
                if (reduction <= 0f) return;
                // A required station must be in range unless the NoWorkbench global key is set,
                // and a piece from an uninstalled DLC stays unbuildable.
                if (piece.m_craftingStation != null
                    && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)
                    && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
                if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;
                // Counts each discounted amount with Conveniences.CountForBuild, skipping entries
                // with no resource or a zero amount. The first item that falls short leaves the
                // result false.
                foreach (var requirement in Requirements(Original(piece), reduction))
                {
                    if (requirement?.m_resItem == null || requirement.m_amount <= 0) continue;
                    if (Conveniences.CountForBuild(__instance, piece, requirement.m_resItem.m_itemData.m_shared.m_name)
                        < requirement.m_amount) return;
                }
                __result = true;
            }

            [HarmonyPriority(Priority.Last)]
            static void Finalizer(Piece piece, Piece.Requirement[] __state)
            {
                // Runs even when the method threw. It restores the piece's own array and drops the
                // stash so the dictionary does not keep holding the piece.
                if (__state == null || piece == null) return;
                piece.m_resources = __state;
                originals.Remove(piece);
            }
        }

        [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
        static class CostDisplay
        {
            /// <summary>
            /// Makes the same swap as Have's prefix, so the build HUD shows the discounted amounts;
            /// the finalizer puts the original array back.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(Piece piece, out Piece.Requirement[] __state)
            {
                __state = null;
                if (piece == null) return;
                float reduction = Reduction(Player.m_localPlayer);
                if (reduction <= 0f) return;
                __state = piece.m_resources;
                piece.m_resources = Requirements(__state, reduction);
            }

            [HarmonyPriority(Priority.Last)]
            static void Finalizer(Piece piece, Piece.Requirement[] __state)
            {
                if (__state != null && piece != null) piece.m_resources = __state;
            }
        }

        // Оплата размещения по фактору, с которым постройку разместили.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        static class Pay
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(Player __instance, ref Piece.Requirement[] requirements, int qualityLevel)
            {
                // Discounts only consumption at quality level 0 by the local player; other calls
                // pass through.
                if (qualityLevel != 0 || __instance != Player.m_localPlayer) return;
                // A snapshot charge is the consumption of the piece placed this frame, using that
                // piece's own recipe array. It uses the factor fixed in Place, so the charge
                // matches the factor that Created records.
                bool snapshot = placedPiece != null && placedFrame == Time.frameCount
                    && requirements == placedPiece.m_resources;
                // Other consumption is discounted only while Effects.InPlacement is set, and then
                // by current stats.
                if (!snapshot && !Effects.InPlacement) return;
                // A placed factor of 0.75 gives a 0.25 reduction, which turns 8 of an item into 6.
                float reduction = snapshot ? 1f - placedFactor : Reduction(__instance);
                if (reduction <= 0f) return;
                // Only the argument is replaced, so the piece's own array is not altered.
                requirements = Requirements(requirements, reduction);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        static class Place
        {
            static void Prefix(Player __instance, Piece piece, out Tuple<Player, float> __state)
            {
                // Saves the previous placing player and factor so the finalizer can restore them
                // after nested calls or exceptions.
                __state = Tuple.Create(placing, paidFactor);
                placing = __instance;
                // Remote players get factor 1, which is full price.
                paidFactor = 1f - Reduction(__instance);
                // Only the local player's placement is snapshotted for Pay.
                if (__instance == Player.m_localPlayer)
                {
                    placedPiece = piece;
                    placedFrame = Time.frameCount;
                    placedFactor = paidFactor;
                }
            }

            static void Finalizer(Tuple<Player, float> __state)
            {
                if (__state == null) return;
                placing = __state.Item1;
                paidFactor = __state.Item2;
            }
        }

        // Фактор ставит автор: позже не дотянуться, оплата ушла.
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        static class Created
        {
            static void Postfix(Piece __instance, long uid)
            {
                // Writes only when the creator being set is the local player who is currently
                // placing, so pieces created any other way get no data.
                if (placing == null || placing != Player.m_localPlayer || uid != placing.GetPlayerID()) return;
                var nview = __instance.m_nview;
                // Only the ZDO owner may write.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                var zdo = nview.GetZDO();
                zdo.Set(Paid, paidFactor);
                // This rain value is the raw stat without Weatherproof. Wear's prefix later
                // replaces it with OwnRain while the author owns the piece.
                zdo.Set(Rain, Mathf.Clamp01(S?.Get(Stat.BuildRainReductionPct) ?? 0f));
                zdo.Set(Floor, S?.Has(Stat.FloorAsRoof) ?? false);
                // Recorded so that MarkFree can flag this piece in the same frame.
                lastPlaced = __instance;
                lastPlacedFrame = Time.frameCount;
            }
        }

        // При разборе возвращается только уплаченное.
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        static class Drop
        {
            static void Prefix(Piece __instance, out Piece.Requirement[] __state)
            {
                // The refund uses PaidRequirements, which may return a discounted copy or an empty
                // array. The finalizer restores the piece's array even if dropping throws.
                __state = __instance.m_resources;
                __instance.m_resources = PaidRequirements(__instance);
            }

            static void Finalizer(Piece __instance, Piece.Requirement[] __state)
            {
                if (__instance != null && __state != null) __instance.m_resources = __state;
            }
        }

        /// <summary>
        /// Cover's roof test goes through Leaky, so floors flagged as roofs count as roofs there.
        /// </summary>
        [HarmonyPatch(typeof(Cover), nameof(Cover.IsUnderRoof))]
        static class CoverRoof
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                return RoofCalls(code);
            }
        }

        /// <summary>
        /// The wear roof check shares the same rewrite, so a floor-as-roof floor also counts as
        /// cover for wear.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RoofCheck))]
        static class WearRoof
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                return RoofCalls(code);
            }
        }

        // Снижение износа от дождя.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
        static class Wear
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                // Buffered into a list so that each instruction can look at the one after it.
                var rows = new List<CodeInstruction>(code);
                for (int index = 0; index < rows.Count; index++)
                {
                    var i = rows[index];
                    yield return i;
                    // Matches a float 5 load directly followed by Add. Each match gets Ldarg_0 and
                    // a call to RainStack inserted after it, so RainStack's result replaces the 5
                    // before the addition.
                    if (i.opcode != System.Reflection.Emit.OpCodes.Ldc_R4
                        || !(i.operand is float) || (float)i.operand != 5f
                        || index + 1 >= rows.Count
                        || rows[index + 1].opcode != System.Reflection.Emit.OpCodes.Add) continue;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                        typeof(BuildingEconomy).GetMethod(nameof(RainStack)));
                }
            }

            // Авторитетные значения — автора; ZDO несёт их чужим и после твоего ухода.
            static void Prefix(WearNTear __instance)
            {
                Player local = Player.m_localPlayer;
                var nview = __instance.m_nview;
                if (local == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                Piece piece = __instance.m_piece;
                // Writes only when the local player owns the ZDO and created the piece.
                if (piece == null || piece.GetCreator() != local.GetPlayerID()) return;
                var zdo = nview.GetZDO();
                float rain = OwnRain();
                bool floor = S?.Has(Stat.FloorAsRoof) ?? false;
                bool light = S?.Has(Stat.LightFrame) ?? false;
                // Writes each value only when it differs from the stored one, so unchanged stats
                // cause no ZDO writes; floats are compared with Mathf.Approximately.
                if (!Mathf.Approximately(zdo.GetFloat(Rain), rain)) zdo.Set(Rain, rain);
                if (zdo.GetBool(Floor) != floor) zdo.Set(Floor, floor);
                if (zdo.GetBool(Light) != light) zdo.Set(Light, light);
            }
        }

        // Облегчённая рама уменьшает потерю опоры по горизонтали и вертикали.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.GetMaterialProperties))]
        static class LightFrame
        {
            static void Postfix(WearNTear __instance, ref float horizontalLoss, ref float verticalLoss)
            {
                Piece piece = __instance.m_piece;
                // Pieces without a creator keep the game's losses.
                if (piece == null || piece.GetCreator() == 0) return;
                Player local = Player.m_localPlayer;
                // Own pieces follow current stats, and other pieces follow the author's flag.
                bool light = local != null && piece.GetCreator() == local.GetPlayerID()
                    ? (S?.Has(Stat.LightFrame) ?? false)
                    : __instance.m_nview?.GetZDO()?.GetBool(Light) ?? false;
                if (!light) return;
                // Both losses are scaled by the same tunable factor.
                float factor = Tunables.Of("lightframe.loss");
                horizontalLoss *= factor;
                verticalLoss *= factor;
            }
        }
    }
}
