// Stand-in for the game's YesNoPopup (only the members the plugins use).
using System;

// A popup asking a yes/no question; UnifiedPopup calls a handler when it is answered.
public partial class YesNoPopup
{
    public string m_header;
    public string m_text;
    public Action m_yesHandler;
    public Action m_noHandler;

    public YesNoPopup(string header, string text, Action yesHandler, Action noHandler, bool localizeHeader = true, bool localizeText = true)
    {
        m_header = localizeHeader && Localization.instance != null ? Localization.instance.Localize(header) : header;
        m_text = localizeText && Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_yesHandler = yesHandler;
        m_noHandler = noHandler;
    }
}
