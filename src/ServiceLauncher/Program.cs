/*
 * Entry point that hands one Service1 instance to the Windows Service Control Manager, which then
 * calls its start and stop handlers.
 */
namespace ServiceLauncher
{
    using GuardoService;
    using System.ServiceProcess;

    static class Program
    {
        #region Private Methods

        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            // Blocks while the service runs, so the process must be started by the Service Control
            // Manager rather than run directly.
            ServiceBase.Run(ServicesToRun);
        }

        #endregion Private Methods
    }
}
