// Stand-in for the game's YesNoPopup class (host): a question with yes and no answers.
using System;

public class YesNoPopup : PopupBase
{
    public Action m_yesCallback;
    public Action m_noCallback;
    public bool m_localizeText;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true, bool blockInput = false) : base(header, text)
    {
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
        m_localizeText = localizeText;
    }
}
