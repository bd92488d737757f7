/*
 * Drives the keyboard controllers against temporary machine folders made by TestMachine, then
 * reads back the files they write. The first test starts ASUSKBLock.exe on a virtual X display,
 * moves the tablet's accelerometer from 110 to 250 degrees, and checks the keyboard light, slate
 * mode, autorotation and the last feature report. SoftKBControllerWindow hosts one
 * SoftKBController on its own STA thread, shared by every message test through an xUnit class
 * fixture. Tests push window and power-setting messages into its WndProc, so each test must put
 * back the state that the next constructor checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class SoftKBControllerTests
    {
        [Fact]
        public void ASUSKBLock_FollowsTheHingeOnAPortraitScreen()
        {
            TestMachine machine = new TestMachine();
            // Keyboard lying flat at 1 g: z becomes 1024, or 0x400, which is written as bytes 00
            // 40.
            machine.WriteKeyboard(0, 0, 1);
            // Portrait puts the tilt on x. At 110 degrees, x = -sin 110 ≈ -0.94 and z = cos 110 ≈
            // -0.34.
            machine.WriteTablet(110, true);
            // Starting at "0" shows that the later "1" was written by the program itself.
            machine.Write("slatemode", "0");
            // -displayfd 1 makes Xvfb print its display number on stdout. The first line read
            // becomes the ":N" given to the program as DISPLAY. The 768x1024 screen is portrait.
            using (Process xvfb = machine.Start("Xvfb", "-displayfd 1 -screen 0 768x1024x24 -nolisten tcp"))
            using (Process program = machine.Start(Path.Combine(TestMachine.Bin, "ASUSKBLock.exe"), "", ":" + xvfb.StandardOutput.ReadLine()))
            {
                try
                {
                    // WaitFor polls every 50 ms for up to 15 s. Until kblight appears, the program
                    // has not acted on the sensors yet.
                    Assert.True(TestMachine.WaitFor(() => machine.Read("kblight") == "1"));
                    // The pattern accepts either 109 or 110 as the logged angle.
                    Assert.Matches("Status:LaptopMode , Angle:(109|110) ", machine.Read(TestMachine.SessionLog));
                    Assert.StartsWith(TestMachine.KeyboardOn, machine.LastFeature());
                    Assert.Equal("1", machine.Read("slatemode"));
                    Assert.Equal("0", machine.Read("autorotation"));

                    // Past 180 degrees the tablet stands behind the keyboard, so the light, slate
                    // mode and rotation all flip.
                    machine.WriteTablet(250, true);
                    Assert.True(TestMachine.WaitFor(() => machine.Read("kblight") == "0"));
                    Assert.Matches("Status:StandMode , Angle:(249|250) ", machine.Read(TestMachine.SessionLog));
                    Assert.StartsWith(TestMachine.KeyboardOff, machine.LastFeature());
                    Assert.Equal("0", machine.Read("slatemode"));
                    Assert.Equal("1", machine.Read("autorotation"));
                }
                finally
                {
                    // Done in finally so that a failed assertion does not leave either process
                    // running.
                    program.Kill();
                    xvfb.Kill();
                }
            }
        }
    }

    /// <summary>One SoftKBController window (it is a singleton), run as its runForm does, with the keyboard in laptop
    /// position on a laptop-mode, connected-standby machine.</summary>
    public class SoftKBControllerWindow : IDisposable
    {
        public readonly TestMachine Machine = new TestMachine();
        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string within a session, so this
        /// is the id the controller handles.
        /// </summary>
        public readonly uint ATK_WM_MESSAGE = RegisterWindowMessage("ACPI Notification through ATKHotkey from BIOS");
        TestSoftKBController form;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern uint RegisterWindowMessage(string lpString);

        /// <summary>
        /// Subclassing gives access to the protected Handle and WndProc.
        /// </summary>
        class TestSoftKBController : SoftKBController.SoftKBController
        {
            public void Send(int msg, int wParam)
            {
                Message m = Message.Create(Handle, msg, new IntPtr(wParam), IntPtr.Zero);
                WndProc(ref m);
            }

            public void Send(Guid setting, byte data)
            {
                PowerSetting.Send(Handle, setting, data, WndProc);
            }
        }

        public SoftKBControllerWindow()
        {
            Machine.WriteKeyboard(0, 0, 1);
            // Landscape, so the tilt goes on y rather than x.
            Machine.WriteTablet(110);
            Machine.Write("slatemode", "1");
            Machine.Write("connectedstandby", "1");
            // Application.Run blocks until the form closes. A background thread lets the test
            // process exit without it.
            Thread thread = new Thread(() => Application.Run(form = new TestSoftKBController())) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(TestMachine.WaitFor(() => Machine.Read("kblight") == "1"));
        }

        public void Send(int msg, int wParam)
        {
            // Invoke runs the handler on the form's thread and blocks until it returns. Effects
            // that the handler writes synchronously are on disk before the caller asserts.
            form.Invoke(new MethodInvoker(() => form.Send(msg, wParam)));
        }

        public void Send(Guid setting, byte data)
        {
            form.Invoke(new MethodInvoker(() => form.Send(setting, data)));
        }

        public bool KeyboardIs(string state)
        {
            return TestMachine.WaitFor(() => Machine.LastFeature().StartsWith(state));
        }

        public void Dispose()
        {
            // WM_POWERBROADCAST with PBT_APMSUSPEND, the same message the suspend test sends,
            // delivered before Stop.
            Send(0x0218, 0x0004);
            SoftKBController.SoftKBController.Stop();
        }
    }

    public class SoftKBControllerMessageTests : IClassFixture<SoftKBControllerWindow>
    {
        const int WM_POWERBROADCAST = 0x0218;
        const int WM_DEVICECHANGE = 0x0219;
        readonly SoftKBControllerWindow window;
        readonly TestMachine machine;

        public SoftKBControllerMessageTests(SoftKBControllerWindow window)
        {
            this.window = window;
            machine = window.Machine;
            // Any other TestMachine created in this process overwrites the process-wide variable.
            // Setting it again points it back at this fixture's folder.
            Environment.SetEnvironmentVariable("STANDIN_MACHINE", machine.Folder);
            // Every test starts with the keyboard on, which waits out anything still being
            // restored.
            Assert.True(window.KeyboardIs(TestMachine.KeyboardOn));
        }

        string Log()
        {
            return machine.Read(TestMachine.SessionLog);
        }

        [Fact]
        public void LidClosed_TurnsTheKeyboardOffUntilItOpens()
        {
            window.Send(PowerSetting.GUID_LIDSWITCH_STATE_CHANGE, 0);
            Assert.StartsWith(TestMachine.KeyboardOff, machine.LastFeature());
            window.Send(PowerSetting.GUID_LIDSWITCH_STATE_CHANGE, 1);
            Assert.True(window.KeyboardIs(TestMachine.KeyboardOn));
        }

        [Fact]
        public void Suspend_ForceStopsAndTurnsTheKeyboardOffUntilResume()
        {
            // 0x0004 is PBT_APMSUSPEND; 0x0012 is PBT_APMRESUMEAUTOMATIC.
            window.Send(WM_POWERBROADCAST, 0x0004);
            Assert.StartsWith(TestMachine.KeyboardOff, machine.LastFeature());
            Assert.Contains("_forceStop:True", Log());
            window.Send(WM_POWERBROADCAST, 0x0012);
            Assert.Contains("WndProc receive PBT_APMRESUMEAUTOMATIC, ForceStop=false", Log());
            Assert.True(window.KeyboardIs(TestMachine.KeyboardOn));
        }

        [Fact]
        public void MonitorOff_OnAConnectedStandbyMachine_ForceStopsUntilTheMonitorIsOn()
        {
            window.Send(PowerSetting.GUID_MONITOR_POWER_ON, 0);
            Assert.StartsWith(TestMachine.KeyboardOff, machine.LastFeature());
            Assert.Contains("Monitor is off, SetKeyboardPTPStatus=false", Log());
            window.Send(PowerSetting.GUID_MONITOR_POWER_ON, 1);
            Assert.Contains("Monitor is on", Log());
            Assert.True(window.KeyboardIs(TestMachine.KeyboardOn));
        }

        [Fact]
        public void DeviceNodesChanged_WithoutTheKeyboard_TogglesToSlateUntilItIsBack()
        {
            // With the report file gone, the keyboard reads as absent. 0x0007 is
            // DBT_DEVNODES_CHANGED.
            File.Delete(Path.Combine(machine.Folder, TestMachine.Keyboard));
            window.Send(WM_DEVICECHANGE, 0x0007);
            Assert.Equal("0", machine.Read("slatemode"));
            machine.WriteKeyboard(0, 0, 1);
            window.Send(WM_DEVICECHANGE, 0x0007);
            // Polls instead of asserting once, then leaves slatemode at "1" for the other tests.
            Assert.True(TestMachine.WaitFor(() => machine.Read("slatemode") == "1"));
        }

        [Fact]
        public void DockingChange_InLaptopMode_TogglesToSlate()
        {
            window.Send((int)window.ATK_WM_MESSAGE, 0x0075);
            Assert.Equal("0", machine.Read("slatemode"));
            // Puts slatemode back so the shared window starts later tests in laptop mode.
            machine.Write("slatemode", "1");
        }
    }
}
