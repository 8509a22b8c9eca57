// Stand-in for MemoryExtensions.IndexOfAnyInRange (.NET 8+), which net48 and Polyfill lack.
namespace System;

internal static class SpanIndexOfAnyInRange
{
    /// <summary>Индекс первого элемента из диапазона [lowInclusive; highInclusive] или -1.</summary>
    public static int IndexOfAnyInRange<T>(this ReadOnlySpan<T> span, T lowInclusive, T highInclusive) where T : IComparable<T>
    {
        for (int i = 0; i < span.Length; i++)
            if (span[i].CompareTo(lowInclusive) >= 0 && span[i].CompareTo(highInclusive) <= 0) return i;
        return -1;
    }
}
