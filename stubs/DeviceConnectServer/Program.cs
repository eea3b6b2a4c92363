// Stand-in for the DeviceConnect farm's servers (Hub, Gateway, web server).
namespace DeviceConnectServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
        }
    }
}
