using System.Collections.Generic;
using System.Linq;

namespace BeldaRen.AirStream.Hub.Protocol
{
    public static class ApplicationExtensions
    {
        /// <summary>
        /// Orders applications from the newest upload to the oldest.
        /// </summary>
        public static IEnumerable<IApplication> OrderByLatestFirst(this IEnumerable<IApplication> applications)
        {
            // Applications with the same CreatedDate put the higher VersionCounter first.
            return applications.OrderByDescending(a => a.CreatedDate).ThenByDescending(a => a.VersionCounter);
        }
    }
}
