/*
 * Runs a hidden window on its own STA thread that listens for display power notifications and
 * keeps an ASUSKBLock process running. Start launches the message loop. The first SetVisibleCore
 * call creates the handle, registers for monitor power changes and starts a watcher thread, and
 * Stop later closes the form through Invoke. WndProc passes power broadcasts to OnPowerBroadcast,
 * which sets the shared resetEvent when the display turns on and resets it otherwise. The watcher
 * blocks on that event before finding or launching the process, waits for it to exit, then starts
 * a fresh watcher, so each relaunch waits for the display to be on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using StaticTools;

namespace ControlAP
{
    public class ControlAPForm : Form
    {
        #region variables
        // RegisterPowerSettingNotification 用到的 GUID
        // a listener for when the display comes back on
        private static Guid GUID_MONITOR_POWER_ON = new Guid("{02731015-4510-4526-99E6-E5A17EBD1AEA}");
        private Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid("{BA3E0F4D-B817-4094-A2D1-D56379E6A0F3}");
        /// <summary>
        /// Assigned at the end of every SetVisibleCore call. While it is null the first-time setup
        /// runs, and Stop refuses to proceed.
        /// </summary>
        private static ControlAPForm mInstance;
        // window messages copied from Winuser.h
        private const int WM_DEVICECHANGE = 0x0219;        // device change event
        private const int DBT_DEVNODES_CHANGED = 0x0007;   // system detected HW change
        private const int WM_POWERBROADCAST = 0x0218;
        private const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        private const Int32 PBT_POWERSETTINGCHANGE = 0x8013;
        /// <summary>
        /// Shared by the UI thread and every watcher thread so their log lines are written one at a
        /// time.
        /// </summary>
        private static object _lockObj = new object();
        #endregion
        #region Public Methods
        public static void Start()
        {
            // Application.Run needs an STA thread to host the form. Being a background thread, it
            // does not keep the process alive on its own.
            Thread runner = new Thread(new ThreadStart(runForm));
            // The SetApartmentState method must be called before the thread is started.
            runner.SetApartmentState(ApartmentState.STA);
            runner.IsBackground = true;
            runner.Start();
        }
        /// <summary>
        /// Stop the notify monitoring.
        /// </summary>
        public static void Stop()
        {
            // Invoke runs endForm on the form's own thread, because Close and Application.Exit
            // must run on the thread that owns the message loop.
            if (mInstance == null)
                throw new InvalidOperationException("Notifier not started");
            // 透過事件方式終止
            mInstance.Invoke(new MethodInvoker(mInstance.endForm));
        }
        #endregion
        #region Private Methods
        // 啟動項目
        private static void runForm()
        {
            Application.Run(new ControlAPForm());
        }

        /// <summary>
        /// Application.Exit ends the message loop, so Application.Run in runForm returns and the
        /// STA thread finishes.
        /// </summary>
        private void endForm()
        {
            this.Close();
            Application.Exit();
        }
        #endregion
        #region Public Constructor
        public ControlAPForm()
        {
            // Runs on the thread created by Start, since runForm constructs the form there.
            Thread.CurrentThread.Name = "MainThread";
        }
        #endregion
        // 註冊監聽螢幕狀態改變的事件
        void Register_MONITOR_POWER_ON_CHANGENotifications()
        {
            // Notifications are delivered as WM_POWERBROADCAST to this window's handle, so they
            // arrive in WndProc on the form's thread.
            RegisterPowerSettingNotification(this.Handle, ref GUID_MONITOR_POWER_ON, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        /// <summary>
        /// Application.Run shows the form, which calls this method. The first call performs setup;
        /// later calls only keep the window hidden.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (mInstance == null)
            {
                ShowMessage("Initial start");
                // Forces the window handle to exist before it is passed to the power notification
                // registration.
                this.CreateHandle();
                Register_MONITOR_POWER_ON_CHANGENotifications();
                initialFinish = true;
                RunProcessWithAutoRestart("ASUSKBLock", Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ASUSKBLock.exe"));

                ShowMessage("Initial end");
            }
            mInstance = this;
            // Overriding the requested visibility keeps the form permanently invisible, whatever
            // the caller asked for.
            value = false;
            base.SetVisibleCore(value);
        }

        bool isConnectedStandByMachine = false;
        bool initialFinish = false;

        /// <summary>
        /// Writes to both the console and the Tools log, with a millisecond timestamp on the
        /// console copy.
        /// </summary>
        private void ShowMessage(string message)
        {
            lock (_lockObj)
            {
                Console.WriteLine(message + "   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                Tools.ShowLog(message, "_ControlAP");
            }
        }

        private string machineName = Tools.GetMachineName();
   
        /// <summary>
        /// Mirrors the native power broadcast layout. Data holds only the first payload byte, which
        /// is enough for the monitor state values listed above RunProcessWithAutoRestart.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public UInt32 DataLength;
            public Byte Data;
        }

        #region Event handlers
        [DllImport("User32", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);

        [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterSuspendResumeNotification(IntPtr hRecipient, Int32 Flags);

        /// <summary>
        /// Errors from handling a power message are logged and swallowed, so the message still
        /// reaches base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                if (m.Msg == WM_POWERBROADCAST)
                    OnPowerBroadcast(m.WParam, m.LParam);
            }
            catch(Exception e)
            {
                ShowMessage("WndProc get error:" + e.Message);
            }
            base.WndProc(ref m);
        }

        #region Methods
        /// <summary>
        /// Starts unsignaled, so the first watcher blocks until a display-on notification sets it.
        /// </summary>
        ManualResetEvent resetEvent = new ManualResetEvent(false);
        private void OnPowerBroadcast(IntPtr wParam, IntPtr lParam)
        {
            //If the message was not about a power setting change, exit.
            if ((Int32)wParam != PBT_POWERSETTINGCHANGE)
            {
                return;
            }
            // lParam points to the native setting structure, and only its GUID and first data byte
            // are read.
            POWERBROADCAST_SETTING ps = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
            if (ps.PowerSetting != GUID_MONITOR_POWER_ON) return;
            ShowMessage("GUID_MONITOR_POWER_ON:" + (ps.Data == 1).ToString());
            // Only 1 (on) signals. Both 0 (off) and 2 (dimmed) reset the event, so a watcher that
            // starts later blocks until the display is fully on again.
            if(ps.Data == 1)
            {
                ShowMessage("resetEvent set");
                resetEvent.Set();//24H2新版無法再diplay off時呼叫WaitForSingleObject
            }
            else
            {
                ShowMessage("resetEvent reset");
                resetEvent.Reset();
            }
        }
        #endregion
        #endregion

        // 0 Power display off.
        // 1 Power display on.
        // 2 Power display dimmed.
        private void RunProcessWithAutoRestart(string processName, string filePath)
        {
            // Each watcher thread handles one lifetime of the process and then hands off to a new
            // thread through the recursive call below. If the handle is zero, nothing is
            // restarted.
            Thread thread = new Thread(() =>
            {
                resetEvent.WaitOne();
                ShowMessage("resetEvent WaitOne finish");
                Process[] processList = Process.GetProcessesByName(processName);
                Process watchedProcess = (processList != null && processList.Length > 0) ? processList[0] : null;
                if (watchedProcess == null)
                {
                    ShowMessage("process dose not exist, RunProcess start!!");
                    watchedProcess = InstallLib.InstallerLauncher.RunProcess(filePath, "");
                }
                if (watchedProcess.Handle.ToInt32() != 0)
                {
                    int waitResult = 0;
                    do
                    {
                        // uint.MaxValue asks for an infinite wait. The loop repeats while the
                        // result is WAIT_TIMEOUT (0x102) and leaves on any other result.
                        waitResult = ApplicationLoader.WaitForSingleObject(watchedProcess.Handle, uint.MaxValue);
                    } while (waitResult == 0x102);
                    Tools.ShowLog("Result2:" + waitResult, "_ControlAP");

                    uint exitCode;
                    if (ApplicationLoader.GetExitCodeProcess(watchedProcess.Handle, out exitCode))
                    {
                        Tools.ShowLog("get application exitCode:" + exitCode, "_ControlAP");
                        Thread.Sleep(1000);
                        // An exit code of 255 adds 9 seconds to the 1-second pause, giving a
                        // 10-second delay before relaunching.
                        if (exitCode == 255)
                        {
                            Thread.Sleep(9000);
                        }
                        // Starts a new watcher thread and lets this one end. The new watcher first
                        // waits on resetEvent again and reuses the process if one is already
                        // running.
                        RunProcessWithAutoRestart(processName, filePath);
                    }
                    else
                    {
                        Tools.ShowLog("GetExitCodeProcess get fail", "_ControlAP");
                        Thread.Sleep(1000);
                        RunProcessWithAutoRestart(processName, filePath);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }


        private void RunProcess(string processName, string filePath, bool forceCreate)
        {
            // Launches the process on a background thread if none with that name is running. When
            // forceCreate is set, it first kills every matching process, ignoring failures, and
            // then always launches a new one.
            Thread thread = new Thread(() =>
            {
                bool findProcess = false;
                Process[] processList = Process.GetProcessesByName(processName);
                findProcess = processList != null && processList.Length > 0;
                if (findProcess && forceCreate)
                {
                    ShowMessage("findProcess = true ; forceCreate = true");
                    foreach (Process process in processList)
                    {
                        try { process.Kill(); } catch { }
                    }
                    findProcess = false;
                }
                ShowMessage("findProcess:" + findProcess.ToString());

                if (!findProcess)
                {
                    InstallLib.InstallerLauncher.RunProcess(filePath, "");
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
