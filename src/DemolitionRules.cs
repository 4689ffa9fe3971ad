/*
 * Reports the first reason a demolition is blocked, checking in a fixed order: an invalid target
 * outranks every other reason, and nativeAllows is consulted only when all other checks pass.
 */
namespace ValheimSquad
{
    public static class DemolitionRules
    {
        public static DemolitionBlock Check(bool valid, bool loaded, bool access, bool contents, bool inUse,
            bool needsStation, bool station, bool reach, bool nativeAllows)
        {
            if (!valid) return DemolitionBlock.Invalid;
            if (!loaded) return DemolitionBlock.Loading;
            if (!access) return DemolitionBlock.Protected;
            if (contents) return DemolitionBlock.Nonempty;
            if (inUse) return DemolitionBlock.InUse;
            // A missing station matters only when one is needed.
            if (needsStation && !station) return DemolitionBlock.Station;
            if (!reach) return DemolitionBlock.Reach;
            return nativeAllows ? DemolitionBlock.None : DemolitionBlock.Native;
        }
    }
}
