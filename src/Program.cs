/*
 * Entry point: passes one FlowRemote instance to ServiceBase.Run, which blocks while the service
 * control manager drives it.
 */
using System.ServiceProcess;

namespace FlowRemoteClient
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new FlowRemote()
            };

            ServiceBase.Run(ServicesToRun);
        }
    }
}
