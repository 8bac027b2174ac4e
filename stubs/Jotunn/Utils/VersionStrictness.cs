// Stand-in for Jotunn's VersionStrictness (only the value the plugins use).
namespace Jotunn.Utils
{
    public enum VersionStrictness
    {
        Minor
    }
}
