// Stand-in for the game's IRemoved interface (host): told when its piece is removed.
public interface IRemoved
{
    void OnRemoved();
}
