// Stand-in for the game's Vegvisir, the rune stone that marks a place on the map (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    public partial class VegvisrLocation
    {
        public string m_locationName = "";
        public string m_pinName = "Pin";
    }

    public string m_name = "$piece_vegvisir";
    public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_register_location";
    }

    // Reading the stone registers its places; the stand-in has no map, so that is all it does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return !hold && m_locations.Count > 0;
    }
}
