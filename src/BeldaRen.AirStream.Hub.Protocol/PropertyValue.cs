/*
 * Builds the small request objects that Hub calls take: property values, query options and
 * equality criteria. Each one is made by ServiceObjectFactory.New and then filled in. Booleans
 * become the lowercase strings "true" and "false". The dictionary and array overloads route every
 * pair through the single string Create.
 */
using System.Collections.Generic;
using System.Linq;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    public static class PropertyValue
    {
        public static IPropertyValue Create(string name, string value)
        {
            var property = ServiceObjectFactory.New<IPropertyValue>();
            property.Name = name;
            property.Value = value;
            return property;
        }

        public static IPropertyValue Create(string name, bool value)
        {
            // bool.ToString would give "True"; the explicit strings keep the lowercase form.
            return Create(name, value ? "true" : "false");
        }

        public static IPropertyValue[] Create(Dictionary<string, string> values)
        {
            // A null dictionary gives null, not an empty array; the pairs keep the dictionary's
            // enumeration order.
            return values == null ? null : values.Select(kv => Create(kv.Key, kv.Value)).ToArray();
        }

        public static IPropertyValue[] CreateArray(string name, string value)
        {
            return new[] { Create(name, value) };
        }
    }

    public static class QueryOption
    {
        public static IQueryOption Create(string name, bool value)
        {
            var option = ServiceObjectFactory.New<IQueryOption>();
            option.Name = name;
            option.Value = value ? "true" : "false";
            return option;
        }
    }

    public static class QueryCriteria
    {
        public static IQueryCriteria Equal(string field, object value)
        {
            var criteria = ServiceObjectFactory.New<IQueryCriteria>();
            criteria.Field = field;
            // A null value stays null; any other value goes through ToString, so 5 becomes "5".
            criteria.Value = value == null ? null : value.ToString();
            return criteria;
        }
    }
}
