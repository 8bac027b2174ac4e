/*
 * Armour weight classes that TalentHooks.Pieces matches worn pieces against.
 */
namespace OriginalRaces
{
    internal enum ArmorCategory
    {
        None,
        Light,
        Medium,
        Heavy
    }
}
