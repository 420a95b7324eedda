using System.ServiceProcess;

namespace PressureService
{
    /// <summary>
    /// The Windows service that Program.Main hands to ServiceBase.Run; it runs one ServiceInternals
    /// </summary>
    public class Pressure : ServiceBase
    {
        private ServiceInternals program = new ServiceInternals();

        public Pressure()
        {
            ServiceName = "Pressure";
        }

        protected override void OnStart(string[] args)
        {
            program.Start(args);
        }

        protected override void OnStop()
        {
            program.Stop();
        }
    }
}
