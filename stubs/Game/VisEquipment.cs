// Stand-in for the game's VisEquipment, where a character's held items hang (only the members the plugins use).
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
}
