using System.ServiceProcess;
using System.Timers;

namespace mideVel
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Runs the single service under the Service Control Manager; launching the exe
            // directly does not start the timer.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new mideVel()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
