/*
 * Lets tests fake Windows power setting notifications. A POWERBROADCAST_SETTING block is built in
 * unmanaged memory and passed to a window procedure as WM_POWERBROADCAST with
 * PBT_POWERSETTINGCHANGE.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>WM_POWERBROADCAST / PBT_POWERSETTINGCHANGE messages as Windows sends them.</summary>
    static class PowerSetting
    {
        public static readonly Guid GUID_MONITOR_POWER_ON = new Guid("02731015-4510-4526-99E6-E5A17EBD1AEA");
        public static readonly Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");

        /// <summary>Hands the window a POWERBROADCAST_SETTING {setting, DataLength 1, data} through handler.</summary>
        public static void Send(IntPtr window, Guid setting, byte data, WndProcHandler handler)
        {
            // 24 bytes: a 16-byte GUID, a 4-byte DataLength, one data byte and padding.
            IntPtr lParam = Marshal.AllocHGlobal(24);
            Marshal.Copy(setting.ToByteArray(), 0, lParam, 16);
            Marshal.WriteInt32(lParam, 16, 1);
            Marshal.WriteByte(lParam, 20, data);
            // 0x0218 is WM_POWERBROADCAST and 0x8013 is PBT_POWERSETTINGCHANGE.
            Message m = Message.Create(window, 0x0218, new IntPtr(0x8013), lParam);
            handler(ref m);
            // The block is freed once handler returns, so the handler must not keep lParam.
            Marshal.FreeHGlobal(lParam);
        }

        public delegate void WndProcHandler(ref Message m);
    }
}
