namespace OriginalRaces
{
    /// <summary>
    /// Carries the race picked in the character creator over to the new character once it is in
    /// the world.
    /// </summary>
    internal static class PendingRace
    {
        internal static void Tick(Player p)
        {
            RaceDef r = RaceMenu.CreatorChoice;
            if (r == null || p == null)
            {
                return;
            }
            // The choice is used once, so a character loaded later keeps its own race.
            RaceMenu.CreatorChoice = null;
            if (Effects.GetRace(p) != null)
            {
                return;
            }
            Effects.SetRace(p, r);
            Looks.ApplyInWorld(p, r);
            Plugin.Log.LogInfo(p.GetPlayerName() + " enters the world as " + r.Name + ", chosen in the character creator.");
        }
    }
}
