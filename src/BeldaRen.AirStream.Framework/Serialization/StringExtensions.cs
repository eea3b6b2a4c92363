using System.Collections.Generic;

namespace BeldaRen.AirStream.Framework.Serialization
{
    public static class StringExtensions
    {
        /// <summary>
        /// Replaces each {name} of the template with the value of that name.
        /// </summary>
        public static string Expand(this string template, Dictionary<string, string> variables)
        {
            // Replacements run in dictionary order on the text already expanded. A {name} with no
            // variable stays as written.
            foreach (var kv in variables)
            {
                template = template.Replace("{" + kv.Key + "}", kv.Value);
            }

            return template;
        }
    }
}
