/*
 * Entry point that passes the spooler service to ServiceBase.Run, which blocks while the service
 * control manager drives it.
 */
using System.ServiceProcess;

namespace SysaRio
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] 
            { 
                new HTMLSpoolerService() 
            };
            ServiceBase.Run(servicesToRun);
        }
    }
}
