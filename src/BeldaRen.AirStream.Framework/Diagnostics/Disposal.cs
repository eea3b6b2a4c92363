/*
 * Tears down objects held in fields: each method takes the object out of its field atomically,
 * disposes it and records its type in DisposalCounter, whose tallies DumpDebugInfo writes sorted
 * by type name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace BeldaRen.AirStream.Framework.Diagnostics
{
    public static class Disposal
    {
        /// <summary>
        /// Cancels and disposes the source held by the field, and clears the field.
        /// </summary>
        public static void Cancel(ref CancellationTokenSource source, bool throwOnFirstException = false)
        {
            // Exchange lets concurrent calls take the source only once; the others find null and
            // return.
            var taken = Interlocked.Exchange(ref source, null);

            if (taken == null)
            {
                return;
            }

            try
            {
                taken.Cancel(throwOnFirstException);
            }
            finally
            {
                // Disposal and counting run even when Cancel throws, which it may when
                // throwOnFirstException is true and a callback fails.
                taken.Dispose();
                DisposalCounter.Count(taken);
            }
        }

        /// <summary>
        /// Disposes the object held by the field, ignoring any failure, and clears the field.
        /// </summary>
        public static void Silent<T>(ref T disposable)
            where T : class, IDisposable
        {
            var taken = Interlocked.Exchange(ref disposable, null);

            if (taken == null)
            {
                return;
            }

            try
            {
                taken.Dispose();
            }
            catch (Exception)
            {
            }

            // The object is counted even when its Dispose threw.
            DisposalCounter.Count(taken);
        }
    }

    /// <summary>
    /// Counts the objects disposed through <see cref="Disposal" />, by type.
    /// </summary>
    public static class DisposalCounter
    {
        private static readonly Dictionary<string, int> _counts = new Dictionary<string, int>();

        internal static void Count(object disposed)
        {
            lock (_counts)
            {
                var name = disposed.GetType().FullName;
                int count;
                _counts.TryGetValue(name, out count);
                // An absent name reads as 0, so the first disposal of a type stores 1.
                _counts[name] = count + 1;
            }
        }

        public static void DumpDebugInfo(TextWriter writer, bool reset)
        {
            lock (_counts)
            {
                foreach (var kv in _counts.OrderBy(kv => kv.Key))
                {
                    writer.WriteLine("{0}: {1} disposed", kv.Key, kv.Value);
                }

                if (reset)
                {
                    // Clearing inside the same lock keeps a count from being lost between writing
                    // and resetting.
                    _counts.Clear();
                }
            }
        }
    }
}
