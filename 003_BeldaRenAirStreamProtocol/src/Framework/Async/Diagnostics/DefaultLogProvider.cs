namespace BeldaRen.AirStream.Framework.Async.Diagnostics
{
    public class DefaultLogProvider
    {
    }
}
