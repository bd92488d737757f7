/*
 * Runs ControlAP's form inside ControlAPHost, from copies of its files in a fresh machine folder,
 * and drives it with display power messages on stdin. It then reads Log_ControlAP.txt to check
 * three things: nothing is launched while the display is off, the short-lived program is launched
 * and its exit code read at least twice once the display is on, and launches stop after the
 * display goes off again.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    public class ControlAPTests
    {
        [Fact]
        public void ControlAP_StartsASUSKBLockOnceTheDisplayIsOnAndRestartsItAfterItExits()
        {
            TestMachine machine = new TestMachine();
            string folder = Path.Combine(machine.Folder, "ControlAP");
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "ControlAPHost.exe", "ControlAP.exe", "InstallLib.dll", "StaticTools.dll", "libuser32.so", "libUser32.so" })
                File.Copy(Path.Combine(TestMachine.Bin, file), Path.Combine(folder, file));
            // A short-lived program in ASUSKBLock.exe's place: SetAutoRotation.exe ends at once when given no argument.
            File.Copy(Path.Combine(TestMachine.Bin, "SetAutoRotation.exe"), Path.Combine(folder, "ASUSKBLock.exe"));
            using (Process host = machine.Start(Path.Combine(folder, "ControlAPHost.exe")))
            {
                try
                {
                    // The first message is sent only after "Initial end" is logged, so the form is
                    // ready and a message cannot arrive before it.
                    Assert.True(TestMachine.WaitFor(() => machine.Read("Log_ControlAP.txt").Contains("Initial end")));
                    host.StandardInput.WriteLine("0");
                    // This pause gives the form time to launch by mistake, so that the absence of
                    // "RunProcess start" means something.
                    Thread.Sleep(1000);
                    Assert.DoesNotContain("RunProcess start", machine.Read("Log_ControlAP.txt"));

                    host.StandardInput.WriteLine("1");
                    Assert.True(TestMachine.WaitFor(() => Regex.Matches(machine.Read("Log_ControlAP.txt"), "get application exitCode:0").Count >= 2));

                    host.StandardInput.WriteLine("0");
                    Assert.True(TestMachine.WaitFor(() => Regex.Matches(machine.Read("Log_ControlAP.txt"), "resetEvent reset").Count >= 2));
                    Thread.Sleep(1500);
                    // Two equal counts taken 1.5 s apart show that no restart happens after the
                    // display goes off.
                    int starts = Regex.Matches(machine.Read("Log_ControlAP.txt"), "RunProcess start").Count;
                    Thread.Sleep(1500);
                    Assert.Equal(starts, Regex.Matches(machine.Read("Log_ControlAP.txt"), "RunProcess start").Count);
                }
                finally
                {
                    // Closing stdin ends the host's reader loop, which calls Environment.Exit(0).
                    // Kill is used only when that takes more than 5 s.
                    host.StandardInput.Close();
                    if (!host.WaitForExit(5000))
                        host.Kill();
                }
            }
        }
    }
}
