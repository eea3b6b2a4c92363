using System.Collections.Generic;

namespace BeldaRen.AirStream.Framework.Collections
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Gets the value of the key, adding a new value first when the key is absent.
        /// </summary>
        public static TValue Activate<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
            where TValue : new()
        {
            TValue value;

            // A key already present returns its stored value even when that value is null; only an
            // absent key gets a new one.
            if (!dictionary.TryGetValue(key, out value))
            {
                value = new TValue();
                dictionary[key] = value;
            }

            return value;
        }
    }
}
