// Stand-in for the game's VisEquipment, where a character's held items hang (only the members the plugins use).
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;

    // The model's hand bones, where held items and hand effects hang.
    private void Awake()
    {
        m_leftHand = new GameObject("LeftHand").transform;
        m_leftHand.SetParent(transform, false);
        m_rightHand = new GameObject("RightHand").transform;
        m_rightHand.SetParent(transform, false);
    }
}
