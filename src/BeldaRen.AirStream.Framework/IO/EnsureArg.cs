/*
 * Validates arguments, rejecting null with ArgumentNullException and an empty string with
 * ArgumentException.
 */
using System;

namespace BeldaRen.AirStream.Framework.IO
{
    public static class EnsureArg
    {
        /// <summary>
        /// Refuses a null argument, or an empty string.
        /// </summary>
        public static void HasValue<T>(string paramName, T value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }

            var s = value as string;

            // Only the empty string is refused; whitespace passes, and a boxed value type is never
            // null.
            if (s != null && s.Length == 0)
            {
                throw new ArgumentException("Value cannot be empty.", paramName);
            }
        }
    }
}
