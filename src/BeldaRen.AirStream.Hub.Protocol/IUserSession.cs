/*
 * Returned by Login, LoginWithApiKey and ResumeSession; its SessionToken can be passed back to
 * ResumeSession later.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("86E31C78-50DE-4D95-908D-24D9FAC830F7")]
    [ClientDependency(ClientDependency.Required)]
    public interface IUserSession
    {
        [Slot(0)]
        string SessionToken { get; set; }

        [Slot(1)]
        IUser User { get; set; }
    }
}
