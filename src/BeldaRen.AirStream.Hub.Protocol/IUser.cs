/*
 * Identifies a user by Guid, with a login name and a display name; UserExport copies the two names
 * but not the Id.
 */
using System;
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("10A01B7F-E324-4CD2-BE7C-8FCBD1D10B03")]
    [ClientDependency(ClientDependency.Required)]
    public interface IUser
    {
        [Slot(0)]
        Guid Id { get; set; }

        [Slot(1)]
        string UserName { get; set; }

        [Slot(2)]
        string DisplayName { get; set; }
    }
}
