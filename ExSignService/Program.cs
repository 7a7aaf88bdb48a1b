using System.ServiceProcess;

namespace ExSignService
{
    static class Program
    {
        /// <summary>
        /// Main entry point of the application.
        /// </summary>
        static void Main()
        {
            // Blocks until the service stops, dispatching control requests to Service1.
            ServiceBase.Run(new ServiceBase[]
            {
                new Service1()
            });
        }
    }
}
