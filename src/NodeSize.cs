/*
 * Lists the kinds of passive tree node; Root is 0, so it is the default value.
 */
namespace PassiveTree
{
    public enum NodeSize
    {
        Root,
        Small,
        Notable,
        Keystone,
        Mastery,
        Travel,
        Cross,
        Socket,
        Portal,
        Starter,
        Big,
        Centre,
        Cluster,
        Enchanted,
        Jewel,
        JewelSocket,
        Large,
        Medium,
        Node,
        Normal,
        SmallJewel,
        Start,
    }
}
