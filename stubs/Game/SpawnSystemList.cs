// Stand-in for the game's SpawnSystemList (only the members the plugins use).
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
