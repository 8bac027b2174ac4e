// Stand-in for Jotunn's CompatibilityLevel (only the value the plugins use).
namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }
}
