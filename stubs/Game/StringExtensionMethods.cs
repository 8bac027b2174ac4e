// Stand-in for the game's StringExtensionMethods (only the members the plugins use).
public static partial class StringExtensionMethods
{
    // A hash that is the same in every run (string.GetHashCode is not): FNV-1a over the characters.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
