// Stand-in for the maker's StaticTools library (not in these sources): logging, machine facts and process helpers.
// Values come from the machine folder (stubs/Machine.cs) and the real screen; see README, "Stand-ins".
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace StaticTools
{
    public static class Tools
    {
        /// <summary>Appends "yyyy-MM-dd HH:mm:ss.fff message" to Log[fileName].txt in the machine folder.</summary>
        public static void ShowLog(string message, string fileName = "", bool showConsole = false)
        {
            Machine.AppendLine("Log" + fileName + ".txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
            if (showConsole)
            {
                Console.WriteLine(message);
            }
        }

        public static void ShowLogForceShow(string message, string fileName = "", bool showConsole = false)
        {
            ShowLog(message, fileName, showConsole);
        }

        public static string GetMachineName()
        {
            return Machine.Read("machinename", "");
        }

        /// <summary>The primary screen is taller than wide.</summary>
        public static bool IsPortraitPanel
        {
            get { return Screen.PrimaryScreen.Bounds.Height > Screen.PrimaryScreen.Bounds.Width; }
        }

        public static void SetLightKeyboardWithEvent(bool isOn)
        {
            Machine.Write("kblight", isOn ? "1" : "0");
        }

        public static bool IsDock()
        {
            return Machine.Read("dock", "0") == "1";
        }

        public static bool SupportCSKillProcess()
        {
            return Machine.Read("cskill", "0") == "1";
        }
    }

    public static class ApplicationLoader
    {
        /// <summary>Starts the program with its arguments; returns whether it started. The Windows path's '\\' becomes
        /// this system's separator: Mono would keep it in the file name and run the program without its folder.</summary>
        public static bool RunProcessByNormal(string filePath, string arguments, bool hideWindow, bool waitForExit)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = filePath.Replace('\\', Path.DirectorySeparatorChar);
                process.StartInfo.Arguments = arguments;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = hideWindow;
                process.Start();
                if (waitForExit)
                {
                    process.WaitForExit();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>0 when the process has ended, 0x102 (WAIT_TIMEOUT) when the time ran out; uint.MaxValue waits for ever.</summary>
        public static int WaitForSingleObject(IntPtr handle, uint milliseconds)
        {
            using (ProcessWaitHandle waitHandle = new ProcessWaitHandle(handle))
            {
                return waitHandle.WaitOne(milliseconds == uint.MaxValue ? Timeout.Infinite : (int)milliseconds) ? 0 : 0x102;
            }
        }

        /// <summary>Reads the exit code through the runtime's own GetExitCodeProcess.</summary>
        public static bool GetExitCodeProcess(IntPtr handle, out uint exitCode)
        {
            object[] arguments = new object[] { handle, 0 };
            MethodInfo method = typeof(Process).Assembly.GetType("Microsoft.Win32.NativeMethods").GetMethod("GetExitCodeProcess", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(IntPtr), typeof(int).MakeByRefType() }, null);
            bool result = (bool)method.Invoke(null, arguments);
            exitCode = unchecked((uint)(int)arguments[1]);
            return result;
        }

        class ProcessWaitHandle : WaitHandle
        {
            public ProcessWaitHandle(IntPtr handle)
            {
                SafeWaitHandle = new SafeWaitHandle(handle, false);
            }
        }
    }

    public static class ConnectedStandBy
    {
        public static bool ConnectedStandByMachine()
        {
            return Machine.Read("connectedstandby", "0") == "1";
        }
    }
}
