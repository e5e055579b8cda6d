using System.ServiceProcess;

namespace IxtenoService
{
    static class Program
    {
        /// <summary>
        /// Hands the service to the service host, which calls OnStart and OnStop.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new GARLENOIxtenoService());
        }
    }
}
