// Stand-in for the host game: IDoodadController (what a player rides or steers, such as a saddle).
public interface IDoodadController
{
}
