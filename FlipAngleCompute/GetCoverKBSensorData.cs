/*
 * Talks to a HID device, found by the hardware ID in InputReportHardwareID, to send two kinds of
 * feature reports and to read one three-axis acceleration sample. HaveDevice,
 * SetKeyboardPTPStatus, InitialString and GetData each look the device up again, and each opens
 * its own handle for the call. The two feature-report senders retry once after 300 ms. GetData
 * runs the read on a background thread and waits up to five seconds for it; the two share their
 * results through static fields and a static AutoResetEvent. Errors inside the device calls are
 * caught and reported as text through CoverKBSensorDataMessageEvent.
 */
using HIDDeviceTool;
using Microsoft.Win32;
using StaticTools;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Runtime.InteropServices;
using Windows7.Sensors;

namespace FlipAngleCompute
{
    public class AngleClass
    {
        public double FirX;
        public double FirY;
        public double FirZ;
        public double SecX;
        public double SecY;
        public double SecZ;
        public double Angle;
        public bool BookMode;
        /// <summary>
        /// Builds one log line of all eight fields as "Name:value" pairs joined by " ,"; the
        /// doubles use their default ToString, so the decimal separator follows the current
        /// culture.
        /// </summary>
        public string ToOutputString()
        {
            return "FirX:" + FirX + " ,FirY:" + FirY + " ,FirZ:" + FirZ + " ,SecX:" + SecX + " ,SecY:" + SecY + " ,SecZ:" + SecZ + " ,Angle:" + Angle + " ,BookMode:" + BookMode.ToString();
        }
    }

    public class GetCoverKBSensorData
    {
        public delegate void CoverKBSensorDataMessageHandler(string message);
        /// <summary>
        /// Every raise is guarded by a null check, so messages are dropped when nobody subscribes.
        /// Handlers run on whichever thread raised the message, including the background read
        /// thread.
        /// </summary>
        public static event CoverKBSensorDataMessageHandler CoverKBSensorDataMessageEvent;

        /// <summary>
        /// Holds the background reader started for GetData; GetData aborts one that is still alive
        /// before starting a new one.
        /// </summary>
        static Thread _getDataThread = null;
        /// <summary>
        /// Hardware ID used by every device lookup in this class.
        /// </summary>
        static string InputReportHardwareID = "HID_DEVICE_UP:FF31_U:0077";
        static string SetFeatureHardwareID = "HID_DEVICE_UP:FF31_U:0076";
        /// <summary>
        /// Report ID placed in byte 0 of the input-report buffer; the feature buffers below write
        /// the same 0x5B value directly.
        /// </summary>
        static int _InputReportReportID = 0x5B; //91
        public const int WH_HARDWARE = 0x8;

        /// <summary>
        /// Signalled by the reader thread when it finishes, or by CreateGetDataThread when the
        /// handle cannot be opened. GetData resets it before each start and then waits on it.
        /// </summary>
        static AutoResetEvent _closeThreadCallBackWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Written by the reader thread; GetData reads this flag and the _acc fields only after the
        /// wait handle is signalled.
        /// </summary>
        static bool _getDataSuccess = false;
        /// <summary>
        /// Latest decoded acceleration, in raw counts divided by 1024; see ReadDataThread for the
        /// conversion.
        /// </summary>
        static double _acc_X = 0;
        static double _acc_Y = 0;
        static double _acc_Z = 0;

        public const int WM_DEVICECHANGE = 0x000219;    // 感知USB设备热插拔消息  
        public const int DEVICE_ARRIVAL = 0x8000;       // 一个新设备已经插入，并且可以使用(热插入)  
        public const int DEVICE_REMOVECOMPLETE = 0x8004;// 一个设备已被拆除   
        protected const Int32 DIGCF_PRESENT = 0x00000002;   //查找当前存在的设备  
        protected const Int32 DIGCF_DEVICEINTERFACE = 0x00000010;
        protected const Int32 DEVTYP_DEVICEINTERFACE = 0x00000005;  // 以GUID 为单位的设备类(windows Vista)   
        protected const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;  //这种类型的设备会通知所在的窗体  

        #region 必须的API、常量、字段、结构体定义  
        //创建通讯用句柄  
        public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        public const uint INFINITE = 0xFFFFFFFF;

