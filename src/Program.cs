/*
 * Runs the pressure workload either as a console program, when the arguments include -console, or
 * as a Windows service through ServiceBase.Run with a Pressure instance. In console mode, any key
 * other than q is read and ignored.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace PressureService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application
        /// </summary>
        private static void Main(string[] args)
        {
            if (args.Contains("-console"))
            {
                Console.WriteLine("press 'q' to quit.");
                ServiceInternals program = new ServiceInternals();
                program.Start(args);
                ConsoleKeyInfo keyInfo;
                do
                {
                    keyInfo = Console.ReadKey();
                }
                while (keyInfo.KeyChar != 'q');
                // Stop ends the whole process, so nothing after this line runs.
                program.Stop();
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
                { 
                    new Pressure() 
                };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
