// Stand-in for the game's PopupBase class (host): a popup shown by UnifiedPopup, with its header and text.
public abstract class PopupBase
{
    public string m_header;
    public string m_text;

    protected PopupBase(string header, string text) { m_header = header ?? ""; m_text = text ?? ""; }
}
