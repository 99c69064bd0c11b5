using System;
using System.Threading;
using System.ServiceProcess;

namespace LandaRiaService
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args)
		{
			// A single RUN argument, in any case, runs the service in this process for two days,
			// outside the service manager.
			if (args.Length == 1 && args[0].ToUpper() == "RUN")
			{
				RecordingService myService = new RecordingService();
				myService.Start();
				// Sleep for 2 days
				Thread.Sleep(TimeSpan.FromDays(2));
			}
			else
			{
				ServiceBase[] ServicesToRun;
				ServicesToRun = new ServiceBase[]
				{
				new RecordingService()
				};
				ServiceBase.Run(ServicesToRun);
			}
		}
	}
}
