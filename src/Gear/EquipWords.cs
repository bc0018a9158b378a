/*
 * Supplies the plugin's interface texts in five languages and extends the game's list of equipped
 * backpack items. Words.Get reads the selected language on each call, maps it to one of five
 * columns and looks the key up in a fixed table, with English as the fallback column. Words.Teach
 * uses Get to register the rune's name and description with the game's localization object, so
 * those words follow the language selected at that moment. WornForOthers runs after
 * Inventory.GetEquippedItems and appends the local player's rings and accepted utility items to
 * the returned list, skipping anything already equipped, pending or present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace PassiveTree.Gear
{
    /// <summary>
    /// The plugin's texts in five languages; Teach adds the rune's name and description to the
    /// game's dictionary once the localization object is up.
    /// </summary>
    internal static class Words
    {
        /// <summary>
        /// Registers two entries under the language selected at the moment of the call, since Get
        /// reads it then; a later language change is not reflected until Teach runs again.
        /// </summary>
        public static void Teach()
        {
            // When the localization object does not exist yet, nothing is registered, and the rune
            // shows its raw token until Teach is called again successfully.
            var loc = Localization.instance;
            if (loc == null) return;
            // These keys are the tokens the game resolves for the rune item's name and
            // description; both words come from the same table that Get serves.
            loc.AddWord("item_veq_rune_guise", Get("rune"));
            loc.AddWord("item_veq_rune_guise_desc", Get("runeDesc"));
        }

        /// <summary>
        /// Returns the text for the key in the current language, and returns the key itself when
        /// the table has no such entry, so a missing entry shows up as its key.
        /// </summary>
        public static string Get(string key)
        {
            // Without a localization object the language counts as English, so texts are still
            // available before the game's localization is ready.
            var lang = Localization.instance?.GetSelectedLanguage() ?? "English";
            // Maps the language name to a column: Russian 0, Spanish 2, Portuguese 3, both
            // spellings of Brazilian Portuguese 4, anything else 1 (English); for example "German"
            // gives 1 and "Portuguese_Brazilian" gives 4.
            var v = lang == "Russian" ? 0 : lang == "Spanish" ? 2 : (lang == "Brazilian Portuguese" || lang == "Portuguese_Brazilian") ? 4 : lang == "Portuguese" ? 3 : 1;
            // Every row holds exactly five strings in the order ru, en, es, pt, br, so any column
            // index from the line above is in range.
            return Text.TryGetValue(key, out var row) ? row[v] : key;
        }

        // per language: { ru, en, es, pt, br }
        static readonly Dictionary<string, string[]> Text = new()
        {
            ["equipment"] = new[] { "Экипировка", "Equipment", "Equipo", "Equipamento", "Equipamento" },
            ["fold"] = new[] { "Свернуть", "Fold", "Plegar", "Recolher", "Recolher" },
            ["unfold"] = new[] { "Развернуть", "Unfold", "Desplegar", "Expandir", "Expandir" },
            ["foldTip"] = new[] { "Только ячейки, без персонажа", "Cells only, without the character", "Solo casillas, sin el personaje", "Só os espaços, sem a personagem", "Só os espaços, sem o personagem" },
            ["unfoldTip"] = new[] { "Окно с персонажем и вкладкой внешнего вида", "The window with the character and the appearance tab", "La ventana con el personaje y la pestaña de apariencia", "A janela com a personagem e o separador de aparência", "A janela com o personagem e a aba de aparência" },
            ["appearance"] = new[] { "Кастомизация", "Appearance", "Apariencia", "Aparência", "Aparência" },
            ["craft"] = new[] { "Крафт", "Crafting", "Fabricación", "Criação", "Criação" },
            ["Helmet"] = new[] { "Шлем", "Helmet", "Casco", "Elmo", "Elmo" },
            ["Chest"] = new[] { "Нагрудник", "Chest", "Peto", "Peitoral", "Peitoral" },
            ["Legs"] = new[] { "Поножи", "Legs", "Grebas", "Grevas", "Grevas" },
            ["Cape"] = new[] { "Плащ", "Cape", "Capa", "Capa", "Capa" },
            ["RightHand"] = new[] { "Правая рука", "Right hand", "Mano derecha", "Mão direita", "Mão direita" },
            ["LeftHand"] = new[] { "Левая рука", "Left hand", "Mano izquierda", "Mão esquerda", "Mão esquerda" },
            ["Belt"] = new[] { "Пояс", "Belt", "Cinturón", "Cinto", "Cinto" },
            ["Quiver"] = new[] { "Колчан", "Quiver", "Carcaj", "Aljava", "Aljava" },
            ["Trinket"] = new[] { "Тринкет", "Trinket", "Abalorio", "Amuleto", "Amuleto" },
            ["Ring0"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Ring1"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Ring2"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Ring3"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Ring4"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Ring5"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Ring6"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Ring7"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Ring8"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Ring9"] = new[] { "Кольцо", "Ring", "Anillo", "Anel", "Anel" },
            ["Utility"] = new[] { "Утилити", "Utility", "Utilidad", "Utilitário", "Utilitário" },
            ["UtilityWisp"] = new[] { "Светлячок", "Wisp", "Fuego fatuo", "Fogo-fátuo", "Fogo-fátuo" },
            ["UtilityWishbone"] = new[] { "Дужка", "Wishbone", "Hueso de la suerte", "Osso da sorte", "Osso da sorte" },
            ["Tome"] = new[] { "Фолиант", "Tome", "Tomo", "Tomo", "Tomo" },
            ["SiegeCrossbow"] = new[] { "Арбалет баллист", "Siege crossbow", "Ballesta de asedio", "Besta de cerco", "Besta de cerco" },
            ["BoltMagazine"] = new[] { "Накопитель болтов", "Bolt magazine", "Cargador de virotes", "Carregador de virotes", "Carregador de virotes" },
            ["BeltLantern"] = new[] { "Поясной фонарь", "Belt lantern", "Farol de cinturón", "Lanterna de cinto", "Lanterna de cinto" },
            ["Earring"] = new[] { "Серьга", "Earring", "Pendiente", "Brinco", "Brinco" },
            ["food"] = new[] { "Еда", "Food", "Comida", "Comida", "Comida" },
            ["arrows"] = new[] { "Стрелы", "Arrows", "Flechas", "Flechas", "Flechas" },
            ["locked"] = new[] { "Не открыто", "Locked", "Bloqueado", "Bloqueado", "Bloqueado" },
            ["reset"] = new[] { "Исходный вид", "Original look", "Aspecto original", "Aspeto original", "Aparência original" },
            ["choose"] = new[] { "Выбери ячейку экипировки", "Select an equipment slot", "Selecciona una casilla", "Seleciona um espaço", "Selecione um espaço" },
            ["unsupported"] = new[] { "Для этой ячейки пока нет обликов", "No appearance support for this slot yet", "Esta casilla aún no admite apariencias", "Este espaço ainda não admite aparências", "Este espaço ainda não aceita aparências" },
            ["hint"] = new[] { "Перетащи предмет • ПКМ: снять • ЛКМ или колесо на модели: вращать", "Drop item • Right click: clear • Drag or scroll the model: rotate", "Arrastra objeto • Botón derecho: quitar • Arrastra o rueda en el modelo: girar", "Arrasta um item • Botão direito: remover • Arrasta ou roda no modelo: rodar", "Arraste um item • Botão direito: remover • Arraste ou role no modelo: girar" },
            ["invalid"] = new[] { "Предмет не подходит или не может быть экипирован", "Item does not fit or cannot be equipped", "El objeto no encaja o no se puede equipar", "O item não serve ou não pode ser equipado", "O item não cabe ou não pode ser equipado" },
            ["inventoryOnly"] = new[] { "Сначала забери предмет в рюкзак", "Move the item into your backpack first", "Primero mueve el objeto a la mochila", "Move primeiro o item para a mochila", "Mova o item para a mochila primeiro" },
            ["unlocked"] = new[] { "Облик открыт", "Appearance unlocked", "Apariencia desbloqueada", "Aparência desbloqueada", "Aparência desbloqueada" },
            ["hidden"] = new[] { "Скрыть", "Hidden", "Oculto", "Oculto", "Oculto" },
            ["hiddenTip"] = new[] { "Этот предмет не виден на персонаже", "This piece is not shown on the character", "Esta pieza no se muestra en el personaje", "Esta peça não aparece na personagem", "Esta peça não aparece no personagem" },
            ["lockedTip"] = new[] { "Разбери этот предмет, чтобы открыть облик. Сейчас — только примерка", "Dismantle this item to unlock its look. For now it is only a try-on", "Desmonta este objeto para desbloquear su aspecto. Por ahora solo es una prueba", "Desmonta este item para desbloquear o aspeto. Por agora é só uma prova", "Desmonte este item para desbloquear a aparência. Por enquanto é só uma prova" },
            ["empty"] = new[] { "В этой ячейке ничего не надето", "Nothing is equipped in this slot", "No hay nada equipado en esta casilla", "Nada equipado neste espaço", "Nada equipado neste espaço" },
            ["transmog"] = new[] { "Трансмог", "Transmog", "Transfiguración", "Transmog", "Transmog" },
            ["transmogDone"] = new[] { "Облик перенесён на предмет", "Look applied to the item", "Aspecto aplicado al objeto", "Aspeto aplicado ao item", "Aparência aplicada ao item" },
            ["noRune"] = new[] { "Нужна Руна Обличья", "You need a Rune of Guise", "Necesitas una Runa del Disfraz", "Precisas de uma Runa do Disfarce", "Você precisa de uma Runa do Disfarce" },
            ["already"] = new[] { "У предмета уже этот облик", "The item already has this look", "El objeto ya tiene este aspecto", "O item já tem este aspeto", "O item já tem esta aparência" },
            ["selectLook"] = new[] { "Выбери облик в сетке", "Pick a look in the grid", "Elige un aspecto en la cuadrícula", "Escolhe um aspeto na grelha", "Escolha uma aparência na grade" },
            ["rune"] = new[] { "Руна Обличья", "Rune of Guise", "Runa del Disfraz", "Runa do Disfarce", "Runa do Disfarce" },
            ["runeDesc"] = new[] { "«Иной лик — прежняя сила.»\nПереносит выбранный облик на предмет в ячейке экипировки.", "\"Another face, the same strength.\"\nApplies the chosen look to an item in an equipment slot.", "«Otro rostro, la misma fuerza.»\nAplica el aspecto elegido a un objeto de una casilla de equipo.", "«Outro rosto, a mesma força.»\nAplica o aspeto escolhido a um item num espaço de equipamento.", "«Outro rosto, a mesma força.»\nAplica a aparência escolhida a um item num espaço de equipamento." },
            ["backdrop"] = new[] { "Окружение за персонажем", "Surroundings behind the character", "Entorno tras el personaje", "Ambiente atrás da personagem", "Ambiente atrás do personagem" },
            ["toolCells"] = new[] { "Ячейки инструментов", "Tool slots", "Casillas de herramientas", "Espaços de ferramentas", "Espaços de ferramentas" },
            ["cameraHover"] = new[] { "Камера к предмету под курсором", "Camera to the item under the cursor", "Cámara al objeto bajo el cursor", "Câmara para o item sob o cursor", "Câmera para o item sob o cursor" },
            ["toolsHud"] = new[] { "Инструменты под хотбаром, пока зажат Alt", "Tools under the hotbar while Alt is held", "Herramientas bajo la barra con Alt", "Ferramentas sob a barra com Alt", "Ferramentas sob a barra com Alt" },
            ["settings"] = new[] { "Настройки", "Settings", "Ajustes", "Definições", "Configurações" },
            ["hudEdit"] = new[] { "Расстановка ячеек", "Arrange HUD cells", "Colocar casillas", "Posicionar espaços", "Posicionar espaços" },
            ["hudEditTip"] = new[] { "Еду, зелья и стрелы на экране можно перетащить мышью. Положение запоминается; сброс - в настройках", "Food, potion and arrow cells on the screen can be dragged with the mouse. Their places are kept; reset in the settings", "Las casillas de comida, pociones y flechas se arrastran con el ratón. Se guarda su lugar; se restablece en los ajustes", "Os espaços de comida, poções e flechas arrastam-se com o rato. O lugar fica guardado; repõe-se nas definições", "Os espaços de comida, poções e flechas são arrastados com o mouse. O lugar fica salvo; redefina nas configurações" },
            ["hudReset"] = new[] { "Вернуть ячейки на места", "Reset HUD cell positions", "Restablecer casillas", "Repor espaços", "Redefinir espaços" },
            ["look"] = new[] { "Вид", "Look", "Aspecto", "Visual", "Visual" },
            ["picked"] = new[] { "Выбрано предметов", "Items picked", "Objetos elegidos", "Itens escolhidos", "Itens escolhidos" },
            ["droppedOff"] = new[] { "Не всё поместилось в рюкзак: остальное лежит у ваших ног", "Not everything fit in the backpack: the rest is at your feet", "No todo cupo en la mochila: el resto está a tus pies", "Nem tudo coube na mochila: o resto está aos teus pés", "Nem tudo coube na mochila: o resto está aos seus pés" },
            ["preview"] = new[] { "Тестовый аддон • предметы остаются в рюкзаке", "Preview add-on • items remain in backpack", "Complemento de prueba • objetos en la mochila", "Teste • itens permanecem na mochila", "Teste • itens permanecem na mochila" },
        };
    }

    /// <summary>
    /// The local player's rings and utility cells count among the backpack's equipped items,
    /// unless they are already equipped, pending or listed.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "GetEquippedItems")]
    internal static class WornForOthers
    {
        /// <summary>
        /// The three utility slots checked in order; each one is added only if its content passes
        /// State.Accepts for that slot.
        /// </summary>
        static readonly Slot[] utility = { Slot.Utility, Slot.UtilityWisp, Slot.UtilityWishbone };

        /// <summary>
        /// Changes the list the game already returned, in place. It acts only while the module is
        /// on, only for the local player's own inventory, and only when Cells.Owns accepts that
        /// inventory; any other inventory gets the game's result unchanged.
        /// </summary>
        static void Postfix(Inventory __instance, List<ItemDrop.ItemData> __result)
        {
            var p = Player.m_localPlayer;
            if (!Module.On || p == null || __result == null || __instance != p.GetInventory() || !Cells.Owns(__instance)) return;
            // rings are worn
            foreach (var it in UtilitySlots.Rings(p)) Add(__result, it);
            // utility cells count when they accept what they hold
            foreach (var s in utility)
            {
                // Cells.At gives the item in that slot for the player, or null when it is empty.
                var it = Cells.At(p, s);
                // An item held in a utility cell that the slot does not accept is left out, so it
                // does not count as worn.
                if (it != null && State.Accepts(s, it)) Add(__result, it);
            }
        }

        /// <summary>
        /// Skips null items, items the game already marks equipped, items in State.Pending, and
        /// items already in the list. This keeps a ring or utility item from appearing twice, even
        /// when the game or an earlier step has listed it.
        /// </summary>
        static void Add(List<ItemDrop.ItemData> list, ItemDrop.ItemData it) { if (it != null && !it.m_equipped && !State.Pending.Contains(it) && !list.Contains(it)) list.Add(it); }
    }
}
