// Stand-in for the game's IWaterInteractable interface (host): something that reacts to water; only a marker here.
public interface IWaterInteractable
{
}
