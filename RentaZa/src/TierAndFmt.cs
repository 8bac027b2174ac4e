/*
 * Defines two internal enums: Tier, with three values, and Fmt, with eight.
 */
namespace RentaZa
{
    internal enum Tier
    {
        Basic,
        Keystone,
        Capstone
    }

    internal enum Fmt
    {
        Pct,
        NegPct,
        Flat,
        NegFlat,
        Sec,
        Meters,
        Hp,
        Flag,
    }
}
