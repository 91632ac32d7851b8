/*
 * Declares the moon tier modes and the integer step codes, where 0 means none.
 */
using DradeBex;

namespace CalvoTec;

public enum MoonTierMode { Auto, Curated, PriceOnly, Off }

internal static class Steps
{
    internal const int None = 0;
    internal const int Reward = 1;
    internal const int Mystery = 2;
    internal const int Bailout = 3;
}
