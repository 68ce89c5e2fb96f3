using System.Collections.Generic;

namespace UltrakillLayerConfigurator.Data;

public static class DictionaryExtensions
{
    // Appends the value to the key's list, starting the list when the key is new
    public static void Add<TKey, TValue>(this Dictionary<TKey, List<TValue>> dictionary, TKey key, TValue value)
    {
        if (!dictionary.ContainsKey(key))
        {
            dictionary[key] = new List<TValue>();
        }
        dictionary[key].Add(value);
    }
}
