/*
 * Entry point that hands a single TalvoNo service instance to the Windows service runtime, and
 * ServiceBase.Run blocks until that service stops.
 */
using System.ServiceProcess;

namespace TalvoNo
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new TalvoNo(),
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
