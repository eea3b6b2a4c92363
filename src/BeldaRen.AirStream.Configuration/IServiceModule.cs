/*
 * A module contract whose setup runs through one parameterless Load call.
 */
namespace BeldaRen.AirStream.Configuration
{
    public interface IServiceModule
    {
        void Load();
    }
}
