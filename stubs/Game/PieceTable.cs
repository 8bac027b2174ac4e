// Stand-in for the game's PieceTable, the pieces a building tool offers (only the members the plugins use).
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
    public Skills.SkillType m_skill;
}