        //描述设备类型
        public const int DBT_DEVTYP_DEVICEINTERFACE = 5;   //以GUID 为单位的设备类  
        public const int DBT_DEVTYP_HANDLE = 6;    //文件系统句柄  

        public const int BROADCAST_QUERY_DENY = 0x424D5144;     //请求被取消，同时WM_DEVICECHANGE消息返回TRUE  

        //设备驱动事件  
        public const int DBT_DEVICEARRIVAL = 0x8000;   // 一个新设备已经插入，并且可以使用(热插入)  
        public const int DBT_DEVICEQUERYREMOVE = 0x8001;   // 一个设备请求被拆除，任何程序和驱动程序都可以否决  
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;   // 一个设备已被拆除   

        public const int DBT_DEVTYP_VOLUME = 0x000002;    //逻辑卷

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int CloseHandle(IntPtr hFile);
        #endregion

        /// <summary>
        /// Only checks that the lookup returns a device; it does not open it.
        /// </summary>
        public static bool HaveDevice()
        {
            var enumdev = HIDDeviceTool.HIDDeviceTool.GetInputReportHIDDevice(InputReportHardwareID);
            return enumdev != null;
        }

        //enableKBTP:關閉TP
        public static bool SetKeyboardPTPStatus(bool enableKBTP,bool canRetry = true)
        {
            // The 64-byte feature report holds report ID 0x5B, then 0xB1 when enableKBTP is true
            // or 0xB0 when false, then 0xD2, with the rest zero. It is sent first with the
            // device's feature-report length and, if that fails, again with 64; either success
            // makes the result true. If the whole attempt fails and canRetry is set, the method
            // sleeps 300 ms and calls itself once with canRetry false, so there are at most two
            // rounds.
            bool result = false;
            var enumdev = HIDDeviceTool.HIDDeviceTool.GetInputReportHIDDevice(InputReportHardwareID);
            if(enumdev!=null)
            {
                IntPtr DeviceHandle = HIDDeviceTool.HIDDeviceTool.GetDviceHandel(enumdev.DevicePath,true);
                try
                {
                    // The handle helper yields -1, the invalid handle value, when opening fails.
                    if (DeviceHandle.ToInt32() != -1)
                    {
                        byte[] SendBuff = new byte[64];
                        SendBuff[0] = 0x5B;
                        if (enableKBTP)
                            SendBuff[1] = 0xB1;
                        else
                            SendBuff[1] = 0xB0;
                        SendBuff[2] = 0xD2;
                        // The length comes from the device capabilities; fixed pins the buffer so
                        // the native call gets a stable pointer.
                        int FeatureByteLength = HIDDeviceTool.HIDDeviceTool.GetFeatureByteLength(DeviceHandle);
                        unsafe
                        {
                            fixed (byte* tempPtr = SendBuff)
                            {
                                if (!HIDDeviceTool.HIDDeviceTool.HidD_SetFeature(DeviceHandle, tempPtr, FeatureByteLength))
                                {
                                    if (CoverKBSensorDataMessageEvent != null)
                                        CoverKBSensorDataMessageEvent("SetKeyboardPTPStatus " + FeatureByteLength + " length, HidD_SetFeature reutrn false");
                                    // Fallback send using the full buffer size.
                                    if (!HIDDeviceTool.HIDDeviceTool.HidD_SetFeature(DeviceHandle, tempPtr, 64))
                                    {
                                        if (CoverKBSensorDataMessageEvent != null)
                                            CoverKBSensorDataMessageEvent("SetKeyboardPTPStatus 64 length, HidD_SetFeature reutrn false");
                                    }
                                    else
                                        result = true;
                                }
                                else
                                {
                                    result = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (CoverKBSensorDataMessageEvent != null)
                            CoverKBSensorDataMessageEvent("SetKeyboardPTPStatus, DeviceHandle is -1");
                    }
                }
                catch(Exception ex)
                {
                    if (CoverKBSensorDataMessageEvent != null)
                        CoverKBSensorDataMessageEvent("SetKeyboardPTPStatus, get error:" + ex.Message);
                }
                finally
                {
                    // The finally block runs on every path once the handle was requested,
                    // including the -1 case.
                    CloseHandle(DeviceHandle);
                }
            }

            if(!result &&canRetry)
            {
                // Pause before the single retry; passing canRetry false stops the recursion there.
                Thread.Sleep(300);
                result = SetKeyboardPTPStatus(enableKBTP,false);
            }
            return result;
        }

        //return true:成功
        public static bool InitialString(bool canRetry = true)
        {
            // Sends a fixed feature report: report ID 0x5B followed by a NUL-terminated character
            // sequence. Unlike SetKeyboardPTPStatus, there is no 64-byte fallback, only the
            // whole-call retry after 300 ms. Success is reported through the message event as well
            // as through the return value.
            bool result = false;
            var enumdev = HIDDeviceTool.HIDDeviceTool.GetInputReportHIDDevice(InputReportHardwareID);
            if (enumdev != null)
            {
                IntPtr DeviceHandle = HIDDeviceTool.HIDDeviceTool.GetDviceHandel(enumdev.DevicePath,true);
                try
                {
                    if (DeviceHandle.ToInt32() != -1)
                    {
                        int FeatureByteLength = HIDDeviceTool.HIDDeviceTool.GetFeatureByteLength(DeviceHandle);
                        // 16 bytes in total: the report ID, fourteen characters and a terminating
                        // zero.
                        byte[] SendBuff = new byte[] {0x5B,
                                                      Convert.ToByte('A'),
                                                      Convert.ToByte('C'),
                                                      Convert.ToByte('M'),
                                                      Convert.ToByte('E'),
                                                      Convert.ToByte(' '),
                                                      Convert.ToByte('T'),
                                                      Convert.ToByte('e'),
                                                      Convert.ToByte('c'),
                                                      Convert.ToByte('h'),
                                                      Convert.ToByte('.'),
                                                      Convert.ToByte('I'),
                                                      Convert.ToByte('n'),
                                                      Convert.ToByte('c'),
                                                      Convert.ToByte('.'),
                                                      Convert.ToByte('\0')};//0x5B;
                        unsafe
                        {
                            fixed (byte* tempPtr = SendBuff)
                            {
                                if (!HIDDeviceTool.HIDDeviceTool.HidD_SetFeature(DeviceHandle, tempPtr, FeatureByteLength))
                                {
                                    if (CoverKBSensorDataMessageEvent != null)
                                        CoverKBSensorDataMessageEvent("InitialString canRetry = " + canRetry.ToString() + " , HidD_SetFeature reutrn false");
                                }
                                else
                                {
                                    result = true;
                                    if (CoverKBSensorDataMessageEvent != null)
                                        CoverKBSensorDataMessageEvent("InitialString canRetry = " + canRetry.ToString() + " , HidD_SetFeature success");
                                }
                            }
                        }
                        // The handle is closed here, inside the branch where it is not -1.
                        CloseHandle(DeviceHandle);
                    }
                }
                catch (Exception ex)
                {
                    if (CoverKBSensorDataMessageEvent != null)
                        CoverKBSensorDataMessageEvent("InitialString get error:" + ex.Message);
                }
            }

            if (!result && canRetry)
            {
                Thread.Sleep(300);
                result = InitialString(false);
            }
            return result;
        }

        //return true:成功
        public static bool GetData(out double vx,out double vy,out double vz)
        {
            // The outputs start at zero and stay zero unless a read finishes within the timeout
            // with valid data.
            bool result = false;
            vx = 0;
            vy = 0;
            vz = 0;

            var enumdev = HIDDeviceTool.HIDDeviceTool.GetInputReportHIDDevice(InputReportHardwareID);
            if(enumdev!=null)
            {
                if(_getDataThread!=null && _getDataThread.IsAlive)
                {
                    _getDataThread.Abort();
                    _getDataThread = null;
                }
                // Reset before starting, so that a signal left from an earlier read cannot end
                // this wait early.
                _closeThreadCallBackWaitHandle.Reset();

                CreateGetDataThread(enumdev.DevicePath);

                // Waits at most 5000 ms. Both conditions must hold, because the event is also set
                // after a failed read, so _getDataSuccess decides whether the values are used. If
                // CreateGetDataThread throws, nothing sets the event, and the full five seconds
                // pass before false is returned.
                if(_closeThreadCallBackWaitHandle.WaitOne(5000) && _getDataSuccess)
                {
                    vx = _acc_X;
                    vy = _acc_Y;
                    vz = _acc_Z;
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Opens the device with the second argument false, unlike the feature-report senders, and
        /// reads its capabilities to get the input-report length. It passes the handle, the
        /// capabilities and the path to the reader thread in an object array, and that thread
        /// closes the handle. On an invalid handle it sets the wait handle at once, so GetData
        /// returns without waiting.
        /// </summary>
        private static bool CreateGetDataThread(string strDevicePath)
        {
            bool result = false;
            try
            {
                IntPtr DeviceHandle = HIDDeviceTool.HIDDeviceTool.GetDviceHandel(strDevicePath,false);
                if (DeviceHandle.ToInt32() != -1)
                {
                    HIDDeviceTool.HidCaps myCapabilities = new HIDDeviceTool.HidCaps();
                    HIDDeviceTool.HIDDeviceTool.GetDeviceCapabilities(DeviceHandle, ref myCapabilities);

                    object[] obj_array = new object[3];
                    obj_array[0] = DeviceHandle;
                    obj_array[1] = myCapabilities;
                    obj_array[2] = strDevicePath;

                    _getDataThread = new Thread(new ParameterizedThreadStart(ReadDataThread));
                    _getDataThread.Name = "GetDataThread";
                    // Background, so a blocked read does not keep the process alive.
                    _getDataThread.IsBackground = true;
                    _getDataThread.Start(obj_array);
                    result = true;
                }
                else
                {
                    if (CoverKBSensorDataMessageEvent != null)
                        CoverKBSensorDataMessageEvent("CreateGetDataThread, CreateFile error, get -1");
                    _closeThreadCallBackWaitHandle.Set();
                    result = false;
                }
            }
            catch (Exception ex)
            {
                if (CoverKBSensorDataMessageEvent != null)
                    CoverKBSensorDataMessageEvent("CreateGetDataThread, get error:" + ex.Message);
            }
            return result;
        }

        private static void ReadDataThread(object input)
        {
            // The array order must match CreateGetDataThread: handle, capabilities, path.
            object[] obj_array = (object[])input;
            IntPtr DeviceHandle = (IntPtr)obj_array[0];
            HIDDeviceTool.HidCaps myCapabilities = (HIDDeviceTool.HidCaps)obj_array[1];
            string strDevicePath = (string)obj_array[2];

            // Cleared first, so a failure anywhere below leaves GetData returning false.
            _getDataSuccess = false;
            try
            {
                // Byte 0 carries the report ID and bytes 1 to 6 hold the three axes; the length
                // passed to the call is the device's input-report length.
                byte[] buffer = new byte[10];
                buffer[0] = (byte)_InputReportReportID;

                if (HIDDeviceTool.HIDDeviceTool.HidD_GetInputReport(DeviceHandle, buffer,(uint)myCapabilities.InputReportByteLength))
                {
                    // An all-zero sample is logged in hex and followed by a one-second pause
                    // before the event is set, so GetData sees the failure after at least one
                    // second.
                    if (DataWrong(buffer))
                    {
                        string bufferStr = null;
                        for (int i = 0; i < buffer.Length; i++)
                        {
                            string str = Convert.ToString(buffer[i], 16);
                            bufferStr += str + "  ";
                        }
                        if (CoverKBSensorDataMessageEvent != null)
                            CoverKBSensorDataMessageEvent("HidD_GetInputReport get DataWrong!! getDataStr:" + bufferStr);
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        // Each axis is a 12-bit two's-complement value. The high 8 bits come from
                        // the even byte and the low 4 bits from the upper nibble of the byte
                        // before it; the lower nibble of buffer[1] is dropped. For buffer[1]=0x30
                        // and buffer[2]=0x12 this gives 0x123 = 291, and 291/1024 ≈ 0.284.
                        int lVx = (buffer[2] * 0x10) + (buffer[1] / 0x10);
                        string bin = Convert.ToString(lVx, 2);
                        while (bin.Length < 12)
                            bin = "0" + bin;
                        // After padding to 12 digits, the first digit is bit 11, the sign bit.
                        bool revert = bin[0] == '1';
                        if (revert)
                        {
                            // For a negative reading the magnitude is rebuilt through text. For
                            // example, 0xFFF (4095) becomes -4095, whose hex text is "fffff001";
                            // replacing "fffff" gives "0x001", which Int32Converter parses as 1.
                            // The sign is restored below, giving -1/1024. Likewise 0x800 yields
                            // 2048, that is -2.0.
                            lVx = ~lVx;
                            lVx++;
                            string tempstr = Convert.ToString(lVx, 16);
                            tempstr = tempstr.Replace("fffff", "0x");
                            lVx = (int)new Int32Converter().ConvertFromString(tempstr);
                        }
                        // Dividing by 1024 scales raw counts, so each axis ranges from -2.0 to
                        // 2047/1024.
                        double dVx = Convert.ToDouble(lVx) / 1024.0f;
                        if (revert)
                            dVx = -dVx;
                        _acc_X = dVx;

                        // Y uses bytes 3 and 4 with the same decoding as X.
                        int lVy = (buffer[4] * 0x10) + (buffer[3] / 0x10);
                        string bin_vy = Convert.ToString(lVy, 2);
                        while (bin_vy.Length < 12)
                            bin_vy = "0" + bin_vy;
                        bool revert_vy = bin_vy[0] == '1';
                        if (revert_vy)
                        {
                            lVy = ~lVy;
                            lVy++;
                            string tempstr = Convert.ToString(lVy, 16);
                            tempstr = tempstr.Replace("fffff", "0x");
                            lVy = (int)new Int32Converter().ConvertFromString(tempstr);
                        }
                        double dVy = Convert.ToDouble(lVy) / 1024.0f;
                        if (revert_vy)
                            dVy = -dVy;
                        _acc_Y = dVy;

                        //lVz 10 進位亂碼，用2进制算，再轉回10進位。
                        int lVz = (buffer[6] * 0x10) + (buffer[5] / 0x10);
                        // Z uses bytes 5 and 6 with the same decoding.
                        string bin_vz = Convert.ToString(lVz, 2);
                        while (bin_vz.Length < 12)
                            bin_vz = "0" + bin_vz;
                        bool revert_vz = bin_vz[0] == '1';
                        if (revert_vz)
                        {
                            lVz = ~lVz;
                            lVz++;
                            string tempstr = Convert.ToString(lVz, 16);
                            tempstr = tempstr.Replace("fffff", "0x");
                            lVz = (int)new Int32Converter().ConvertFromString(tempstr);
                        }
                        double dVz = Convert.ToDouble(lVz) / 1024.0f;
                        if (revert_vz)
                            dVz = -dVz;
                        _acc_Z = dVz;

                        // Set only after all three axes are stored.
                        _getDataSuccess = true;
                    }
                }
                else
                {
                    if (CoverKBSensorDataMessageEvent != null)
                        CoverKBSensorDataMessageEvent("ReadDataThread, HidD_GetInputReport return false");
                }
            }
            catch (Exception ex)
            {
                if (CoverKBSensorDataMessageEvent != null)
                    CoverKBSensorDataMessageEvent("ReadDataThread, get error:" + ex.Message);
            }

            try
            {
                // Closing and signalling sit in their own try, so the event is set even after a
                // read exception. If CloseHandle throws, Set is skipped and GetData waits out its
                // timeout.
                CloseHandle(DeviceHandle);
                _closeThreadCallBackWaitHandle.Set();
            }
            catch (Exception ex)
            {
                if (CoverKBSensorDataMessageEvent != null)
                    CoverKBSensorDataMessageEvent("ReadDataThread, get error 2:" + ex.Message);
            }
        }

        /// <summary>
        /// Treats a sample as invalid only when bytes 1 through 6 are all zero; a single nonzero
        /// byte among them is enough to accept it. Byte 0 and bytes 7 to 9 are not checked.
        /// </summary>
        private static bool DataWrong(byte[] buffer)
        {
            int temp = 0;
            for(int i=1;i<=6;i++)
            {
                if (buffer[i] == 0)
                    temp++;
            }
            return temp >= 6;
        }
    }

    /// <summary>
    /// With no explicit numbers, the values run from 0 for Notebook to 6 for StandMode in declared
    /// order.
    /// </summary>
    public enum EFlipStatus
    {
        Notebook,
        Tablet,
        BookMode,
        DoNothing,
        Others,
        LaptopMode,
        StandMode
    }
}
