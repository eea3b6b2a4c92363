using System;
using System.Linq;
using System.Reflection;
using System.Text;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

namespace BeldaRen.AirStream.Framework.Text
{
    /// <summary>
    /// Renders the exception of a log event with the wrappers of asynchronous code taken off: an AggregateException
    /// becomes its inner exceptions, a TargetInvocationException its inner exception.
    /// </summary>
    [LayoutRenderer("async-exception-formatter")]
    public class AsyncExceptionLayoutRenderer : LayoutRenderer
    {
        /// <summary>
        /// ToString is the first member, so it is the default when Format is not set.
        /// </summary>
        public enum ExceptionFormat
        {
            ToString,
            Message
        }

        /// <summary>
        /// Gets or sets the format: ToString renders each exception whole, Message only its type and message.
        /// </summary>
        public ExceptionFormat Format { get; set; }

        /// <summary>
        /// This registers under the attribute's name, so layouts can use
        /// ${async-exception-formatter}.
        /// </summary>
        public static void Register()
        {
            ConfigurationItemFactory.Default.LayoutRenderers.RegisterDefinition("async-exception-formatter", typeof(AsyncExceptionLayoutRenderer));
        }

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // An event without an exception renders nothing.
            if (logEvent.Exception == null)
            {
                return;
            }

            var exceptions = Unwrap(logEvent.Exception).ToArray();

            for (var i = 0; i < exceptions.Length; i++)
            {
                if (i > 0)
                {
                    // Each exception after the first starts on its own line.
                    builder.AppendLine();
                }

                var exception = exceptions[i];
                builder.Append(Format == ExceptionFormat.ToString
                    ? exception.ToString()
                    : exception.GetType().FullName + ": " + exception.Message);
            }
        }

        private static System.Collections.Generic.IEnumerable<Exception> Unwrap(Exception exception)
        {
            var aggregate = exception as AggregateException;

            if (aggregate != null)
            {
                // Flatten lifts nested AggregateExceptions, and each inner exception is still
                // unwrapped in case it is a TargetInvocationException.
                return aggregate.Flatten().InnerExceptions.SelectMany(Unwrap);
            }

            // A TargetInvocationException with no inner exception is rendered itself.
            if (exception is TargetInvocationException && exception.InnerException != null)
            {
                return Unwrap(exception.InnerException);
            }

            return new[] { exception };
        }
    }
}
