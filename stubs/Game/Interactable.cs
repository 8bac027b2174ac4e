// Stand-in for the game's Interactable, a thing the player uses with the Use key.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}
