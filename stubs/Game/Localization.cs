// Stand-in for the game's Localization (only the members the plugins use).
using System.Text.RegularExpressions;

// The stand-in game has no translation table: each "$token" word comes out as "[token]", the
// game's form for a token without a translation; "$KEY_<button>" is the key bound to that button.
public partial class Localization
{
    private static Localization m_instance;

    public static Localization instance
    {
        get { return m_instance ??= new Localization(); }
    }

    public string Localize(string text)
    {
        return text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m.Groups[1].Value.StartsWith("KEY_")
            ? ZInput.GetBoundKeyString(m.Groups[1].Value.Substring(4)) : "[" + m.Groups[1].Value + "]");
    }
}
