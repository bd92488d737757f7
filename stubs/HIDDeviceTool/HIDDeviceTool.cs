// Stand-in for the maker's HIDDeviceTool library (not in these sources): the tablet's HID devices.
// A device is the file hid/<hardware id, ':' as '_'> in the machine folder: present = attached, its text = the
// device's input report as hex bytes; each feature report sent to it is appended as one hex line to <file>.feature.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace HIDDeviceTool
{
    public struct HidCaps
    {
        public short InputReportByteLength;
    }

    public class HIDDevice
    {
        public string DevicePath;
    }

    public static class HIDDeviceTool
    {
        /// <summary>Device paths opened so far; a handle is its path's index + 1.</summary>
        static List<string> _openedPaths = new List<string>();

        public static HIDDevice GetInputReportHIDDevice(string hardwareId)
        {
            string path = Machine.PathOf(Path.Combine("hid", hardwareId.Replace(':', '_')));
            return File.Exists(path) ? new HIDDevice { DevicePath = path } : null;
        }

        /// <summary>A handle to the device, or -1 when it is not attached.</summary>
        public static IntPtr GetDviceHandel(string devicePath, bool writeAccess)
        {
            if (!File.Exists(devicePath))
            {
                return new IntPtr(-1);
            }
            lock (_openedPaths)
            {
                if (!_openedPaths.Contains(devicePath))
                {
                    _openedPaths.Add(devicePath);
                }
                return new IntPtr(_openedPaths.IndexOf(devicePath) + 1);
            }
        }

        public static int GetFeatureByteLength(IntPtr handle)
        {
            return 16;
        }

        public static void GetDeviceCapabilities(IntPtr handle, ref HidCaps capabilities)
        {
            capabilities.InputReportByteLength = 10;
        }

        public static unsafe bool HidD_SetFeature(IntPtr handle, byte* reportBuffer, int reportBufferLength)
        {
            string path = AttachedPath(handle);
            if (path == null)
            {
                return false;
            }
            string[] bytes = new string[reportBufferLength];
            for (int i = 0; i < reportBufferLength; i++)
            {
                bytes[i] = reportBuffer[i].ToString("x2");
            }
            Machine.AppendLine(path + ".feature", string.Join(" ", bytes));
            return true;
        }

        /// <summary>Fills the buffer with the device's input report when its report id is the one asked for in buffer[0].</summary>
        public static bool HidD_GetInputReport(IntPtr handle, byte[] reportBuffer, uint reportBufferLength)
        {
            string path = AttachedPath(handle);
            if (path == null)
            {
                return false;
            }
            byte[] report = File.ReadAllText(path).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray();
            if (report.Length == 0 || report[0] != reportBuffer[0])
            {
                return false;
            }
            Array.Copy(report, reportBuffer, Math.Min(report.Length, Math.Min(reportBuffer.Length, (int)reportBufferLength)));
            return true;
        }

        static string AttachedPath(IntPtr handle)
        {
            lock (_openedPaths)
            {
                int index = handle.ToInt32() - 1;
                return index >= 0 && index < _openedPaths.Count && File.Exists(_openedPaths[index]) ? _openedPaths[index] : null;
            }
        }
    }
}
