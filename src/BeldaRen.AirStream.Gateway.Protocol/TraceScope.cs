using System;
using System.Text;
using NLog;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    /// <summary>
    /// Writes the events of one instance of an application to the log at trace level, each with its name/value pairs.
    /// </summary>
    public class TraceScope
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        private readonly string _prefix;

        public TraceScope(TraceScope parent, Guid applicationId, Guid instanceId)
        {
            // A nested scope begins with its parent's prefix. Each id is in the "N" format: 32 hex
            // digits with no hyphens.
            _prefix = (parent != null ? parent._prefix + " " : "") + applicationId.ToString("N") + "/" + instanceId.ToString("N");
        }

        public void Write(string eventName, params object[] keyValuePairs)
        {
            // When trace is off, the line is never built.
            if (!_log.IsTraceEnabled)
            {
                return;
            }

            var line = new StringBuilder(_prefix).Append(' ').Append(eventName);

            // Items are read as name then value, and an odd last item is dropped.
            for (var i = 0; i + 1 < keyValuePairs.Length; i += 2)
            {
                line.Append(' ').Append(keyValuePairs[i]).Append('=').Append(keyValuePairs[i + 1]);
            }

            _log.Trace(line.ToString());
        }
    }
}
