// Stand-in for Jotunn's AdminOnlyStrictness (only the values the plugins use).
namespace Jotunn.Utils
{
    public enum AdminOnlyStrictness
    {
        IfOnServer,
        Always
    }
}
