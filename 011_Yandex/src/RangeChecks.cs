/*
 * Accepts a process only when its name has a stored prefix, its lowercased company equals a stored
 * string and its version is below a stored bound. A null version fails, because a lifted
 * comparison with null is false.
 */
using System;

internal static class RangeChecks
{
    public static bool MatchesRange(string processName, string companyName, int? version)
    {
        return processName.StartsWith(ResourceStrings.GetString(32838), StringComparison.OrdinalIgnoreCase)
            && companyName.ToLowerInvariant() == ResourceStrings.GetString(32846)
            && version < ArrayStore.GetInt(6);
    }
}
