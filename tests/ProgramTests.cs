using System.Collections;
using System.IO;
using InstallLib;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        readonly TestMachine machine = new TestMachine();

        [Fact]
        public void SetAutoRotation_SetsRotationFromItsArgument()
        {
            string program = Path.Combine(TestMachine.Bin, "SetAutoRotation.exe");
            machine.Run(program, "1");
            Assert.Equal("1", machine.Read("autorotation"));
            machine.Run(program, "0");
            Assert.Equal("0", machine.Read("autorotation"));
            // Without an argument, rotation stays at the last value, "0", and nothing is logged,
            // so the log keeps exactly two lines.
            machine.Run(program);
            Assert.Equal("0", machine.Read("autorotation"));
            string[] log = machine.Read("Log_SetAutoRotation.txt").Split('\n');
            Assert.Equal(2, log.Length);
            Assert.EndsWith(" SetAutoRotation true result:True", log[0]);
            Assert.EndsWith(" SetAutoRotation false result:True", log[1]);
        }

        [Fact]
        public void CheckServiceStatus_LogsItsAttemptToStartTheService()
        {
            machine.Run(Path.Combine(TestMachine.Bin, "CheckServiceStatus.exe"));
            string[] log = machine.Read("Log_CheckServiceStatus.txt").Split('\n');
            Assert.EndsWith(" CheckServiceStatus start", log[0]);
            // Either a status line or an exception line is accepted, so the test passes whether or
            // not the service can be started on this machine.
            Assert.Matches(" (service status:|StartService ex:)", log[1]);
            Assert.EndsWith(" CheckServiceStatus end", log[log.Length - 1]);
        }

        [Fact]
        public void InstallLib_RunsInstallerAfterCommitAndOnUninstall()
        {
            machine.Run(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "installutil.exe"), "InstallLib.dll");
            Assert.Equal(new[] { "" }, File.ReadAllLines(Path.Combine(machine.Folder, "installer")));
            new InstallerLauncher().Uninstall(new Hashtable());
            Assert.Equal(new[] { "", "u" }, File.ReadAllLines(Path.Combine(machine.Folder, "installer")));
        }
    }
}
