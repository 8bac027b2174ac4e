// Stand-in for the game's DestructibleType (only the members the plugins use).
[System.Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4
}
