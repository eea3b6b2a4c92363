/*
 * Turns arrays of objects into CSV text and back again, using reflection over their public
 * properties. GetSerializeProperties picks the columns for both directions, GetPropertyValue
 * formats one cell in the invariant culture, and Parse reverses that formatting. ReadRows splits
 * text into rows character by character, honouring quotes; Deserialize then matches the header row
 * to columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BeldaRen.AirStream.Framework.Serialization
{
    /// <summary>
    /// A column of a CSV document: a property, or one entry of a dictionary property that a flatten definition spreads
    /// over several columns.
    /// </summary>
    public class CsvProperty
    {
        public string DisplayName { get; set; }

        public PropertyInfo Property { get; set; }

        /// <summary>
        /// Gets or sets the dictionary key of a flattened column; null for a plain property.
        /// </summary>
        public string Key { get; set; }
    }

    /// <summary>
    /// Writes and reads comma-separated values: a header row of column names, then a row per object. A field that
    /// holds a comma, a quote or a line break is quoted, with its quotes doubled.
    /// </summary>
    public static class Csv
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static string Serialize<T>(T[] objs, Dictionary<string, string[]> flatDef)
        {
            // The columns are computed once, so the header and every row share the same column
            // order.
            var properties = GetSerializeProperties(typeof(T), flatDef).ToArray();
            var builder = new StringBuilder();

            // Header names are quoted too, so a display name that holds a comma stays a single
            // field.
            builder.AppendLine(string.Join(",", properties.Select(p => Quote(p.DisplayName))));

            foreach (var obj in objs)
            {
                builder.AppendLine(string.Join(",", properties.Select(p => GetPropertyValue(obj, p, true))));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gets the columns of a type: its properties of simple types, in order, and for each dictionary property that the
        /// flatten definition names, one column per name it lists.
        /// </summary>
        public static IEnumerable<CsvProperty> GetSerializeProperties(Type type, Dictionary<string, string[]> flatDef)
        {
            // GetProperties on an interface leaves out the properties of its base interfaces, so
            // those are added here. GroupBy keeps the first property of each name, which means the
            // type's own property wins over a base's.
            var properties = new[] { type }.Concat(type.IsInterface ? type.GetInterfaces() : new Type[0])
                .SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                .GroupBy(p => p.Name)
                .Select(g => g.First());

            foreach (var property in properties)
            {
                string[] columns;

                // A flatten entry is checked before IsSimple, so a dictionary property gets one
                // column per listed key, with the key as both header and lookup; {"Tags": ["a",
                // "b"]} gives columns a and b, read from Tags["a"] and Tags["b"].
                if (flatDef != null && flatDef.TryGetValue(property.Name, out columns))
                {
                    foreach (var column in columns)
                    {
                        yield return new CsvProperty { DisplayName = column, Property = property, Key = column };
                    }
                }
                else if (IsSimple(property.PropertyType))
                {
                    // Properties that are neither flattened nor of a simple type get no column;
                    // the DisplayName attribute, when present, names the column.
                    var displayName = property.GetCustomAttribute<DisplayNameAttribute>();
                    yield return new CsvProperty { DisplayName = displayName != null ? displayName.DisplayName : property.Name, Property = property };
                }
            }
        }

        /// <summary>
        /// Gets the formatted value of a column of an object, quoted for CSV when asked to.
        /// </summary>
        public static object GetPropertyValue<T>(T obj, CsvProperty property, bool quote)
        {
            var value = property.Property.GetValue(obj);

            if (property.Key != null)
            {
                var dictionary = value as IDictionary;
                // A missing key, or a value that is not an IDictionary, gives an empty cell.
                value = dictionary != null && dictionary.Contains(property.Key) ? dictionary[property.Key] : null;
            }

            string text;

            if (value == null)
            {
                text = "";
            }
            else if (value is DateTime)
            {
                // The fixed format writes no fraction of a second and no time zone kind, so these
                // do not survive a round trip.
                text = ((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            }
            else
            {
                // The invariant culture writes 1.5 rather than 1,5, so no comma from a decimal
                // separator splits the field.
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            return quote ? Quote(text) : text;
        }

        public static IEnumerable<T> Deserialize<T>(string csv)
            where T : new()
        {
            // An empty line comes out of ReadRows as one empty field and is dropped here;
            // "a,b\n\n1,2" leaves two rows. In a one-column document, a row with a single empty
            // value is dropped the same way.
            var rows = ReadRows(csv).Where(r => r.Length > 1 || r[0].Length > 0).ToList();

            if (rows.Count == 0)
            {
                yield break;
            }

            // No flatten definition is passed, so flattened columns are not read back; their
            // headers match nothing and are skipped.
            var properties = GetSerializeProperties(typeof(T), null).ToArray();
            // Headers are trimmed and matched by display name or by property name, ignoring case;
            // a header that matches nothing gets null.
            var columns = rows[0].Select(name => properties.FirstOrDefault(p =>
                string.Equals(p.DisplayName, name.Trim(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Property.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))).ToArray();

            foreach (var row in rows.Skip(1))
            {
                var obj = new T();

                // Rows of a different length from the header are accepted: extra fields are
                // ignored, and missing ones leave the property as it is.
                for (var i = 0; i < row.Length && i < columns.Length; i++)
                {
                    // An empty field leaves the value that new T() set, so a string serialized as
                    // empty comes back as that default, not as "".
                    if (columns[i] != null && columns[i].Property.CanWrite && row[i].Length > 0)
                    {
                        columns[i].Property.SetValue(obj, Parse(row[i], columns[i].Property.PropertyType));
                    }
                }

                yield return obj;
            }
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) ||
                type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(decimal);
        }

        private static object Parse(string text, Type type)
        {
            // Nullable types are unwrapped, so "5" parses into an int? as an int; empty fields
            // never reach here.
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type == typeof(string))
            {
                return text;
            }

            if (type == typeof(Guid))
            {
                return Guid.Parse(text);
            }

            if (type.IsEnum)
            {
                // Enum names are matched without regard to case.
                return Enum.Parse(type, text, true);
            }

            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            }

            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }

            // Primitives and decimal are converted with the same invariant culture that
            // GetPropertyValue writes them in.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Quote(string text)
        {
            // Text with no comma, quote or line break is returned as is; 'say "hi", ok' becomes
            // "say ""hi"", ok", wrapped in quotes.
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return text;
            }

            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        private static IEnumerable<string[]> ReadRows(string csv)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;

            for (var i = 0; i < csv.Length; i++)
            {
                var c = csv[i];

                if (quoted)
                {
                    // Inside quotes, a doubled quote stands for one quote and a single quote ends
                    // the quoting; commas and line breaks are kept as text.
                    if (c == '"' && i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    // A quote opens quoting even in the middle of a field, and the characters
                    // before it stay, so ab"c,d" reads as the one field abc,d.
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    // \r\n counts as one line break; a bare \r or \n also ends a row.
                    if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n')
                    {
                        i++;
                    }

                    fields.Add(field.ToString());
                    field.Clear();
                    yield return fields.ToArray();
                    fields.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }

            // This yields a last row that has no line break after it; text that ends with a line
            // break leaves both buffers empty here, so no extra empty row comes out.
            if (field.Length > 0 || fields.Count > 0)
            {
                fields.Add(field.ToString());
                yield return fields.ToArray();
            }
        }
    }
}
