/*
 * Matches a string against an enum's declared names and returns the value at the same position.
 */
using System;
using System.Linq;

using Newtonsoft.Json.Serialization;

namespace BeldaRen.DeviceConnect.Cli
{
    static class Utility
    {
        public static bool TryParseEnumName<TEnum>(string value, bool ignoreCase, out TEnum result)
            where TEnum : struct
        {
            var e = Enum.GetNames(typeof(TEnum));
            var v = Enum.GetValues(typeof(TEnum));
            for (var i = 0; i < e.Length; ++i)
            {
                if (string.Compare(e[i], value, ignoreCase) == 0)
                {
                    // GetNames and GetValues are both ordered by underlying value, so index i
                    // yields the value for name i.
                    result = v.Cast<TEnum>().ElementAt(i);
                    return true;
                }
            }

            result = default(TEnum);
            return false;
        }
    }
}
