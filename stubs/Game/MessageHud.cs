// Stand-in for the game's MessageHud (only the members the plugins use).
using UnityEngine;

// On-screen messages, printed to the console as "[message] text".
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        System.Console.Out.WriteLine("[message] " + (amount > 1 ? text + " x" + amount : text));
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        System.Console.Out.WriteLine("[message] " + Localization.instance.Localize(text));
    }
}
