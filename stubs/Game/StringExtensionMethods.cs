// Stand-in for the game's StringExtensionMethods (host): a stable string hash used for names and ZDO keys.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            if (str != null) foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}
