// Stand-in for the game's Vector2i (only the members the plugins use).
public partial struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
