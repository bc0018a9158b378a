// Stand-in for the host game: IMonoUpdater, a component the game updates from its own loop.

public interface IMonoUpdater
{
}
