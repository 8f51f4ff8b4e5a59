/*
 * Holds two shared static string-to-integer maps, both null until assigned.
 */
using System.Collections.Generic;

class TallyRegistry
{
    internal static Dictionary<string, int> PrimaryTallies;

    internal static Dictionary<string, int> SecondaryTallies;
}
