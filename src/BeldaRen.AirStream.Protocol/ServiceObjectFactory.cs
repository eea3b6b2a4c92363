/*
 * Produces data objects (classes emitted at run time whose properties are backed by plain fields),
 * proxies that turn calls into messages, and dispatchers that turn those messages back into calls
 * and answer them. A call message holds the interface Guid, the method slot and a response channel
 * as varints, then the arguments as fields 1..n, then a group-end key. A response channel of 0
 * means no answer is wanted. The answer is a single field 1 holding an IResult of the value type,
 * with either Fault or Value set. The emitted types share one static module, while data types and
 * dispatchers are cached per factory instance.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using BeldaRen.AirStream.Framework.Threading;

namespace BeldaRen.AirStream.Protocol
{
    /// <summary>
    /// Makes data objects for data interfaces, proxies for remote services and dispatchers for local services.
    /// </summary>
    public class ServiceObjectFactory : IServiceObjectFactory
    {
        public static readonly ServiceObjectFactory Default = new ServiceObjectFactory();

        /// <summary>
        /// A single run-only module is shared by every factory instance; DefineDataType holds a
        /// lock on it while it defines a type.
        /// </summary>
        private static readonly ModuleBuilder _module = AppDomain.CurrentDomain
            .DefineDynamicAssembly(new AssemblyName("BeldaRen.AirStream.Protocol.DataObjects"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("DataObjects");

        private readonly ConcurrentDictionary<Type, Type> _dataTypes = new ConcurrentDictionary<Type, Type>();
        private readonly ConcurrentDictionary<Type, Action<Stream, object, IServiceObjectContext, int>> _dispatchers =
            new ConcurrentDictionary<Type, Action<Stream, object, IServiceObjectContext, int>>();

        public static T New<T>()
        {
            return Default.Create<T>();
        }

        public T Create<T>()
        {
            return (T)this.Create(typeof(T));
        }

        public object Create(Type type)
        {
            // Only data interfaces are accepted; any other type makes DefineDataType throw
            // ArgumentOutOfRangeException.
            return Activator.CreateInstance(_dataTypes.GetOrAdd(type, DefineDataType));
        }

        public T Create<T>(IMessagePort sendPort, IServiceObjectContext context)
        {
            // Every call on the returned object goes to ServiceProxy.Invoke, which needs the three
            // fields set below before it is first called.
            var proxy = DispatchProxy.Create<T, ServiceProxy>();
            var serviceProxy = (ServiceProxy)(object)proxy;
            serviceProxy.Port = sendPort;
            serviceProxy.Context = context;
            serviceProxy.Factory = this;
            return proxy;
        }

        public object Create(Type type, IMessagePort sendPort, IServiceObjectContext context)
        {
            // Reaches the generic overload through reflection; it is the only generic Create that
            // takes two parameters.
            return typeof(ServiceObjectFactory).GetMethods()
                .Single(m => m.Name == nameof(Create) && m.IsGenericMethod && m.GetParameters().Length == 2)
                .MakeGenericMethod(type)
                .Invoke(this, new object[] { sendPort, context });
        }

        public Action<Stream, object, IServiceObjectContext, int> GetMessageDispatcher(Type type)
        {
            return _dispatchers.GetOrAdd(type, this.CreateMessageDispatcher);
        }

        private Action<Stream, object, IServiceObjectContext, int> CreateMessageDispatcher(Type type)
        {
            // Keys are (interface Guid, slot), matching the header that ServiceProxy writes; only
            // methods with a SlotAttribute are reachable, and a duplicate key across the type and
            // its bases makes ToDictionary throw.
            var methods = new[] { type }.Concat(type.GetInterfaces())
                .SelectMany(i => i.GetMethods().Select(m => new { Id = ObjectCodec.GetInterfaceId(i), Method = m }))
                .Where(m => m.Method.GetCustomAttribute<SlotAttribute>() != null)
                .ToDictionary(m => Tuple.Create(m.Id, m.Method.GetCustomAttribute<SlotAttribute>().Slot), m => m.Method);

            return (stream, target, context, channel) =>
            {
                var reader = new BinaryReader(stream);
                // The header must be read in the order it was written: Guid, slot, then response
                // channel.
                var key = Tuple.Create(Codec.ReadGuid(reader), (int)Codec.ReadVarint(reader));
                var responseChannel = (int)Codec.ReadVarint(reader);
                // The value type stays INull for void methods and for plain Task returns, so their
                // answer carries no value.
                var valueType = typeof(INull);
                Task task;

                try
                {
                    MethodInfo method;

                    if (!methods.TryGetValue(key, out method))
                    {
                        throw new AirStreamPeerException("Method " + key.Item2 + " of interface " + key.Item1 + " is not implemented by " + type.Name + ".");
                    }

                    if (method.ReturnType.IsGenericType)
                    {
                        valueType = method.ReturnType.GetGenericArguments()[0];
                    }

                    var parameters = method.GetParameters();
                    // Arguments start at their defaults, zero for value types and null otherwise,
                    // because null arguments were never written and absent fields are never set.
                    var args = parameters.Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();

                    // Field n fills parameter n - 1; field 0 and numbers beyond the parameter
                    // count are skipped.
                    ObjectCodec.ReadFields(reader, field => field > 0 && field <= args.Length ? parameters[field - 1].ParameterType : null,
                        (field, value) => args[field - 1] = value, this);

                    // A method that returns no Task counts as completed at once, with no value.
                    task = method.Invoke(target, args) as Task ?? Task.FromResult<object>(null);
                }
                catch (Exception ex)
                {
                    // Unwrapping TargetInvocationException makes the fault describe the method's
                    // own exception; a missing method becomes a fault the same way.
                    task = Task.FromException(ex is TargetInvocationException ? ex.InnerException : ex);
                }

                // With a response channel of 0 nothing is sent, and a fault goes unreported.
                if (responseChannel != 0)
                {
                    // A result that cannot be sent is answered with the fault that stopped it, and no value.
                    var continuation = new MessageDispatchContinuationState(context, responseChannel);
                    // The first continuation runs synchronously on the thread that completes the
                    // task; the second runs only when that first SendResult throws.
                    task.ContinueWith((t, state) => this.SendResult(t, valueType, (MessageDispatchContinuationState)state), continuation, TaskContinuationOptions.ExecuteSynchronously)
                        .ContinueWith((t, state) => this.SendResult(t, typeof(INull), (MessageDispatchContinuationState)state), continuation, TaskContinuationOptions.OnlyOnFaulted).Forget();
                }
            };
        }

        private void SendResult(Task task, Type valueType, MessageDispatchContinuationState continuation)
        {
            var resultType = typeof(IResult<>).MakeGenericType(valueType);
            var result = this.Create(resultType);

            if (task.IsFaulted || task.IsCanceled)
            {
                // A faulted task yields its innermost exception and a cancelled one yields a
                // TaskCanceledException; the context turns either into a fault description.
                var exception = task.IsFaulted ? task.Exception.GetBaseException() : new TaskCanceledException(task);
                resultType.GetProperty("Fault").SetValue(result, continuation.ServiceObjectContext.GetFaultDescription(exception));
            }
            else if (valueType != typeof(INull))
            {
                // Task<T>.Result is read through reflection because T is known only at run time;
                // the task has already finished, so reading it does not block.
                resultType.GetProperty("Value").SetValue(result, typeof(Task<>).MakeGenericType(valueType).GetProperty("Result").GetValue(task));
            }

            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                // No group-end key follows this field; the proxy's reader simply stops at the end
                // of the stream.
                ObjectCodec.WriteField(writer, 1, resultType, result);
                writer.Flush();
                // GetBuffer avoids a copy, and only the first Length bytes of it are sent.
                continuation.ServiceObjectContext.GetRemoteChannelPort(continuation.ResponseChannel).Send(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }

        private static Type DefineDataType(Type type)
        {
            if (!ObjectCodec.IsDataInterface(type))
            {
                throw new ArgumentOutOfRangeException(nameof(type), type, "Only data interfaces have data objects.");
            }

            lock (_module)
            {
                // The random suffix keeps type names unique across factory instances that share
                // the module and across interfaces with the same name; IPoint becomes
                // DataObjects.Point_ followed by 32 hex digits.
                var builder = _module.DefineType("DataObjects." + type.Name.TrimStart('I') + "_" + Guid.NewGuid().ToString("N"),
                    TypeAttributes.Public | TypeAttributes.Class, typeof(object), new[] { type });
                var accessors = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName;

                // Grouping by name gives a property that is redeclared in several bases one field
                // and one pair of accessors.
                foreach (var group in new[] { type }.Concat(type.GetInterfaces()).SelectMany(i => i.GetProperties()).GroupBy(p => p.Name))
                {
                    // The interface's own declaration comes before those of its bases, so its
                    // property type wins.
                    var propertyType = group.First().PropertyType;
                    var field = builder.DefineField("_" + group.Key, propertyType, FieldAttributes.Private);
                    var property = builder.DefineProperty(group.Key, PropertyAttributes.None, propertyType, null);

                    var getter = builder.DefineMethod("get_" + group.Key, accessors, propertyType, Type.EmptyTypes);
                    var il = getter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldfld, field);
                    il.Emit(OpCodes.Ret);
                    property.SetGetMethod(getter);

                    // A setter is emitted even for a get-only interface property, which lets
                    // ObjectCodec.ReadObject fill every slot through this class.
                    var setter = builder.DefineMethod("set_" + group.Key, accessors, null, new[] { propertyType });
                    il = setter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Stfld, field);
                    il.Emit(OpCodes.Ret);
                    property.SetSetMethod(setter);

                    // Binding every declaration's accessors makes reads and writes through any
                    // base interface reach the same field.
                    foreach (var declared in group)
                    {
                        if (declared.GetMethod != null)
                        {
                            builder.DefineMethodOverride(getter, declared.GetMethod);
                        }

                        if (declared.SetMethod != null)
                        {
                            builder.DefineMethodOverride(setter, declared.SetMethod);
                        }
                    }
                }

                return builder.CreateType();
            }
        }

        /// <summary>
        /// Forwards each call to the remote channel; a call that returns a task waits for its result on a response channel.
        /// </summary>
        public class ServiceProxy : DispatchProxy
        {
            /// <summary>
            /// Create sets these fields right after making the proxy, and Invoke uses all three.
            /// </summary>
            internal IMessagePort Port;
            internal IServiceObjectContext Context;
            internal ServiceObjectFactory Factory;

            /// <summary>
            /// For each method: its slot, the IResult type of its answer, and the cast of the answer to its task type.
            /// </summary>
            private static readonly ConcurrentDictionary<MethodInfo, Tuple<SlotAttribute, Type, MethodInfo>> _methods =
                new ConcurrentDictionary<MethodInfo, Tuple<SlotAttribute, Type, MethodInfo>>();

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // Computed once per method; a void or plain Task return uses INull as its value
                // type.
                var call = _methods.GetOrAdd(targetMethod, m =>
                {
                    var valueType = m.ReturnType.IsGenericType ? m.ReturnType.GetGenericArguments()[0] : typeof(INull);
                    return Tuple.Create(m.GetCustomAttribute<SlotAttribute>(), typeof(IResult<>).MakeGenericType(valueType),
                        typeof(ServiceProxy).GetMethod(nameof(Cast), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(valueType));
                });
                var slot = call.Item1;

                // A method without a SlotAttribute cannot be addressed remotely, so calling it
                // throws.
                if (slot == null)
                {
                    throw new NotSupportedException(targetMethod.Name + " has no slot.");
                }

                var returnType = targetMethod.ReturnType;
                var resultType = call.Item2;
                TaskCompletionSource<object> completion = null;
                var responseChannel = 0;

                // Task and Task<T> returns get a response channel; void calls are sent one-way
                // with channel 0.
                if (returnType != typeof(void))
                {
                    // Continuations run asynchronously, so awaiting callers do not run on the
                    // thread that delivers the answer.
                    completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                    responseChannel = this.Context.BindObject(completion, (stream, state, context, channel) =>
                    {
                        // Releasing the channel first makes it single-use, whatever the answer
                        // holds.
                        context.ReleaseObject(channel);
                        object result = null;

                        try
                        {
                            // Only field 1 is read, as the IResult type; anything else is skipped.
                            ObjectCodec.ReadFields(new BinaryReader(stream), field => field == 1 ? resultType : null, (field, value) => result = value, this.Factory);
                        }
                        catch (Exception ex)
                        {
                            completion.TrySetException(ex);
                            return;
                        }

                        // If no field 1 arrived, the call completes with null.
                        var fault = result == null ? null : (IFaultDescription)resultType.GetProperty("Fault").GetValue(result);

                        if (fault != null)
                        {
                            completion.TrySetException(new AirStreamPeerException(fault));
                        }
                        else
                        {
                            completion.TrySetResult(result == null ? null : resultType.GetProperty("Value").GetValue(result));
                        }
                    });
                }

                using (var buffer = new MemoryStream())
                using (var writer = new BinaryWriter(buffer))
                {
                    Codec.WriteGuid(writer, ObjectCodec.GetInterfaceId(targetMethod.DeclaringType));
                    Codec.WriteVarint(writer, slot.Slot);
                    Codec.WriteVarint(writer, responseChannel);

                    var parameters = targetMethod.GetParameters();

                    for (var i = 0; i < parameters.Length; i++)
                    {
                        // Arguments become fields 1..n; null arguments are left out, so the
                        // dispatcher keeps its default for them.
                        ObjectCodec.WriteField(writer, i + 1, parameters[i].ParameterType, args[i]);
                    }

                    ObjectCodec.WriteKey(writer, 0, Codec.WireTypeGroupEnd);
                    writer.Flush();

                    try
                    {
                        this.Port.Send(buffer.GetBuffer(), 0, (int)buffer.Length);
                    }
                    catch (Exception ex)
                    {
                        // A one-way call reports a send failure by throwing; a call that expects a
                        // result releases its channel and faults the returned task instead.
                        if (completion == null)
                        {
                            throw;
                        }

                        this.Context.ReleaseObject(responseChannel);
                        completion.TrySetException(ex);
                    }
                }

                if (completion == null)
                {
                    return null;
                }

                // A plain Task return receives the Task<object> itself, since that is a Task.
                if (!returnType.IsGenericType)
                {
                    return completion.Task;
                }

                // A Task<T> return goes through the cached Cast<T>, which turns the Task<object>
                // into the declared task type.
                return call.Item3.Invoke(null, new object[] { completion.Task });
            }

            private static async Task<T> Cast<T>(Task<object> task)
            {
                // ConfigureAwait(false) keeps the cast off the caller's synchronization context.
                return (T)await task.ConfigureAwait(false);
            }
        }
    }
}
