// Stand-in for TzdbDateTimeZoneSource.MapTimeZoneId(TimeZoneInfo), a NodaTime 1.x member that no served NodaTime has.
using System;

namespace NodaTime.TimeZones
{
    public static class TzdbDateTimeZoneSourceExtensions
    {
        /// <summary>
        /// Maps a system time zone to its tzdb id: a Windows id through the source's Windows mapping, a tzdb id as it is.
        /// Returns null when the source knows neither.
        /// </summary>
        public static string MapTimeZoneId(this TzdbDateTimeZoneSource source, TimeZoneInfo timeZone)
        {
            string id;

            if (source.WindowsMapping.PrimaryMapping.TryGetValue(timeZone.Id, out id))
            {
                return id;
            }

            return source.CanonicalIdMap.ContainsKey(timeZone.Id) ? timeZone.Id : null;
        }
    }
}
