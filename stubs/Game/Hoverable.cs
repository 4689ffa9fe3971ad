// Stand-in for the game's Hoverable interface (host): something that shows a name and hover text under the crosshair.
public interface Hoverable
{
    string GetHoverText() => "";
    string GetHoverName() => "";
}
