using System;

namespace BeldaRen.AirStream.Framework.Diagnostics
{
    [Flags]
    public enum ConfigurableSettings
    {
        None = 0,

        /// <summary>
        /// The setting is reported back to the caller of AirStreamConfiguration.SetConfiguration when it is set.
        /// </summary>
        Transient = 1,

        /// <summary>
        /// The setting is meant for users of the tools, not only for the developers of the services.
        /// </summary>
        Public = 2
    }

    /// <summary>
    /// Marks a static property that the configuration may set by its type and property name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        /// <summary>
        /// With no arguments the setting is neither Transient nor Public.
        /// </summary>
        public ConfigurableAttribute()
            : this(ConfigurableSettings.None)
        {
        }

        public ConfigurableAttribute(ConfigurableSettings settings)
        {
            this.Settings = settings;
        }

        public ConfigurableSettings Settings { get; private set; }

        /// <summary>
        /// Gets whether the property may be changed; every property that carries the attribute may be.
        /// </summary>
        public bool IsChangePermitted()
        {
            return true;
        }

        public bool Is(ConfigurableSettings settings)
        {
            // True only when every flag asked for is set, so Is(None) is always true; with
            // Transient | Public set, Is(Public) is true.
            return (this.Settings & settings) == settings;
        }
    }
}
