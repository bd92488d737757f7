/*
 * Drives FlipAngleComputeManager with a keyboard HID device and tablet sensors that are files in a
 * fresh machine folder. Its status, exception and undock events are collected into thread-safe
 * collections. Each test writes the readings, starts the manager in the same order
 * SoftKBController uses, and then waits on those collections. Further tests check the keyboard
 * feature reports, the decoding of the keyboard's input report, and the choice of the physical
 * accelerometer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using FlipAngleCompute;
using Xunit;

namespace Tests
{
    public class FlipAngleComputeTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own machine folder
        /// and manager.
        /// </summary>
        readonly TestMachine machine = new TestMachine();
        readonly FlipAngleComputeManager manager = new FlipAngleComputeManager();
        readonly BlockingCollection<string> statuses = new BlockingCollection<string>();
        readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        int undocks;

        public FlipAngleComputeTests()
        {
            // Each status change is recorded as "<Status> <Angle>", which NextStatus hands out and
            // AngleOf splits.
            manager.StatusChangeEvent += () => statuses.Add(manager.Status + " " + manager.Angle);
            manager.GetExceptionEvent += message => messages.Enqueue(message);
            manager.UndockEvent += () => Interlocked.Increment(ref undocks);
        }

        /// <summary>Starts the manager as SoftKBController does.</summary>
        void StartManager()
        {
            manager.Initial();
            manager.InitialHIDDeviceFeature();
            manager.UpdateSecondSensorStatus(true, false);
            manager.InitialSensorEnter();
        }

        string NextStatus()
        {
            string status;
            // A status change that does not come within 15 s fails the test instead of blocking
            // it.
            Assert.True(statuses.TryTake(out status, 15000), "no status change");
            return status;
        }

        static int AngleOf(string status)
        {
            // int.Parse means the Angle must print as a whole number: "LaptopMode 110" gives 110.
            return int.Parse(status.Split(' ')[1]);
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, so the flag is set on this test's manager only.
            manager.ForceStop = true;
        }

        [Fact]
        public void Manager_FollowsTheHingeThroughLaptopStandAndBookMode()
        {
            machine.WriteKeyboard(0, 0, 1);
            machine.WriteTablet(110);
            StartManager();
            string status = NextStatus();
            Assert.StartsWith("LaptopMode ", status);
            // The range 108–111, not exactly 110, leaves room for rounding in the angle computed
            // from the two sensors.
            Assert.InRange(AngleOf(status), 108, 111);

            machine.WriteTablet(250);
            status = NextStatus();
            Assert.StartsWith("StandMode ", status);
            Assert.InRange(AngleOf(status), 248, 251);

            machine.WriteTablet(0.95, -0.2, -0.2);
            // This status is checked only by name. A tablet reading of (0.95, -0.2, -0.2) against
            // the flat keyboard must give BookMode.
            Assert.StartsWith("BookMode ", NextStatus());
        }

        [Fact]
        public void Manager_IgnoresATabletReadingOfADrop()
        {
            machine.WriteKeyboard(0, 0, 1);
            machine.WriteTablet(0, -0.2, 0.2);
            StartManager();
            // A drop shows up only as a message through GetExceptionEvent, and the assertion below
            // requires that no status follows it within 1 s.
            Assert.True(TestMachine.WaitFor(() => messages.Any(m => m.StartsWith("Get drop event!!!"))));
            Assert.False(statuses.TryTake(out _, 1000));
        }

        [Fact]
        public void Manager_RaisesUndockWithoutTheCoverKeyboard()
        {
            machine.WriteTablet(110);
            StartManager();
            // undocks is checked right after StartManager, so with no keyboard file the undock is
            // raised during start itself.
            Assert.Equal(1, undocks);

            machine.WriteKeyboard(0, 0, 1);
            manager.UpdateSecondSensorStatus(false, false);
            Assert.StartsWith("LaptopMode ", NextStatus());
            File.Delete(Path.Combine(machine.Folder, TestMachine.Keyboard));
            manager.UpdateSecondSensorStatus(false, false);
            // Deleting the keyboard's device file makes the next UpdateSecondSensorStatus raise a
            // second undock.
            Assert.Equal(2, undocks);
        }

        [Fact]
        public void SetKeyboardPTPStatus_SendsEachStateOnceAfterTheInitialString()
        {
            machine.WriteKeyboard(0, 0, 1);
            string acme = "5b 41 43 4d 45 20 54 65 63 68 2e 49 6e 63 2e 00";
            Assert.True(manager.SetKeyboardPTPStatus(true));
            Assert.True(manager.SetKeyboardPTPStatus(true));
            Assert.True(manager.SetKeyboardPTPStatus(false));
            string[] features = machine.Read(TestMachine.Keyboard + ".feature").Split('\n');
            // The second true call adds nothing, so three calls give four lines: the initial
            // report and the state for each of the two changes.
            Assert.Equal(4, features.Length);
            string padding = string.Concat(Enumerable.Repeat(" 00", 13));
            Assert.Equal(acme, features[0]);
            Assert.Equal(TestMachine.KeyboardOn + padding, features[1]);
            Assert.Equal(acme, features[2]);
            Assert.Equal(TestMachine.KeyboardOff + padding, features[3]);

            File.Delete(Path.Combine(machine.Folder, TestMachine.Keyboard));
            // Once the device file is gone, the handle is no longer attached and the send reports
            // failure.
            Assert.False(manager.SetKeyboardPTPStatus(true));
        }

        [Fact]
        public void GetData_DecodesTheKeyboardReportAndRejectsAnEmptyOne()
        {
            double x, y, z;
            Assert.False(GetCoverKBSensorData.GetData(out x, out y, out z));

            // The axes are read as signed little-endian 16-bit values at 16384 per g. Bytes 00 20
            // give 0x2000 = 8192, or 0.5. Bytes 00 f0 give 0xF000 = -4096, or -0.25. Bytes 10 40
            // give 0x4010 = 16400, or 1.0009765625.
            machine.Write(TestMachine.Keyboard, "5b 00 20 00 f0 10 40 00 00 00");
            Assert.True(GetCoverKBSensorData.GetData(out x, out y, out z));
            Assert.Equal(new[] { 0.5, -0.25, 1.0009765625 }, new[] { x, y, z });

            machine.Write(TestMachine.Keyboard, "5b 00 00 00 00 00 00 00 00 00");
            // An all-zero reading is rejected, the same as a missing device.
            Assert.False(GetCoverKBSensorData.GetData(out x, out y, out z));
        }

        [Fact]
        public void BoschSensor_ReadsThePhysicalAccelerometer()
        {
            double x, y, z;
            // With no sensors file, no sensor matches and GetData returns false.
            Assert.False(BoschSensor.GetData(out x, out y, out z));

            string custom = "E83AF229-8640-4D18-A213-E22675EBB2C3";
            machine.Write("sensors", string.Join("\n",
                string.Join("\t", custom, custom, "Physical Accelerometer", "X200", "0.9 0.9 0.9"),
                string.Join("\t", custom, custom, "Physical Accelerometer", "X100", "0.1 -0.2 0.98"),
                string.Join("\t", custom, custom, "Other Sensor", "X100", "0.5 0.5 0.5")));
            Assert.True(BoschSensor.GetData(out x, out y, out z));
            // Only the second line matches on both the name "Physical Accelerometer" and the
            // serial "X100", so its values are the ones returned.
            Assert.Equal(new[] { 0.1, -0.2, 0.98 }, new[] { x, y, z });
        }
    }
}
