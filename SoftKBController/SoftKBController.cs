/*
 * Runs a hidden Windows Forms window on its own STA thread. The window listens for power, lid,
 * monitor, device-change and one custom registered message, and keeps the keyboard/touchpad enable
 * state and the OS laptop/slate mode in step with a flip-angle manager. Start creates the thread
 * and the form, and the first SetVisibleCore call creates the handle, registers the notifications
 * and builds and wires the FlipAngleComputeManager while keeping the window hidden. After that,
 * WndProc and OnPowerBroadcast answer suspend, resume, lid and monitor changes by setting the
 * manager's ForceStop flag, reinitialising its HID feature and calling SetKeyboardPTPStatus. The
 * manager's status and undock events drive the GPIO laptop/slate toggle and, on portrait panels,
 * the external SetAutoRotation tool.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SoftKBController
{
    /// <summary>
    /// One instance is expected: mInstance is set on the first SetVisibleCore call and used by
    /// Stop, and every handler shares the single _flipAngleComputeManager built there.
    /// </summary>
    public class SoftKBController : Form
    {
        #region Variables
        /// <summary>The only instance of this control.</summary>
        static SoftKBController mInstance;

        /// <summary>The GUID_LIDSWITCH_STATE_CHANGE notification GUID</summary>
        Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid(0xBA3E0F4D, 0xB817, 0x4094, 0xA2, 0xD1, 0xD5, 0x63, 0x79, 0xE6, 0xA0, 0xF3);

        /// <summary>The GUID_MONITOR_POWER_ON notification GUID</summary>
        static Guid GUID_MONITOR_POWER_ON = new Guid("02731015-4510-4526-99E6-E5A17EBD1AEA");

        /// <summary>
        /// Win32 message and parameter values compared against Message.Msg and WParam in WndProc
        /// and OnPowerBroadcast. DEVICE_NOTIFY_WINDOW_HANDLE tells the registration calls that the
        /// recipient is a window handle, so notifications arrive as WM_POWERBROADCAST messages.
        /// </summary>
        const int WM_DEVICECHANGE = 0x0219;
        const int DBT_DEVNODES_CHANGED = 0x0007;
        const int WM_POWERBROADCAST = 0x0218;
        const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        const int PBT_POWERSETTINGCHANGE = 0x8013;
        /// <summary>
        /// Created in SetVisibleCore. Its ForceStop flag carries the suspended or monitor-off state
        /// from the suspend paths to the resume and monitor-on paths.
        /// </summary>
        private FlipAngleCompute.FlipAngleComputeManager _flipAngleComputeManager;
        /// <summary>
        /// Read once at startup; decides in OnPowerBroadcast whether monitor-off is handled like
        /// suspend.
        /// </summary>
        private bool isConnectedStandByMachine = false;

        /// <summary>
        /// Evaluated once when the form is constructed. It is compared with one exact name and one
        /// prefix to choose whether suspend and monitor-off enable or disable the keyboard.
        /// </summary>
        private string machineName = StaticTools.Tools.GetMachineName();

        /// <summary>
        /// Never reassigned here, so every portrait-panel check below depends only on
        /// IsPortraitPanel.
        /// </summary>
        private bool fixPortraitAutoRotation = true;
        /// <summary>
        /// Static so that logging from any thread shares one lock.
        /// </summary>
        private static object _lockObj = new object();

        const int PBT_APMSUSPEND = 0x0004;
        const int PBT_APMRESUMESUSPEND = 0x0007;
        const int PBT_APMQUERYSUSPENDFAILED = 0x0002;
        const int PBT_APMRESUMEAUTOMATIC = 0x0012;

        /// <summary>
        /// WParam value of ATK_WM_MESSAGE that WndProc answers with UnDockSetSlateMode.
        /// </summary>
        const int DockingChange = 0x0075;

        const int SM_CONVERTIBLESLATEMODE = 0x2003; // Reflects the state of the laptop or slate mode of convertible PCs; 0 when the PC is in tablet mode, nonzero when the PC is in notebook mode.

        /// <summary>
        /// RegisterWindowMessage returns the same ID for the same string in every process of the
        /// session, so this value matches any sender that registers that string. Because the ID is
        /// only known at run time, WndProc tests it with an if/else chain.
        /// </summary>
        static uint ATK_WM_MESSAGE = RegisterWindowMessage("ACPI Notification through ATKHotkey from BIOS");
        #endregion

        #region DllImports
        /// <summary>
        /// Registers this window for PBT_POWERSETTINGCHANGE broadcasts about one power-setting
        /// GUID.
        /// </summary>
        [DllImport("User32", EntryPoint = "RegisterPowerSettingNotification", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);

        [DllImport("user32.dll", EntryPoint = "RegisterSuspendResumeNotification", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr RegisterSuspendResumeNotification(IntPtr hRecipient, Int32 Flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint RegisterWindowMessage(string lpString);

        /// <summary>
        /// Used by RegistrySpecialWindowMessage to let the registered message pass this window's
        /// message filter, so it can also come from processes at a lower integrity level.
        /// </summary>
        [DllImport("user32", EntryPoint = "ChangeWindowMessageFilterEx")]
        public static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint msg, ChangeWindowMessageFilterExAction action, ref CHANGEFILTERSTRUCT changeInfo);

        /// <summary>
        /// Queried with SM_CONVERTIBLESLATEMODE by GetCONVERTIBLESLATEMODEStatus.
        /// </summary>
        [DllImport("user32", EntryPoint = "GetSystemMetrics")]
        internal static extern int GetSystemMetrics(int n);
        #endregion

        #region Constructor
        /// <summary>
        /// Name the main thread.
        /// </summary>
        public SoftKBController()
        {
            // runForm constructs the form on the thread made by Start, so this names that STA
            // thread, not the caller's. The log lines print Thread.CurrentThread.Name to show
            // which thread handled an event.
            Thread.CurrentThread.Name = "MainThread";
        }
        #endregion

        #region Methods
        /// <summary>Start instance in seperate thread.</summary>
        public static void Start()
        {
            // WinForms needs a single-threaded apartment, and a background thread does not keep
            // the process alive once the foreground threads end.
            Thread thread = new Thread(new ThreadStart(runForm));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>Close notifier.</summary>
        public static void Stop()
        {
            // mInstance is only set once Application.Run has shown the form, so calling Stop right
            // after Start can reach this throw.
            if (mInstance == null)
            {
                throw new InvalidOperationException("Notifier not started");
            }

            // Invoke runs endForm on the thread that owns the window and waits for it, because
            // Close must run on that thread.
            mInstance.Invoke(new MethodInvoker(mInstance.endForm));
        }

        /// <summary>Show Form.</summary>
        static void runForm()
        {
            // Blocks this thread in the message loop until endForm ends it.
            Application.Run(new SoftKBController());
        }

        /// <summary>Stop Form.</summary>
        void endForm()
        {
            this.Close();
            Application.Exit();
        }

        /// <summary>Register for LIDSWITCH_STATE_CHANGE Notifications</summary>
        void RegisterLIDSWITCH_STATE_CHANGENotifications()
        {
            // Notifications for this GUID are handled in OnPowerBroadcast, which copies the lid
            // state into the manager.
            RegisterPowerSettingNotification(this.Handle, ref GUID_LIDSWITCH_STATE_CHANGE, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        /// <summary>Register for GUID_MONITOR_POWER_ON Notifications</summary>
        void Register_MONITOR_POWER_ON_CHANGENotifications()
        {
            // Monitor on/off notifications drive ForceStop and the connected-standby exit in
            // OnPowerBroadcast.
            RegisterPowerSettingNotification(this.Handle, ref GUID_MONITOR_POWER_ON, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        /// <summary>Do not display window.</summary>
        /// <param name="value"></param>
        protected override void SetVisibleCore(bool value)
        {
            // Application.Run makes the form visible, which calls this override. The null check
            // limits setup to the first call, since mInstance is only assigned after it.
            if (mInstance == null)
            {
                ShowMessage("Initial start");
                // The handle must exist before the registrations below, which pass this.Handle,
                // even though the window is never shown.
                this.CreateHandle();
                ShowMessage("IsPortraitPanel result:" + StaticTools.Tools.IsPortraitPanel.ToString());
                if (StaticTools.Tools.IsPortraitPanel && fixPortraitAutoRotation)
                {
                    // Runs the rotation tool with argument 1 on portrait panels at startup. The
                    // status handler later passes 0 when the OS is moved to laptop mode and 1 when
                    // it is moved to slate.
                    StaticTools.ApplicationLoader.RunProcessByNormal(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\SetAutoRotation.exe", "1", true, true);
                }
                RegisterLIDSWITCH_STATE_CHANGENotifications();
                RegistrySpecialWindowMessage(this.Handle, ATK_WM_MESSAGE);

                isConnectedStandByMachine = StaticTools.ConnectedStandBy.ConnectedStandByMachine();

                ShowMessage("Support ConnectedStandBy :" + isConnectedStandByMachine.ToString());

                Register_MONITOR_POWER_ON_CHANGENotifications();

                RegisterSuspendResumeNotification(this.Handle, DEVICE_NOTIFY_WINDOW_HANDLE);

                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

                // Handlers are attached after Initial and before InitialHIDDeviceFeature and
                // InitialSensorEnter, so events raised by those two calls reach this form.
                _flipAngleComputeManager = new FlipAngleCompute.FlipAngleComputeManager();

                _flipAngleComputeManager.Initial();

                _flipAngleComputeManager.StatusChangeEvent += _flipAngleComputeManager_StatusChangeEvent;
                _flipAngleComputeManager.GetExceptionEvent += _flipAngleComputeManager_GetExceptionEvent;
                _flipAngleComputeManager.UndockEvent += _flipAngleComputeManager_UndockEvent;

                _flipAngleComputeManager.InitialHIDDeviceFeature();
                _flipAngleComputeManager.UpdateSecondSensorStatus(true, false);

                ShowMessage("_flipAngleComputeManager finish to initial");
                _flipAngleComputeManager.InitialSensorEnter();
                ShowMessage("Initial end");
            }
            mInstance = this;
            // Whatever the caller asks, the window stays hidden.
            value = false; // Hide window.
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Only logs; the suspend and resume work is done in WndProc.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    ShowMessage("Receive Resume event.");
                    break;

                case PowerModes.Suspend:
                    ShowMessage("Receive Suspend event. " + Thread.CurrentThread.Name);
                    break;
            }
        }

        /// <summary>
        /// Handles a flip-status change from the manager. It sets the keyboard/touchpad state, then
        /// issues the GPIO laptop/slate toggle if the OS-reported mode disagrees with the manager,
        /// and finally sets the keyboard light. Exceptions are logged with ShowLogForceShow and not
        /// passed back to the manager.
        /// </summary>
        private void _flipAngleComputeManager_StatusChangeEvent()
        {
            try
            {
                ShowMessage("======_flipAngleComputeManager_StatusChangeEvent start======");

                var continuumStatus = GetCONVERTIBLESLATEMODEStatus();

                ShowMessage("Status:" + _flipAngleComputeManager.Status
                              + " , Angle:" + _flipAngleComputeManager.Angle
                              + " , IsLidClosed:" + _flipAngleComputeManager.IsLidClosed
                              + " , GetCONVERTIBLESLATEMODEStatus:" + continuumStatus);

                bool result = false;
                bool value = false;
                // In LaptopMode the keyboard follows the lid: an open lid enables it and a closed
                // lid disables it. Any other status disables it.
                if (_flipAngleComputeManager.Status == FlipAngleCompute.EFlipStatus.LaptopMode)
                {
                    result = _flipAngleComputeManager.SetKeyboardPTPStatus(!(_flipAngleComputeManager.IsLidClosed));

                    value = !(_flipAngleComputeManager.IsLidClosed);

                    // The same ToggleButtons call serves both directions, so it is only issued
                    // when the OS still reports slate. Example: manager reports LaptopMode and
                    // GetSystemMetrics returns 0, giving "SlateMode", so the rotation tool runs
                    // with 0 and then the toggle is sent.
                    if (continuumStatus == "SlateMode")
                    {
                        if (StaticTools.Tools.IsPortraitPanel && fixPortraitAutoRotation)
                        {
                            StaticTools.ApplicationLoader.RunProcessByNormal(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\SetAutoRotation.exe", "0", true, true);
                        }

                        string errorMessage = null;
                        var isSuccess = GPIOButtonManager.GPIOButtonManagerClass.ToggleButtons(GPIOButtonManager.GPIOButtonManagerClass.GUID_GPIOBUTTONS_LAPTOPSLATE_INTERFACE, ref errorMessage);

                        if (isSuccess)
                        {
                            ShowMessage("Set ToggleButtons to laptop , result:" + isSuccess);
                        }
                        else
                        {
                            ShowMessage("Set ToggleButtons to laptop , result:" + isSuccess + " , errorMessage:" + errorMessage);
                        }
                    }

                    // The light follows the manager status, not the lid.
                    StaticTools.Tools.SetLightKeyboardWithEvent(true);
                }
                else
                {
                    result = _flipAngleComputeManager.SetKeyboardPTPStatus(false);

                    value = false;

                    // Mirror case: the toggle toward slate is sent only when the OS still reports
                    // laptop, and here the rotation tool runs after the toggle, with argument 1.
                    if (continuumStatus == "LaptopMode")
                    {
                        string errorMessage = null;
                        var isSuccess = GPIOButtonManager.GPIOButtonManagerClass.ToggleButtons(GPIOButtonManager.GPIOButtonManagerClass.GUID_GPIOBUTTONS_LAPTOPSLATE_INTERFACE, ref errorMessage);

                        if (isSuccess)
                        {
                            ShowMessage("Set ToggleButtons to slate , result:" + isSuccess);
                        }
                        else
                        {
                            ShowMessage("Set ToggleButtons to slate , result:" + isSuccess + " , errorMessage:" + errorMessage);
                        }

                        if (StaticTools.Tools.IsPortraitPanel && fixPortraitAutoRotation)
                        {
                            StaticTools.ApplicationLoader.RunProcessByNormal(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\SetAutoRotation.exe", "1", true, true);
                        }
                    }

                    StaticTools.Tools.SetLightKeyboardWithEvent(false);
                }

                ShowMessage("SetKeyboardPTPStatus value=" + value
                              + " ,SetKeyboardResult:" + result);
                ShowMessage("======_flipAngleComputeManager_StatusChangeEvent end======");
            }
            catch (Exception ex)
            {
                // Written through ShowLogForceShow, outside ShowMessage's lock.
                StaticTools.Tools.ShowLogForceShow(MethodBase.GetCurrentMethod().Name + " get error :" + ex.Message, Process.GetCurrentProcess().SessionId.ToString(), false);
            }
        }

        private void _flipAngleComputeManager_GetExceptionEvent(string errorMessage)
        {
            ShowMessage(errorMessage);
        }

        private void ShowMessage(string message)
        {
            // The lock keeps each console line and its log entry paired when several threads log
            // at once; the timestamp has millisecond precision.
            lock (_lockObj)
            {
                Console.WriteLine(message + "   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                StaticTools.Tools.ShowLog(message, Process.GetCurrentProcess().SessionId.ToString(), false);
            }
        }

        /// <summary>
        /// Regist for special windows message.
        /// </summary>
        /// <param name="handle">Specifies the window that receives the message.</param>
        /// <param name="_message">Specifies the message ID to allow.</param>
        public void RegistrySpecialWindowMessage(IntPtr handle, uint _message)
        {
            try
            {
                // size must hold the marshalled size of the struct (8 bytes, two uints) before the
                // call; info is filled in by the call.
                CHANGEFILTERSTRUCT changefilterstruct = new CHANGEFILTERSTRUCT();
                changefilterstruct.size = (uint)Marshal.SizeOf(changefilterstruct);
                changefilterstruct.info = MessageFilterInfo.None;
                // The return value and any exception are ignored, so startup goes on even if the
                // filter cannot be changed.
                ChangeWindowMessageFilterEx(handle, _message, ChangeWindowMessageFilterExAction.Allow, ref changefilterstruct);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every message reaches base.WndProc after the custom handling, even when that handling
        /// throws, because the catch only logs.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                if (m.Msg == WM_POWERBROADCAST)
                {
                    // Runs for every power broadcast, before the suspend and resume checks; it
                    // only acts on PBT_POWERSETTINGCHANGE.
                    OnPowerBroadcast(m.WParam, m.LParam);

                    if (m.WParam.ToInt32() == PBT_APMSUSPEND)   //關機前的訊息(win 10)
                    {
                        ShowMessage("WndProc receive PBT_APMSUSPEND.");

                        // Set before the keyboard call. The resume branch below and the monitor-on
                        // handling clear it again and reinitialise the HID feature.
                        _flipAngleComputeManager.ForceStop = true;

                        // A machine with the exact first name, or a name starting with the second,
                        // gets the keyboard enabled before suspend; every other machine gets it
                        // disabled.
                        if (machineName == "T102HA" || (!string.IsNullOrEmpty(machineName) && machineName.StartsWith("T103HA")))
                        {
                            bool result = _flipAngleComputeManager.SetKeyboardPTPStatus(true);

                            ShowMessage("WndProc receive PBT_APMSUSPEND, " + machineName + "  force enable, SetKeyboardResult:" + result + " ," + Thread.CurrentThread.Name);
                        }
                        else
                        {
                            bool result = _flipAngleComputeManager.SetKeyboardPTPStatus(false);

                            ShowMessage("WndProc receive PBT_APMSUSPEND, SetKeyboardPTPStatus=false, SetKeyboardResult:" + result + " ," + Thread.CurrentThread.Name);
                        }
                    }
                    else if (m.WParam.ToInt32() == PBT_APMQUERYSUSPENDFAILED || m.WParam.ToInt32() == PBT_APMRESUMEAUTOMATIC)
                    {
                        ShowMessage("WndProc receive PBT_APMRESUMEAUTOMATIC");

                        _flipAngleComputeManager.ForceStop = false;

                        _flipAngleComputeManager.InitialHIDDeviceFeature();

                        ShowMessage("WndProc receive PBT_APMRESUMEAUTOMATIC, ForceStop=false");
                    }
                }
                else if (m.Msg == WM_DEVICECHANGE)   //WM_DEVICECHANGE
                {
                    if (m.WParam.ToInt32() == DBT_DEVNODES_CHANGED)   //當出現裝置增減則重新綁定device，像surface pro只有在平板狀態拔掉鍵盤發送此訊息
                    {
                        ShowMessage("DBT_DEVNODES_CHANGED, " + Thread.CurrentThread.Name);

                        // The dock state is re-read before the second-sensor status is refreshed.
                        StaticTools.Tools.IsDock();

                        _flipAngleComputeManager.UpdateSecondSensorStatus(false, false);
                    }
                }
                else if (m.Msg == ATK_WM_MESSAGE)
                {
                    ShowMessage("Get ATK_WM_MESSAGE!!!!!!!!!!");
                    // Only the DockingChange value of wParam is acted on; any other value is just
                    // logged.
                    if (m.WParam.ToInt32() == DockingChange)
                    {
                        UnDockSetSlateMode();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowMessage("WndProc get error:" + ex.Message);
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Raised by the manager and handled the same way as the DockingChange message.
        /// </summary>
        private void _flipAngleComputeManager_UndockEvent()
        {
            UnDockSetSlateMode();
        }

        /// <summary>
        /// isDock is logged but not tested, so the action depends only on the OS-reported mode. If
        /// it reads laptop, the GPIO toggle moves it to slate and the rotation tool runs with 1; in
        /// slate mode nothing changes.
        /// </summary>
        private void UnDockSetSlateMode()
        {
            var isDock = StaticTools.Tools.IsDock();

            ShowMessage("Get _flipAngleComputeManager_UndockEvent,isDock:" + isDock);

            var continuumStatus = GetCONVERTIBLESLATEMODEStatus();
            ShowMessage("Receive dockingChange and is undock, continuumStatus:" + continuumStatus);
            if (continuumStatus == "LaptopMode")
            {
                string errorMessage = null;
                var isSuccess = GPIOButtonManager.GPIOButtonManagerClass.ToggleButtons(GPIOButtonManager.GPIOButtonManagerClass.GUID_GPIOBUTTONS_LAPTOPSLATE_INTERFACE, ref errorMessage);

                if (isSuccess)
                {
                    ShowMessage("DockingChange, Set ToggleButtons to slate , result:" + isSuccess);
                }
                else
                {
                    ShowMessage("DockingChange, Set ToggleButtons to slate , result:" + isSuccess + " , errorMessage:" + errorMessage);
                }

                if (StaticTools.Tools.IsPortraitPanel && fixPortraitAutoRotation)
                {
                    StaticTools.ApplicationLoader.RunProcessByNormal(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\SetAutoRotation.exe", "1", true, true);
                }
            }
        }

        private void OnPowerBroadcast(IntPtr wParam, IntPtr lParam)
        {
            // Other power broadcasts are skipped, because their lParam does not point to a
            // POWERBROADCAST_SETTING.
            if (wParam == (IntPtr)PBT_POWERSETTINGCHANGE)
            {
                // lParam points to the setting block sent with the message, and only its first
                // data byte is read.
                POWERBROADCAST_SETTING ps = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
                if (ps.PowerSetting == GUID_LIDSWITCH_STATE_CHANGE)
                {
                    //  if data == 0, the lid is closed.
                    //  if data == 1, the lid is open.
                    _flipAngleComputeManager.IsLidClosed = (ps.Data == 0);
                    // Closing disables the keyboard at once. Opening only updates IsLidClosed,
                    // which the status handler reads.
                    if (_flipAngleComputeManager.IsLidClosed)
                    {
                        bool result = _flipAngleComputeManager.SetKeyboardPTPStatus(false);
                        ShowMessage("IsLidClosed=true, SetKeyboardPTPStatus=false, SetKeyboardResult:" + result + " ," + Thread.CurrentThread.Name);
                    }
                }
                else if (ps.PowerSetting == GUID_MONITOR_POWER_ON)
                {
                    // Logs True for Data 1 and False for any other value.
                    ShowMessage("GUID_MONITOR_POWER_ON:" + (ps.Data == 1));
                    if (isConnectedStandByMachine)
                    {
                        // On connected-standby machines, monitor-off is handled like suspend:
                        // ForceStop is set and the keyboard is set by the same machine-name rule.
                        if (ps.Data == 0)   //未插keyboard mode sensor monitor is off
                        {
                            _flipAngleComputeManager.ForceStop = true;

                            if (machineName == "T102HA" || (!string.IsNullOrEmpty(machineName) && machineName.StartsWith("T103HA")))
                            {
                                bool result = _flipAngleComputeManager.SetKeyboardPTPStatus(true);
                                ShowMessage("Monitor is off, " + machineName + "  force enable, SetKeyboardResult:" + result + " ," + Thread.CurrentThread.Name);
                            }
                            else
                            {
                                bool result = _flipAngleComputeManager.SetKeyboardPTPStatus(false);
                                ShowMessage("Monitor is off, SetKeyboardPTPStatus=false, SetKeyboardResult:" + result + " ," + Thread.CurrentThread.Name);
                            }
                        }
                        else if (ps.Data == 1 && _flipAngleComputeManager.ForceStop)   //蓋鍵盤 ,由關到開機 monitor is dark --> monitor is light          monitor is dark --> used phonics    monitor is dark --> used fm radio
                        {
                            ShowMessage("Monitor is on");
                            _flipAngleComputeManager.ForceStop = false;
                            _flipAngleComputeManager.InitialHIDDeviceFeature();
                        }

                        // Runs after the keyboard state for monitor-off has been applied.
                        // Environment.Exit ends the whole process, not just this thread.
                        if (StaticTools.Tools.SupportCSKillProcess() && ps.Data == 0) //is connected standby
                        {
                            ShowMessage("SupportCSKillProcess is true, and monitor is off, kill myself!!!");
                            Environment.Exit(99);
                        }
                    }
                    else
                    {
                        // Without connected standby only monitor-on is handled, to undo a
                        // ForceStop left by the suspend path; monitor-off is ignored.
                        if (ps.Data == 1)
                        {
                            ShowMessage("is not ConnectedStandByMachine, Monitor is on");

                            if (_flipAngleComputeManager.ForceStop)   //蓋鍵盤 ,由關到開機 monitor is dark --> monitor is light          monitor is dark --> used phonics    monitor is dark --> used fm radio
                            {
                                ShowMessage("get monitor is on, but forceStop=true !!!!!!!");
                                _flipAngleComputeManager.ForceStop = false;
                                _flipAngleComputeManager.InitialHIDDeviceFeature();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a string that callers compare with "SlateMode" and "LaptopMode". Any nonzero
        /// metric, not only 1, gives "LaptopMode".
        /// </summary>
        private string GetCONVERTIBLESLATEMODEStatus()
        {
            // Reflects the state of the laptop or slate mode of convertible PCs; 0 when the PC is in tablet mode, nonzero when the PC is in notebook mode.
            if (GetSystemMetrics(SM_CONVERTIBLESLATEMODE) == 0)
            {
                return "SlateMode";
            }
            else
            {
                return "LaptopMode";
            }
        }

        /// <summary>
        /// Mirrors the Win32 CHANGEFILTERSTRUCT: the size comes first, then the extended status
        /// written back by the call.
        /// </summary>
        public struct CHANGEFILTERSTRUCT
        {
            public uint size;
            public MessageFilterInfo info;
        }

        public enum ChangeWindowMessageFilterExAction : uint
        {
            Reset = 0,
            Allow = 1,
            DisAllow = 2
        }

        public enum MessageFilterInfo : uint
        {
            None = 0,
            AlreadyAllowed = 1,
            AlreadyDisAllowed = 2,
            AllowedHigher = 3
        }

        /// <summary>
        /// Pack = 4 matches the native layout: the Guid is at offset 0, DataLength at 16 and Data
        /// at 20. Data is declared as one byte, so only the low byte of the setting value is read,
        /// which covers the 0 and 1 values tested above.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }
        #endregion
    }
}
