// Stand-in for Jotunn's GameObject extension methods (only the members the plugins use).
namespace Jotunn.Extensions
{
    public static partial class GameObjectExtension
    {
    }
}
