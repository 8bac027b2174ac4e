// Stand-in for the game's AnimalAI, the mind of a creature that flees (only the members the plugins use).
using UnityEngine;

public partial class AnimalAI : BaseAI
{
}
