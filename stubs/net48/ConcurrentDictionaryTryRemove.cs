// Stand-in for ConcurrentDictionary.TryRemove(KeyValuePair) (.NET 5+), which net48 lacks.
namespace System.Collections.Concurrent;

internal static class ConcurrentDictionaryTryRemove
{
    /// <summary>Удаляет запись, только если её ключ и значение совпадают с item.</summary>
    public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> item) =>
        // The explicit ICollection.Remove of net48 compares the value atomically.
        ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
}
