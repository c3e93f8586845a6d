using System.ServiceProcess;

namespace ReconciliationService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ixriRio_Reconciliation()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
