using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BeldaRen.AirStream.Framework.Reflection
{
    public static class AssemblyLoader
    {
        /// <summary>
        /// Loads every assembly that the entry assembly references, directly or through another.
        /// </summary>
        public static void LoadAllReferenced()
        {
            // Starts from every non-dynamic assembly already loaded, not only the entry assembly,
            // so references of those are walked too.
            var pending = new Stack<Assembly>(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic));
            // Each full name is loaded at most once, so a cycle of references still ends the walk.
            var seen = new HashSet<string>(pending.Select(a => a.FullName));

            while (pending.Count > 0)
            {
                foreach (var name in pending.Pop().GetReferencedAssemblies().Where(n => seen.Add(n.FullName)))
                {
                    try
                    {
                        // A newly loaded assembly goes on the stack so that its own references are
                        // walked in turn.
                        pending.Push(Assembly.Load(name));
                    }
                    catch (Exception)
                    {
                        // A reference that cannot be found is left out.
                    }
                }
            }
        }

        public static IEnumerable<Assembly> GetAllLoaded()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);
        }
    }
}
