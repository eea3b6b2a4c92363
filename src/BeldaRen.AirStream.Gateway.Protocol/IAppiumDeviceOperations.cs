/*
 * Declares one remote Appium device operation, rebooting a device by vendor id, with options that
 * default to null.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    [Guid("7A565672-F43B-4794-8A0C-FABA834868ED")]
    [ClientDependency(ClientDependency.Required)]
    public interface IAppiumDeviceOperations
    {
        [Slot(0)]
        Task<IOperationResult> RebootDevice(string vendorUniqueId, IPropertyValue[] options = null);
    }
}
