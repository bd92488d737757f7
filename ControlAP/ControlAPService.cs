using System.ServiceProcess;

namespace ControlAP
{
    /// <summary>The BRIVERIA KB Lock Service: runs the hidden ControlAPForm, which keeps ASUSKBLock.exe running.</summary>
    public class ControlAPService : ServiceBase
    {
        public ControlAPService()
        {
            ServiceName = "BRIVERIA KB Lock Service";
        }

        protected override void OnStart(string[] args)
        {
            // Returns immediately because the form runs on its own thread, so OnStart does not
            // block.
            ControlAPForm.Start();
        }

        protected override void OnStop()
        {
            // Throws InvalidOperationException if the hidden form has not been shown yet.
            ControlAPForm.Stop();
        }

        static void Main()
        {
            ServiceBase.Run(new ControlAPService());
        }
    }
}
