// Stand-in for the game's Hoverable, a thing that shows a text while the player looks at it.
public interface Hoverable
{
    string GetHoverText();
}
