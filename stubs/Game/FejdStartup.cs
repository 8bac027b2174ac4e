// Stand-in for the game's FejdStartup (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

// The start screen. OnNewCharacter opens the new-character panel (with the look sliders) and makes
// the preview player; Escape on the panel cancels; OnNewCharacterDone and OnNewCharacterCancel
// close the panel and remove the preview.
public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_newCharacterPanel;
    public GameObject m_playerInstance;

    private void Awake()
    {
        instance = this;
        m_newCharacterPanel = new GameObject("NewCharacterPanel");
        m_newCharacterPanel.transform.SetParent(transform, false);
        new GameObject("Customization").AddComponent<PlayerCustomizaton>().transform.SetParent(m_newCharacterPanel.transform, false);
        m_newCharacterPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_newCharacterPanel.activeInHierarchy && ZInput.GetKeyDown(KeyCode.Escape))
        {
            OnNewCharacterCancel();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCharacter()
    {
        m_newCharacterPanel.SetActive(true);
        m_playerInstance = new GameObject("Player").AddComponent<Player>().gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCharacterDone()
    {
        ClosePanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCharacterCancel()
    {
        ClosePanel();
    }

    private void ClosePanel()
    {
        m_newCharacterPanel.SetActive(false);
        if (m_playerInstance != null)
        {
            Object.Destroy(m_playerInstance);
            m_playerInstance = null;
        }
    }
}
