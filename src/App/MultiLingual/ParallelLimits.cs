/*
 * Limits workers to at least 1 and at most the smallest of item count, 4 and the caller's cap. For
 * example, 10 items with cap 8 give 4.
 */
using System;

namespace App.MultiLingual
{
    internal static class ParallelLimits
    {
        internal const int MaxParallelism = 4;

        internal static int ClampParallelism(int itemCount, int maxParallelism)
        {
            return Math.Max(1, Math.Min(Math.Min(itemCount, MaxParallelism), maxParallelism));
        }
    }
}
