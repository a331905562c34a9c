/*
 * Entry point that hands one InfoSecSvc instance to ServiceBase.Run, which blocks until the
 * service stops.
 */
using System.ServiceProcess;

namespace InfoSecSvc
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] 
			{ 
				new InfoSecSvc() 
			};

            ServiceBase.Run(servicesToRun);
		}
    }
}
