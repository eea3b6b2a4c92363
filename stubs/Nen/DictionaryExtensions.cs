// Stand-in for the Nen library (Nen.Collections), an outside library that no package registry serves.
// It holds only what the CLI calls: GetOrDefault.
using System.Collections.Generic;

namespace Nen.Collections
{
    public static class DictionaryExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }
    }
}
