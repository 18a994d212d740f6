/*
 * Decides whether one dotted version string is later than another by comparing numeric parts from
 * the left.
 */
using System;
using System.Linq;

namespace Gardanor;

// "1.0.1-beta" = "1.0.1", "1.0.0" = "1.0". No build metadata: the suffix is stripped.
public static class SemVer
{
    public static bool Newer(string a, string than)
    {
        int[] x = Parts(a), y = Parts(than);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // Missing or non-numeric parts count as 0. The first difference decides, so 1.10
            // against 1.9 gives 10 > 9, which is true.
            int u = i < x.Length ? x[i] : 0, s = i < y.Length ? y[i] : 0;
            if (u != s) return u > s;
        }
        return false;
    }

    internal static int[] Parts(string text) => [.. text.Split('-', '+')[0].Split('.').Select(part => int.TryParse(part, out int n) ? n : 0)];
}
