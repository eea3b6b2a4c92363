using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using NLog.Common;
using NLog.Targets;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Custom logging target to reduce exception spam and noise in our aggregated log files
	/// </summary>
	/// <remarks>
	///     Exceptions should result in visibility, not spam. This maintains a keyed cache of exception fingerprints (message
	///     + stack trace).
	///     A cached value will provide a 180 second period of visibility with the output of a normal log line, but subsequent
	///     logs just yield an exception type/message statement only. This ensures that logs mention
	///     the exception, but extremely high volume exceptions (arguably the most relevent because they can impact performance)
	///     don't wind up spamming logs to the point of overwhelming IO.
	/// </remarks>
	internal class LogDespammerFileTarget : FileTarget
	{
		/// <summary>
		/// 180000 milliseconds = 180 seconds, in which an identical exception is logged in full
		/// only once.
		/// </summary>
		private const int _exceptionStackDelay = 180000;
		private readonly Dictionary<int, Task> _timers = new Dictionary<int, Task> ();

		protected override void Write(AsyncLogEventInfo[] logEvents)
		{
			foreach (var logData in logEvents)
			{
				var evt = logData.LogEvent;
				var exception = evt.Exception;

				if (exception == null)
				{
					continue;
				}

				// XOR of the hash codes of the exception type, log message, exception message,
				// stack trace and level. Two parts with equal hashes cancel out. Distinct events
				// can also share a fingerprint and suppress each other.
				var fingerprint = exception.GetType().GetHashCode();

				if (evt.Message != null)
					fingerprint ^= evt.Message.GetHashCode ();

				if (exception.Message != null)
					fingerprint ^= exception.Message.GetHashCode();

				if (exception.StackTrace != null)
					fingerprint ^= exception.StackTrace.GetHashCode();

				fingerprint ^= evt.Level.GetHashCode();

				var logAll = false;

				// The lock guards the dictionary when Write is called concurrently. A fingerprint
				// starts a new window only if it has no timer or its previous delay has completed.
				lock (_timers)
				{
					Task task;
					if (!_timers.TryGetValue (fingerprint, out task) || task.IsCompleted)
					{
						logAll = true;
						// When ExceptionStackDelayOverride is set, it replaces the 180-second
						// window, in milliseconds.
						task = Task.Delay (ExceptionStackDelayOverride ?? _exceptionStackDelay);
						_timers[fingerprint] = task;
					}
				}

				if (logAll)
				{
					evt.Message += " (ID: " + fingerprint + ")";
				}
				else
				{
					// Suppress elaboration of this log entry! We don't want spam!
					evt.Exception = null;
					evt.Message += string.Format (" (ID: {0}, exception: {1}, {2})", fingerprint, exception.GetType().Name, exception.Message);
				}
			}

			// All events are forwarded, including those without an exception, with any edited
			// messages.
			base.Write (logEvents);
		}

		internal static int? ExceptionStackDelayOverride { get; set; }
	}
}
