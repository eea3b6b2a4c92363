using System;
using System.Linq;

namespace BeldaRen.AirStream.Hub.Protocol.Extensions
{
    public static class DeviceExtensions
    {
        /// <summary>
        /// Gets whether the user may retain the device: it is enabled, online, and not held by someone else.
        /// </summary>
        public static bool CanUserRetain(this IDevice device, IUser user)
        {
            // A holder written as either null or Guid.Empty counts as no holder.
            return device.Enabled && !device.Deleted && device.Availability != DeviceAvailabilityStatus.Unavailable &&
                (device.RetainedById == null || device.RetainedById == Guid.Empty || device.RetainedById == user.Id);
        }

        /// <summary>
        /// Gets whether the device can run apps with native automation: Android from version 5, iOS from version 9.
        /// </summary>
        public static bool SupportsNativeAutomation(this IDevice device)
        {
            int major;
            // Only the part before the first dot counts, so "9.3.5" gives 9. A null, empty or
            // non-numeric version gives false.
            var version = (device.OperatingSystemVersion ?? "").Split('.').First();

            if (!int.TryParse(version, out major))
            {
                return false;
            }

            switch (device.OperatingSystem)
            {
                case DeviceOperatingSystem.Android:
                    return major >= 5;
                case DeviceOperatingSystem.Ios:
                    return major >= 9;
                default:
                    return false;
            }
        }
    }
}
