// Stand-in for the game's PlayerCustomizaton (only the members the plugins use).
using UnityEngine;
using UnityEngine.UI;

// The look sliders of the new-character panel, with the colour ends the sliders blend between.
public partial class PlayerCustomizaton : MonoBehaviour
{
    public Color m_skinColor0 = new Color(1f, 0.92f, 0.85f);
    public Color m_skinColor1 = new Color(0.35f, 0.24f, 0.18f);
    public Color m_hairColor0 = new Color(1f, 0.88f, 0.6f);
    public Color m_hairColor1 = new Color(0.25f, 0.15f, 0.08f);
    public float m_hairMinLevel = 0.1f;
    public float m_hairMaxLevel = 1f;
    public ItemDrop m_noBeard;
    public Slider m_skinHue;
    public Slider m_hairLevel;
    public Slider m_hairTone;

    private void Awake()
    {
        m_skinHue = NewSlider("SkinHue");
        m_hairLevel = NewSlider("HairLevel");
        m_hairTone = NewSlider("HairTone");
    }

    private Slider NewSlider(string name)
    {
        Slider slider = new GameObject(name).AddComponent<Slider>();
        slider.transform.SetParent(transform, false);
        return slider;
    }
}
