using System;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>Test host: runs ControlAPForm from this program's folder and hands it, through WndProc, the
    /// monitor power message of each line read from stdin ("1" display on, "0" off), as Windows would.</summary>
    class ControlAPHost : ControlAP.ControlAPForm
    {
        void MonitorPower(byte data)
        {
            PowerSetting.Send(Handle, PowerSetting.GUID_MONITOR_POWER_ON, data, WndProc);
        }

        [STAThread]
        static void Main()
        {
            ControlAPHost form = new ControlAPHost();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // A line that is not a number from 0 to 255 throws here, on a background
                    // thread, which ends the host.
                    byte data = byte.Parse(line);
                    // WndProc must run on the form's own thread, as Windows would call it; Invoke
                    // also waits until the message has been handled.
                    form.Invoke(new MethodInvoker(() => form.MonitorPower(data)));
                }
                // Input closed (the test's finally closes it): the host ends without a window to
                // close.
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
            Application.Run(form);
        }
    }
}
