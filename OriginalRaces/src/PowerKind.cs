/*
 * Public list of the eight race powers, one value each.
 */
namespace OriginalRaces
{
    public enum PowerKind
    {
        GlacierSkin,
        CinderBurst,
        Bogveil,
        Beastcall,
        RuneSight,
        Hearthsong,
        DeepDelve,
        BerserkirRage
    }
}
