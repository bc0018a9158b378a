using PassiveTree.Loot;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// The lobby's mending bench: one press brings every worn item the player carries, uniques
    /// among them, back to full durability.
    /// </summary>
    public static class HallMapRepair
    {
        /// <summary>How many items the last press mended.</summary>
        public static int LastRepaired { get; private set; }

        /// <summary>How many of those were uniques.</summary>
        public static int LastUniques { get; private set; }

        public static void Press(Player p)
        {
            int repaired = 0, uniques = 0;
            foreach (var item in p.GetInventory().GetAllItems())
            {
                if (!item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability()) continue;
                item.m_durability = item.GetMaxDurability();
                repaired++;
                if (UniqueGear.Is(item)) uniques++;
            }
            LastRepaired = repaired;
            LastUniques = uniques;
            p.Message(MessageHud.MessageType.Center, repaired > 0
                ? string.Format(L.Id("enc.hmap.msg.mended", "Mended: {0}"), repaired)
                : L.Id("enc.hmap.msg.nothing-worn", "Nothing of yours is worn"));
        }
    }
}
