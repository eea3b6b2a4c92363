using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    /// <summary>
    /// Keeps the items whose field equals the value.
    /// </summary>
    [Guid("AF2407F9-F2D9-466C-8734-791F84756BBC")]
    [ClientDependency(ClientDependency.Required)]
    public interface IQueryCriteria
    {
        [Slot(0)]
        string Field { get; set; }

        /// <summary>
        /// QueryCriteria.Equal fills this with the ToString of the value, or with null.
        /// </summary>
        [Slot(1)]
        string Value { get; set; }
    }
}
