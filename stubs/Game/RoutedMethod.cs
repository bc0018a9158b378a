// Stand-in for the host game: RoutedMethod, the typed handler of a four-value RPC.
public static class RoutedMethod<T, U, V, B>
{
    public delegate void Method(long sender, T t, U u, V v, B b);
}
