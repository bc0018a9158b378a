// Stand-in for the host game: ISocket, a peer's connection.

public interface ISocket
{
    string GetHostName();
}
