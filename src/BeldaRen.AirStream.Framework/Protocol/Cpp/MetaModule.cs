/*
 * Builds, by reflection, a description of the interfaces, enums and static constant classes in the
 * given assemblies that one kind of client needs. The constructor seeds a queue with the marked
 * types that TakesIn accepts, then walks it: each interface becomes a MetaInterface, and the
 * interfaces and enums it names are queued in turn when they come from the same assemblies and
 * pass TakesIn. The MetaType subclasses turn a type into names, slots and values, and TypeName and
 * Parts are the shared helpers for spelling a type and for finding the types a type name is made
 * of.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Framework.Protocol.Cpp
{
    /// <summary>
    /// Describes the AirStream interfaces, enums and constants of a set of assemblies that a kind of client depends on,
    /// for the generators of client bindings. Types are named by their full names, arrays with [], nullables with ?,
    /// and generic types with their arguments in angle brackets; a task's result type stands for the task.
    /// </summary>
    public class MetaModule
    {
        private readonly HashSet<Assembly> _assemblies;
        private readonly ClientDependency _dependency;

        public MetaModule(Assembly[] assemblies, ClientDependency dependency)
        {
            // Kept as a set so that the check for whether a named type comes from one of the given
            // assemblies is a quick lookup.
            _assemblies = new HashSet<Assembly>(assemblies);
            _dependency = dependency;

            // Only marked types start the walk; an unmarked type enters only through an interface
            // that names it.
            var pending = new Queue<Type>(_assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.GetCustomAttribute<ClientDependencyAttribute>() != null && this.TakesIn(t)));
            var described = new HashSet<Type>();

            while (pending.Count > 0)
            {
                var type = pending.Dequeue();

                // A type can be queued more than once, for example when two interfaces both use
                // it, or when two interfaces name each other; Add returns false for the repeat, so
                // each type is described once and the walk ends.
                if (!described.Add(type))
                {
                    continue;
                }

                if (type.IsEnum)
                {
                    this.Enums.Add(new MetaEnum(type));
                }
                else if (type.IsInterface)
                {
                    var meta = new MetaInterface(type);
                    this.Interfaces.Add(meta);

                    // A type that a member names is described too, unless it is marked for other clients.
                    foreach (var used in meta.UsedTypes.Concat(type.GetInterfaces().SelectMany(Parts)).Where(t => _assemblies.Contains(t.Assembly) && this.TakesIn(t)))
                    {
                        // Base interfaces are split with Parts, so a base such as IFoo<Bar> queues
                        // both the IFoo<> definition and Bar; a queued type that is neither enum,
                        // interface nor static class is later dropped without a description.
                        pending.Enqueue(used);
                    }
                }
                else if (type.IsAbstract && type.IsSealed)
                {
                    // Reflection shows a static class as both abstract and sealed; its public
                    // constants become a constant table.
                    this.Constants.Add(new MetaConstants(type));
                }
            }

            // Ordinal sorting gives an order that does not depend on reflection order or on the
            // current culture.
            this.Interfaces.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
            this.Enums.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
            this.Constants.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
        }

        public ClientDependency Dependency => _dependency;

        public List<MetaInterface> Interfaces { get; } = new List<MetaInterface>();

        public List<MetaEnum> Enums { get; } = new List<MetaEnum>();

        public List<MetaConstants> Constants { get; } = new List<MetaConstants>();

        /// <summary>
        /// A request takes in what every client requires and what is marked for its own kind of client, so a request for
        /// Mobile takes in Required and Mobile and leaves out Optional; an unmarked type is taken in when a member uses it.
        /// </summary>
        private bool TakesIn(Type type)
        {
            // The attribute is read from the generic definition, so a constructed type such as
            // X<int> is judged by how X<> is marked.
            var attribute = (type.IsGenericType ? type.GetGenericTypeDefinition() : type).GetCustomAttribute<ClientDependencyAttribute>();
            return attribute == null || attribute.Dependency == ClientDependency.Required || attribute.Dependency == _dependency;
        }

        /// <summary>
        /// The order of checks matters: Task&lt;&gt; and Nullable&lt;&gt; are generic types, so
        /// they must be handled before the general generic case. For example, Task&lt;int[]&gt;
        /// gives "System.Int32[]", int? gives "System.Int32?", and Dictionary&lt;string, int&gt;
        /// gives "System.Collections.Generic.Dictionary&lt;System.String, System.Int32&gt;".
        /// </summary>
        public static string TypeName(Type type)
        {
            if (type == typeof(void) || type == typeof(Task))
            {
                return "void";
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                return TypeName(type.GetGenericArguments()[0]);
            }

            if (type.IsArray)
            {
                return TypeName(type.GetElementType()) + "[]";
            }

            if (Nullable.GetUnderlyingType(type) != null)
            {
                return TypeName(Nullable.GetUnderlyingType(type)) + "?";
            }

            if (type.IsGenericParameter)
            {
                // A generic parameter such as T has no full name, so its short name is written.
                return type.Name;
            }

            if (type.IsGenericType)
            {
                var name = type.GetGenericTypeDefinition().FullName;
                // Cutting at the backtick drops the arity suffix, so "Dictionary`2" becomes
                // "Dictionary".
                return name.Remove(name.IndexOf('`')) + "<" + string.Join(", ", type.GetGenericArguments().Select(TypeName)) + ">";
            }

            return type.FullName;
        }

        /// <summary>
        /// Gets the types that a type name stands on: the type itself, or the parts of an array, nullable or generic type.
        /// </summary>
        internal static IEnumerable<Type> Parts(Type type)
        {
            if (type.IsArray || Nullable.GetUnderlyingType(type) != null)
            {
                // GetElementType is null for a nullable, so the ?? picks its underlying type;
                // int?[] goes to int? and then to Int32.
                return Parts(type.GetElementType() ?? Nullable.GetUnderlyingType(type));
            }

            if (type.IsGenericType)
            {
                // Task<IFoo> yields the Task<> definition and IFoo, so generic definitions are
                // reported rather than constructed types.
                return new[] { type.GetGenericTypeDefinition() }.Concat(type.GetGenericArguments().SelectMany(Parts));
            }

            return type.IsGenericParameter ? new Type[0] : new[] { type };
        }
    }

    public abstract class MetaType
    {
        protected MetaType(Type type)
        {
            // For a generic definition, TypeName gives "Ns.IFoo<T>", and cutting the namespace and
            // its dot leaves "IFoo<T>"; any other type keeps its reflection name.
            this.Name = type.IsGenericTypeDefinition ? MetaModule.TypeName(type).Substring(type.Namespace.Length + 1) : type.Name;
            this.Namespace = type.Namespace;
            this.FullName = type.Namespace + "." + this.Name;
        }

        public string Name { get; private set; }

        public string Namespace { get; private set; }

        public string FullName { get; private set; }
    }

    public class MetaInterface : MetaType
    {
        public MetaInterface(Type type)
            : base(type)
        {
            var guid = type.GetCustomAttribute<GuidAttribute>();
            this.Guid = guid?.Value;
            this.Kind = ObjectCodec.IsDataInterface(type) ? "data" : "service";
            this.BaseInterfaces = type.GetInterfaces().Select(MetaModule.TypeName).ToArray();
            // Only members marked with SlotAttribute become Members, ordered by slot. GetMembers
            // on an interface returns only its own declared members, so inherited members appear
            // through BaseInterfaces instead.
            this.Members = type.GetMembers()
                .Where(m => m.GetCustomAttribute<SlotAttribute>() != null)
                .Select(m => new MetaMember(m))
                .OrderBy(m => m.Slot)
                .ToArray();
            // UsedTypes looks at every member, marked or not. Members other than properties and
            // methods add no types, and the later filter keeps only interfaces and enums, so
            // classes and primitives are never queued from here.
            this.UsedTypes = type.GetMembers()
                .SelectMany(m =>
                {
                    var property = m as PropertyInfo;
                    var method = m as MethodInfo;
                    return property != null ? new[] { property.PropertyType }
                        : method != null ? method.GetParameters().Select(a => a.ParameterType).Concat(new[] { method.ReturnType }) : new Type[0];
                })
                .SelectMany(MetaModule.Parts)
                .Where(t => t.IsInterface || t.IsEnum)
                .ToArray();
        }

        public string Guid { get; private set; }

        public string Kind { get; private set; }

        public string[] BaseInterfaces { get; private set; }

        public MetaMember[] Members { get; private set; }

        internal Type[] UsedTypes { get; private set; }
    }

    public class MetaMember
    {
        public MetaMember(MemberInfo member)
        {
            this.Name = member.Name;
            // Only marked members are passed in, so the attribute is present here.
            this.Slot = member.GetCustomAttribute<SlotAttribute>().Slot;

            var property = member as PropertyInfo;

            if (property != null)
            {
                this.Type = MetaModule.TypeName(property.PropertyType);
            }
            else
            {
                var method = (MethodInfo)member;
                this.ReturnType = MetaModule.TypeName(method.ReturnType);
                // A default of null is stored as the string "null", so a null Default always means
                // the parameter has no default.
                this.Parameters = method.GetParameters().Select(p => new MetaParameter
                {
                    Name = p.Name,
                    Type = MetaModule.TypeName(p.ParameterType),
                    Default = p.HasDefaultValue ? p.DefaultValue ?? "null" : null
                }).ToArray();
            }
        }

        public string Name { get; private set; }

        public int Slot { get; private set; }

        /// <summary>
        /// Gets the type of a property; null for a method.
        /// </summary>
        public string Type { get; private set; }

        public string ReturnType { get; private set; }

        public MetaParameter[] Parameters { get; private set; }
    }

    public class MetaParameter
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public object Default { get; set; }
    }

    public class MetaEnum : MetaType
    {
        public MetaEnum(Type type)
            : base(type)
        {
            // Convert.ToInt64 gives every enum one numeric type, whatever its underlying type.
            this.Values = Enum.GetNames(type).ToDictionary(n => n, n => Convert.ToInt64(Enum.Parse(type, n)));
        }

        public Dictionary<string, long> Values { get; private set; }
    }

    public class MetaConstants : MetaType
    {
        public MetaConstants(Type type)
            : base(type)
        {
            // IsLiteral keeps const fields only; static readonly fields are left out.
            this.Values = type.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral)
                .ToDictionary(f => f.Name, f => f.GetRawConstantValue());
        }

        public Dictionary<string, object> Values { get; private set; }
    }
}
