// Stand-in for the game's UnifiedPopup (only the members the plugins use).
using System.Collections.Generic;
using UnityEngine;

// The stack of modal popups; the top one is printed when pushed. Return answers yes, Escape no.
public partial class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    private readonly Stack<YesNoPopup> m_popupStack = new Stack<YesNoPopup>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (m_popupStack.Count == 0)
        {
            return;
        }
        YesNoPopup top = m_popupStack.Peek();
        if (Input.GetKeyDown(KeyCode.Return))
        {
            top.m_yesHandler?.Invoke();
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            top.m_noHandler?.Invoke();
        }
    }

    public static void Push(YesNoPopup popup)
    {
        if (instance == null)
        {
            return;
        }
        instance.m_popupStack.Push(popup);
        System.Console.Out.WriteLine("[popup] " + popup.m_header + ": " + popup.m_text);
    }

    public static void Pop()
    {
        if (instance != null && instance.m_popupStack.Count > 0)
        {
            instance.m_popupStack.Pop();
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_popupStack.Count > 0;
    }
}
