using System.ServiceProcess;

namespace QuaraTix
{
    /// <summary>
    /// The start: the service manager (mono-service here) calls Main, which runs the one Server.
    /// </summary>
    static class NWMain
    {
        internal static Server Server;

        static void Main()
        {
            ServiceBase.Run(new Server());
        }
    }
}
