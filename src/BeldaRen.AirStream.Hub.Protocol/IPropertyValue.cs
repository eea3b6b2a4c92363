/*
 * Carries a name/value pair of strings; PropertyValue.Create writes booleans as "true" or "false".
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("385E8A18-15C0-494F-897B-1D8DFACA0353")]
    [ClientDependency(ClientDependency.Required)]
    public interface IPropertyValue
    {
        [Slot(0)]
        string Name { get; set; }

        [Slot(1)]
        string Value { get; set; }
    }
}
