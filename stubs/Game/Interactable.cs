// Stand-in for the game's Interactable interface (host): something a character can use.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}
