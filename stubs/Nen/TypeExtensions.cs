// Stand-in for the Nen library (Nen.Reflection), an outside library that no package registry serves.
// It holds only what the CLI calls: GetVariables, with the variable's Name and GetValue.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Nen.Reflection
{
    /// <summary>
    /// A property or a field of a type.
    /// </summary>
    public class Variable
    {
        private readonly MemberInfo _member;

        public Variable(MemberInfo member)
        {
            _member = member;
        }

        public string Name => _member.Name;

        public object GetValue(object instance)
        {
            var property = _member as PropertyInfo;
            return property != null ? property.GetValue(instance) : ((FieldInfo)_member).GetValue(instance);
        }
    }

    public static class TypeExtensions
    {
        /// <summary>
        /// Gets the public instance properties and fields that the type declares, in order.
        /// </summary>
        public static IEnumerable<Variable> GetVariables(this Type type)
        {
            var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            return type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0).Cast<MemberInfo>()
                .Concat(type.GetFields(flags))
                .Select(m => new Variable(m));
        }
    }
}
