using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>A fresh machine folder (README, "The machine folder") for this test process and the programs it starts.</summary>
    public class TestMachine
    {
        public const string Keyboard = "hid/HID_DEVICE_UP_FF31_U_0077";
        public const string KeyboardOn = "5b b1 d2";
        public const string KeyboardOff = "5b b0 d2";
        public static readonly string Bin = Path.GetDirectoryName(typeof(TestMachine).Assembly.Location);
        public static readonly string SessionLog = "Log" + Process.GetCurrentProcess().SessionId + ".txt";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N"));

        public TestMachine()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "hid"));
            Environment.SetEnvironmentVariable("STANDIN_MACHINE", Folder);
        }

        /// <summary>Replaces the file at once, so that a program never reads it half written.</summary>
        public void Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path + ".new", text);
            // File.Replace needs an existing destination, so the first write moves the file
            // instead.
            if (File.Exists(path))
                File.Replace(path + ".new", path, null);
            else
                File.Move(path + ".new", path);
        }

        /// <summary>Reads with the file left open to writers, so that a program appending to it meanwhile does not fail.</summary>
        public string Read(string name)
        {
            string path = Path.Combine(Folder, name);
            // A missing file reads as empty.
            if (!File.Exists(path))
                return "";
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Trim();
        }

        public string LastFeature()
        {
            // An empty or missing file yields "".
            return Read(Keyboard + ".feature").Split('\n').Last();
        }

        /// <summary>The cover keyboard's input report 0x5B for x, y, z in g (12-bit two's complement, 1024 a g).</summary>
        public void WriteKeyboard(double x, double y, double z)
        {
            // Each axis becomes round(g * 1024) masked to 12 bits, sent as two bytes: low nibble
            // shifted high, then the upper eight bits. For example, 1 g is 0x400, giving "00 40",
            // and -1 g is 0xC00, giving "00 c0".
            Write(Keyboard, "5b " + string.Join(" ", new[] { x, y, z }.Select(g => (int)Math.Round(g * 1024) & 0xFFF).Select(v => ((v & 0xF) << 4).ToString("x2") + " " + (v >> 4).ToString("x2"))) + " 00 00 00");
        }

        /// <summary>The tablet's accelerometer for a hinge opened by angle degrees from a keyboard lying flat (WriteKeyboard(0, 0, 1)).</summary>
        public void WriteTablet(double angle, bool portrait = false)
        {
            // Angle 0 gives (0, 0, 1), matching the flat keyboard. Angle 90 gives y = -1 and z =
            // 0.
            double y = -Math.Sin(angle * Math.PI / 180);
            double z = Math.Cos(angle * Math.PI / 180);
            WriteTablet(portrait ? y : 0, portrait ? 0 : y, z);
        }

        public void WriteTablet(double x, double y, double z)
        {
            // Invariant culture keeps a decimal point in the numbers under any locale.
            Write("sensors", string.Join("\t", "C2FB0F5F-E2D2-4C78-BCD0-352A9582819D", "CD09DAF1-3B2E-4C3D-B598-B5E5FF93FD46", "Accelerometer 3D", "0001", string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", x, y, z)) + "\n");
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Starts a program of this machine (a managed .exe runs under Mono).</summary>
        public Process Start(string fileName, string arguments = "", string display = null)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Bin };
            // Set per start, so the child gets this machine's folder even if a later TestMachine
            // has changed the process variable.
            startInfo.EnvironmentVariables["STANDIN_MACHINE"] = Folder;
            if (display != null)
                startInfo.EnvironmentVariables["DISPLAY"] = display;
            return Process.Start(startInfo);
        }

        public void Run(string fileName, string arguments = "")
        {
            using (Process process = Start(fileName, arguments))
            {
                // Draining the redirected output before waiting keeps a full pipe from blocking
                // the child while WaitForExit waits on it.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }
    }
}
