// Stand-in for the host game: Version, with the item data format number that ItemData.Load reads.
public class Version
{
    public enum Item { Current }
}
