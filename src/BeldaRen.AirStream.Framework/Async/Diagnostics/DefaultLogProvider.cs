using NLog;

namespace BeldaRen.AirStream.Framework.Async.Diagnostics
{
    /// <summary>
    /// Gives the asynchronous parts their loggers, from the process's NLog configuration.
    /// </summary>
    public class DefaultLogProvider
    {
        /// <summary>
        /// Virtual so that a subclass can supply other loggers. This one returns NLog's logger of
        /// that name.
        /// </summary>
        public virtual ILogger GetLogger(string name)
        {
            return LogManager.GetLogger(name);
        }
    }
}
