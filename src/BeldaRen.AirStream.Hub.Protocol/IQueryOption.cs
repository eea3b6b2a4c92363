/*
 * Carries a string name/value option for queries; QueryOption.Create writes booleans as "true" or
 * "false".
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("19EF05AC-1F86-4B02-BC05-F76D178416FF")]
    [ClientDependency(ClientDependency.Required)]
    public interface IQueryOption
    {
        [Slot(0)]
        string Name { get; set; }

        [Slot(1)]
        string Value { get; set; }
    }
}
