// Stand-in for the host game: DestructibleType (which kinds of thing a hit can damage).
using System;

[Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = 7
}
