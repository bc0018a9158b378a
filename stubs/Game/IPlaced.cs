// Stand-in for the host game: IPlaced, what a piece does when a player places it.
public interface IPlaced
{
    void OnPlaced();
}
