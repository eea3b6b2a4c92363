/*
 * Describes a user for import and export; UserExport implements it, and the Hub's UserImport and
 * UserExport calls carry arrays of it.
 */
using System.Runtime.InteropServices;
using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Hub.Protocol
{
    [Guid("DEC98C39-1A58-4D50-95BA-C59B9B5EDDCE")]
    [ClientDependency(ClientDependency.Required)]
    public interface IUserExport
    {
        [Slot(0)]
        string UserName { get; set; }

        [Slot(1)]
        string DisplayName { get; set; }

        [Slot(2)]
        string Password { get; set; }
    }
}
