/*
 * Classifies the device's posture as laptop, stand or book mode from the angle between an
 * accelerometer and a second sensor read through GetCoverKBSensorData. UpdateSecondSensorStatus
 * and ForceStop drive UpdateSensorStatus, which registers or tears down the accelerometer.
 * Registration subscribes Item_DataUpdated and builds a 100 ms timer. A report that moves past a
 * threshold starts a sampling round, in which _detectTimer_Elapsed calls ComputeAngle three times,
 * averages the results and raises StatusChangeEvent. _timerLock is held around the timer and
 * sampling state, _SensorLock around the sensor handle, and failed sensor reads re-run
 * RegisterSensorDetector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Timers;
using Windows7.Sensors;
using System.Diagnostics;
using System.Threading;
using System.Reflection;


namespace FlipAngleCompute
{
    public class FlipAngleComputeManager
    {
        /// <summary>
        /// Degrees near the 0/360 seam that ComputeAngle shifts. With the lid open, an angle of 10
        /// becomes 370; with it closed, 350 becomes -10. This keeps readings on either side of the
        /// seam close together for averaging.
        /// </summary>
        private int _angleWrapMargin = 20;


        /// <summary>
        /// Holds the last published posture; only _detectTimer_Elapsed changes it, just before
        /// raising StatusChangeEvent.
        /// </summary>
        private EFlipStatus _status = EFlipStatus.Others;

        private bool _isLidClosed;
        public bool IsLidClosed
        {
            get { return _isLidClosed; }
            // Only a real change has an effect. When the lid opens, ForceUpdateData requests a new
            // sampling round after a short delay, because ComputeAngle's wrap handling depends on
            // this flag.
            set
            {
                if (_isLidClosed == value)
                    return;

                _isLidClosed = value;

                if (GetExceptionEvent != null)
                    GetExceptionEvent("IsLidClosed , IsLidClosed change to:" + value.ToString());

                if (!_isLidClosed)
                {
                    ForceUpdateData();
                }
            }
        }

        public EFlipStatus Status { get { return _status; } }

        /// <summary>
        /// Truncated mean of the last accepted round; it stays unchanged when a round ends in book
        /// mode.
        /// </summary>
        public int Angle { get { return _angle; } }

        int _angle;
        private Sensor _targetSensor = null;
        private System.Timers.Timer _detectTimer;
        /// <summary>
        /// True from the start of a sampling round until _detectTimer_Elapsed publishes the result.
        /// While it is set, Item_DataUpdated neither reads reports nor starts a new round.
        /// </summary>
        private bool _timerIsRunning = false;

        #region Event

        public event StatusChangeHandler StatusChangeEvent;

        public event GetExceptionHandler GetExceptionEvent;

        public event UndockHandler UndockEvent;

        #endregion

        #region Operation

        /// <summary>
        /// Sensor type that GetSensor falls back to when no custom sensor matches by name.
        /// </summary>
        private string _accelerometerSensorGUID = "C2FB0F5F-E2D2-4C78-BCD0-352A9582819D";

        /// <summary>
        /// Type searched by both GetT305KeepSensor and GetBRIVERIACustomSensor.
        /// </summary>
        private string SENSOR_TYPE_CUSTOM = "e83af229-8640-4d18-a213-e22675ebb2c3";
        private string SENSOR_SIMPLE_ORIENTATION = "86a19291-0482-402c-bf4c-addac52b1c39";

        /// <summary>
        /// Held around every use of _detectTimer, computeAngleCount and tempAngleList; static, so
        /// shared by every instance.
        /// </summary>
        private static object _timerLock = new object();

        /// <summary>
        /// Taken whenever _targetSensor is looked up, subscribed, read or disposed; static, so
        /// shared by every instance.
        /// </summary>
        private static object _SensorLock = new object();
        private int computeAngleCount = 0;
        /// <summary>
        /// Samples per round: a round publishes after this many successful ComputeAngle calls,
        /// taken about 100 ms apart.
        /// </summary>
        private int computeAngleMaxCount = 3;

        private bool _forceStop = false;
        /// <summary>
        /// Last value from GetCoverKBSensorData.HaveDevice; UpdateSecondSensorStatus compares
        /// against it to detect a change.
        /// </summary>
        private bool _secondSensorExist = false;

        /// <summary>
        /// Samples of the current round; cleared whenever a round starts, restarts or the detector
        /// is torn down.
        /// </summary>
        List<AngleClass> tempAngleList = new List<AngleClass>();

        //force stop when _forceStop=true
        public bool ForceStop
        {
            get { return _forceStop; }
            // Passing resume=true makes UpdateSecondSensorStatus re-run UpdateSensorStatus even if
            // the device state is unchanged, so the new flag takes effect at once. True tears the
            // detector down; false registers it again when the second sensor exists.
            set
            {
                _forceStop = value;
                UpdateSecondSensorStatus(false,true);
            }
        }

        public enum EKBTPStatus
        {
            None,
            Enable,
            Disable
        }

        /// <summary>
        /// Last keyboard touchpad state sent successfully. None means unknown, so the next
        /// SetKeyboardPTPStatus call always sends.
        /// </summary>
        private EKBTPStatus _currentKBTPStatus = EKBTPStatus.None;

        #endregion

        #region Sensor

        

        /// <summary>
        /// GetT305KeepSensor fills this with every sensor when a custom-type sensor named "simple
        /// orientation sensor" exists. The sensors are held until UnRegisterSensorDetector disposes
        /// them.
        /// </summary>
        List<Sensor> t305BugKeepSensor = new List<Sensor>();

        /// <summary>
        /// Number of Item_DataUpdated subscriptions counted on _targetSensor, floored at zero.
        /// RegisterSensorDetector uses it to detach a leftover subscription before adding a new
        /// one.
        /// </summary>
        int registerEventCount = 0;

        /// <summary>
        /// True when GetSensor picked a custom-type sensor by name. It switches reads to
        /// string-parsed fields 7 to 9 instead of the standard acceleration keys, skips the
        /// sensitivity setup and lowers the change threshold to 0.05.
        /// </summary>
        private bool _isBRIVERIACustomSensor = false;
        

        /// <summary>
        /// Last reading that started a round. Item_DataUpdated drops a new report when every axis
        /// is within the threshold of these values. Because they start at 0, the first report
        /// starts a round unless all its axes are near zero.
        /// </summary>
        double lastX = 0;
        double lastY = 0;
        double lastZ = 0;

        /// <summary>
        /// initial raises UndockEvent even when nothing changed; resume forces UpdateSensorStatus
        /// even when nothing changed. For example, initial=true with the device absent and
        /// unchanged still raises UndockEvent, and resume=true with it present re-registers the
        /// detector. Errors are logged, not thrown.
        /// </summary>
        public void UpdateSecondSensorStatus(bool initial,bool resume)
        {
            try
            {
                bool secondSensorExist = GetCoverKBSensorData.HaveDevice();
                if (GetExceptionEvent != null)
                    GetExceptionEvent("UpdateSecondSensorStatus , secondSensorExist:" + secondSensorExist.ToString());
                bool valueChange = false;
                if (_secondSensorExist != secondSensorExist || resume)
                {
                    valueChange = true;
                    _secondSensorExist = secondSensorExist;
                    UpdateSensorStatus();
                }
                if ((valueChange || initial) && !_secondSensorExist)
                {
                    if (UndockEvent != null)
                    {
                        UndockEvent();
                    }
                }
            }
            catch (Exception e)
            {
                StaticTools.Tools.ShowLogForceShow(MethodBase.GetCurrentMethod().Name + " get error :" + e.Message, Process.GetCurrentProcess().SessionId.ToString());
            }
        }

        /// <summary>
        /// The detector runs only when the second sensor exists and ForceStop is off; every other
        /// case tears it down.
        /// </summary>
        private void UpdateSensorStatus()
        {
            if (GetExceptionEvent != null)
                GetExceptionEvent("UpdateSensorStatus , secondSensorExist:" + _secondSensorExist.ToString() + " ,_forceStop:" + _forceStop.ToString());

            if (_secondSensorExist)
            {
                if (!_forceStop)
                {
                    // RegisterSensorDetector unregisters first, so calling it while already
                    // registered rebuilds everything.
                    RegisterSensorDetector(false);
                }
                else
                {
                    UnRegisterSensorDetector();
                }
            }
            else
            {
                UnRegisterSensorDetector();
            }
        }
        #endregion

        public FlipAngleComputeManager()
        {
        }

        /// <summary>
        /// Only forwards GetCoverKBSensorData messages to GetExceptionEvent; detection itself is
        /// started through UpdateSensorStatus.
        /// </summary>
        public void Initial()
        {
            GetCoverKBSensorData.CoverKBSensorDataMessageEvent += new GetCoverKBSensorData.CoverKBSensorDataMessageHandler(GetCoverKBSensorData_CoverKBSensorDataMessageEvent);
        }

        public void InitialSensorEnter()
        {
          
        }



        public bool InitialHIDDeviceFeature()
        {
            return true;
        }

        /// <summary>
        /// Skips the call when the requested state matches the cached one; otherwise it
        /// re-initialises GetCoverKBSensorData's strings and sends the request. Success caches
        /// Enable or Disable, and failure resets to None so the next call retries.
        /// RegisterSensorDetector also resets the cache to None.
        /// </summary>
        public bool SetKeyboardPTPStatus(bool enableKBTP)
        {
            if (GetExceptionEvent != null)
                GetExceptionEvent("_currentKBTPStatus:" + _currentKBTPStatus + " ,enableKBTP:" + enableKBTP.ToString());

            if ((_currentKBTPStatus == EKBTPStatus.Enable && enableKBTP) || (_currentKBTPStatus == EKBTPStatus.Disable && !enableKBTP))
            {
                return true;
            }

            GetCoverKBSensorData.InitialString();

            bool outResult = GetCoverKBSensorData.SetKeyboardPTPStatus(enableKBTP);

            if (outResult)
                _currentKBTPStatus = enableKBTP ? EKBTPStatus.Enable : EKBTPStatus.Disable;
            else
                _currentKBTPStatus = EKBTPStatus.None;

            return outResult;
        }

        private void GetCoverKBSensorData_CoverKBSensorDataMessageEvent(string message)
        {
            if (GetExceptionEvent!= null)
                GetExceptionEvent("GetCoverKBSensorData message : " + message);
        }

        /// <summary>
        /// Re-evaluates detection only while no sensor is held, for example after SensorLeave has
        /// cleared _targetSensor.
        /// </summary>
        private void SensorManager_SensorEnter(Sensor sensor, SensorState state)
        {
            if (_targetSensor == null)
            {
                UpdateSensorStatus();
            }
        }

        /// <summary>
        /// Rebuilds detection from scratch: it tears down, looks up the sensor, and continues only
        /// when the second sensor exists and a sensor was found, returning true in that case. On an
        /// exception it logs and, unless this call is already a retry, tries once more on a
        /// background thread; isretry=true stops any further retries.
        /// </summary>
        private bool RegisterSensorDetector(bool isretry)
        {
            bool result = false;

            UnRegisterSensorDetector();

            GetSensor();

            try
            {
                bool secondSensorExist = GetCoverKBSensorData.HaveDevice();

                if (GetExceptionEvent != null)
                    GetExceptionEvent("RegisterSensorDetector, secondSensorExist:" + secondSensorExist.ToString() + " ,_targetSensor is null?" + (_targetSensor == null).ToString());

                if (secondSensorExist && _targetSensor != null)
                {
                    _currentKBTPStatus = EKBTPStatus.None;
                    lock (_timerLock)
                    {
                        // A fresh timer is built each time and left stopped; Item_DataUpdated
                        // starts it when a round begins. Its Elapsed event runs on a thread-pool
                        // thread.
                        _detectTimer = new System.Timers.Timer();
                        _detectTimer.Interval = 100; //(ms)
                        _detectTimer.Stop();
                        _detectTimer.Elapsed += new ElapsedEventHandler(_detectTimer_Elapsed);
                        if (GetExceptionEvent != null)
                            GetExceptionEvent("RegisterSensorDetector _detectTimer_Elapsed initial finish ," + Thread.CurrentThread.Name);
                        _timerIsRunning = false;
                    }

                    lock (_SensorLock)
                    {
                        // A count above zero here means a subscription survived
                        // UnRegisterSensorDetector, for example after SensorLeave cleared
                        // _targetSensor so its sensor block was skipped. Detaching once stops the
                        // count from growing with each registration.
                        if (registerEventCount > 0)
                        {
                            if (GetExceptionEvent != null)
                                GetExceptionEvent("@@@ RegisterSensorDetector before initial DataUpdated, registerEventCount: " + registerEventCount);
                            _targetSensor.DataUpdated -= Item_DataUpdated;
                            registerEventCount = Math.Max(0, registerEventCount - 1);
                        }
                        // Standard accelerometers get a sensitivity of 0.1 on each axis and a 300
                        // ms report interval; the custom sensor keeps its own settings.
                        if (!_isBRIVERIACustomSensor)
                        {
                            _targetSensor.SetSensitivity_ACCELERATION(0.1, 0.1, 0.1);

                            double accX = _targetSensor.Sensitivity_ACCELERATION_X_G;
                            double accY = _targetSensor.Sensitivity_ACCELERATION_Y_G;
                            double accZ = _targetSensor.Sensitivity_ACCELERATION_Z_G;

                            if (GetExceptionEvent != null)
                                GetExceptionEvent("ACCELERATION_X_G:" + accX + " ,ACCELERATION_Y_G:" + accY + " ,ACCELERATION_Z_G:" + accZ);

                            _targetSensor.ReportInterval = 300;
                        }

                        if (GetExceptionEvent != null)
                            GetExceptionEvent("ReportInterval:" +_targetSensor.ReportInterval);

                        _targetSensor.DataUpdated += Item_DataUpdated;
                        registerEventCount++;
                    }

                    if (GetExceptionEvent != null)
                        GetExceptionEvent("RegisterSensorDetector DataUpdated initial finish," + Thread.CurrentThread.Name + "  ,tempcount:" + registerEventCount);

                    // Runs one pass with no report so a round starts at once instead of waiting
                    // for the first sensor event; a null report skips the change check.
                    new Thread(() =>
                    {
                        Item_DataUpdated(null, null);
                    })
                    { IsBackground = true }.Start();

                    result = true;
                }
            }
            catch (Exception e)
            {
                StaticTools.Tools.ShowLogForceShow(MethodBase.GetCurrentMethod().Name + " , isretry:" + isretry.ToString() + " , get error :" + e.Message, Process.GetCurrentProcess().SessionId.ToString());

                if (!isretry)
                {
                    new Thread(() =>
                    {
                        RegisterSensorDetector(true);
                    })
                    { IsBackground = true }.Start();
                }
            }

            if (GetExceptionEvent != null)
                GetExceptionEvent("RegisterSensorDetector end, result:" + result.ToString());

            return result;
        }

        /// <summary>
        /// Does nothing while a sensor is held. Enumeration runs on a worker thread and the caller
        /// blocks on WaitOne, so the call is effectively synchronous and the worker's writes to
        /// sensorList and _isBRIVERIACustomSensor are visible afterwards. Set comes after the
        /// catch, so the wait ends even when enumeration throws.
        /// </summary>
        private void GetSensor()
        {
            lock (_SensorLock)
            {
                if (_targetSensor == null)
                {
                    _isBRIVERIACustomSensor = false;
                    try
                    {
                        Sensor[] sensorList = null;

                        AutoResetEvent getSensorListWaitHandle = new AutoResetEvent(false);

                        new Thread(() =>
                        {
                            try
                            {
                                SensorManager.Initial();
                                GetT305KeepSensor();
                                // Custom sensors matched by name are preferred; the accelerometer
                                // type is only the fallback.
                                sensorList = GetBRIVERIACustomSensor();
                                if (sensorList == null || sensorList.Length == 0)
                                {
                                    sensorList = SensorManager.GetSensorsByType(new Guid(_accelerometerSensorGUID));
                                    _isBRIVERIACustomSensor = false;
                                }
                                else
                                {
                                    _isBRIVERIACustomSensor = true;
                                }

                                SensorManager.Dispose();
                            }
                            catch
                            {
                            }
                            getSensorListWaitHandle.Set();
                        })
                        {
                            IsBackground = true
                        }.Start();


                        if (GetExceptionEvent != null)
                            GetExceptionEvent("Start to waitOne");
                        getSensorListWaitHandle.WaitOne();

                        if (GetExceptionEvent != null)
                            GetExceptionEvent("End to waitOne. _getBRIVERIACustomSensor:" + _isBRIVERIACustomSensor.ToString());

                        if (sensorList != null && sensorList.Length > 0)
                        {
                            // Only the first sensor found is kept; the rest are released at once.
                            _targetSensor = sensorList[0];
                            if (sensorList.Length > 1)
                            {
                                for (int i = 1; i < sensorList.Length; i++)
                                {
                                    sensorList[i].ClearEvent();
                                    sensorList[i].Dispose();
                                }
                            }
                        }

                        if (_targetSensor != null)
                        {
                            _targetSensor.SensorLeave += new SensorLeaveEventHandler(_targetSensor_SensorLeave);
                        }
                    }
                    catch (Exception e)
                    {
                        if (GetExceptionEvent != null)
                            GetExceptionEvent("InitialSensor get error:" + e.Message);
                        _targetSensor = null;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the keep list, then checks custom-type sensors for the friendly name "simple
        /// orientation sensor"; the checked sensors are disposed whether or not the name is found.
        /// When it is found, every sensor from GetAllSensors is stored in t305BugKeepSensor. Errors
        /// are only logged.
        /// </summary>
        private void GetT305KeepSensor()
        {
            try
            {
                t305BugKeepSensor.Clear();
                bool is305Project = false;

                Sensor[] tempCustomSensor = SensorManager.GetSensorsByType(new Guid(SENSOR_TYPE_CUSTOM));
                if (tempCustomSensor != null)
                {
                    foreach (var device in tempCustomSensor)
                    {
                        if (device.FriendlyName != null && device.FriendlyName.ToLowerInvariant() == "simple orientation sensor")
                        {
                            is305Project = true;
                            break;
                        }
                    }
                }

                foreach (var device in tempCustomSensor)
                {
                    device.ClearEvent();
                    device.Dispose();
                }

                if (is305Project)
                {
                    foreach (var device in SensorManager.GetAllSensors())
                    {
                        t305BugKeepSensor.Add(device);
                    }
                    if (GetExceptionEvent != null)
                        GetExceptionEvent("GetT305KeepSensor, t305BugKeepSensor count:" + t305BugKeepSensor.Count);
                }
                else
                {
                    if (GetExceptionEvent != null)
                        GetExceptionEvent("GetT305KeepSensor, not t305 project");
                }
            }
            catch (Exception e)
            {
                if (GetExceptionEvent != null)
                    GetExceptionEvent("GetT305KeepSensor get error!!");
            }
        }

        /// <summary>
        /// Returns the custom-type sensors whose lowercased friendly name contains the match text
        /// and disposes every other one. Returns null when none match or an exception occurs.
        /// </summary>
        private Sensor[] GetBRIVERIACustomSensor()
        {
            Sensor[] sen = null;

            try
            {
                List<Sensor> tempSensor = new List<Sensor>();

                Sensor[] tempCustomSensor = SensorManager.GetSensorsByType(new Guid(SENSOR_TYPE_CUSTOM));
                if (tempCustomSensor != null)
                {
                    foreach (var device in tempCustomSensor)
                    {
                        if (device.FriendlyName != null && device.FriendlyName.ToLowerInvariant().Contains("briveria accelerometer 3d"))
                        {
                            tempSensor.Add(device);
                        }
                        else
                        {
                            device.ClearEvent();
                            device.Dispose();
                        }
                    }
                }

                if (tempSensor.Count > 0)
                {
                    sen = tempSensor.ToArray();
                }
            }
            catch (Exception e)
            {
                if(GetExceptionEvent != null)
                    GetExceptionEvent("GetBRIVERIACustomSensor get error!!");
            }
            return sen;
        }

        /// <summary>
        /// Only drops the handle; the subscription, timer and registerEventCount stay as they are.
        /// Afterwards ComputeAngle returns false, so a running round keeps restarting every 100 ms
        /// until detection is registered again.
        /// </summary>
        private void _targetSensor_SensorLeave(Sensor sensor, Guid sensorID)
        {
            //do not UnRegisterSensorDetector,will lead some appication error
            _targetSensor = null;

            if (GetExceptionEvent != null)
                GetExceptionEvent("Get _targetSensor_SensorLeave");
        }

        /// <summary>
        /// One sampling step, run under _timerLock. The timer is stopped on entry and restarted
        /// only to take another sample, so steps never overlap. After computeAngleMaxCount
        /// successful samples, EffectiveNumber checks the round and the result is published; a
        /// failed sample restarts the round from zero.
        /// </summary>
        void _detectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_timerLock)
            {
                if(GetExceptionEvent != null)
                    GetExceptionEvent("_detectTimer_Elapsed start");
                try
                {
                    // UnRegisterSensorDetector may have cleared the timer while this callback
                    // waited for the lock.
                    if (_detectTimer == null)
                        return;

                    _detectTimer.Stop();

                    computeAngleCount++;
                    AngleClass angleClass = new AngleClass();
                    if (ComputeAngle(angleClass))
                    {
                        tempAngleList.Add(angleClass);
                        if (computeAngleCount >= computeAngleMaxCount)
                        {
                            // If any two samples are more than 90 degrees apart, the round is
                            // discarded and sampling starts again.
                            if (!EffectiveNumber(tempAngleList))
                            {
                                for (int i = 0; i < tempAngleList.Count; i++)
                                {
                                    if (GetExceptionEvent != null)
                                        GetExceptionEvent("NotEffectiveAngle ," + i + " ," + tempAngleList[i].ToOutputString());
                                }
                                _detectTimer.Stop();
                                computeAngleCount = 0;
                                tempAngleList.Clear();
                                _detectTimer.Start();
                                return;
                            }
                            double sum = 0;
                            int sumCount = 0;
                            for (int i = 0; i < tempAngleList.Count; i++)
                            {
                                if (!tempAngleList[i].BookMode)
                                {
                                    sum += tempAngleList[i].Angle;
                                    sumCount++;
                                }
                            }
                            // Any sample flagged BookMode makes the whole round book mode and
                            // leaves _angle untouched. Otherwise the mean is truncated: samples
                            // 185.4, 190.2 and 196.9 sum to 572.5 and give 190, which is
                            // LaptopMode. A mean above 200 gives StandMode.
                            if (sumCount != tempAngleList.Count)
                            {
                                _status = EFlipStatus.BookMode;
                            }
                            else
                            {
                                int avg = (int)(sum / sumCount);
                                _angle = avg;
                                _status = (avg > 200) ? EFlipStatus.StandMode : EFlipStatus.LaptopMode;
                            }
                            
                            if (StatusChangeEvent != null)
                            {
                                StatusChangeEvent();
                            }
                            // Ends the round, so Item_DataUpdated may start the next one.
                            _timerIsRunning = false;
                        }
                        else
                        {
                            _detectTimer.Start();
                        }
                    }
                    else
                    {
                        // The comparison is false when ComputeAngle has re-registered and replaced
                        // or cleared _detectTimer, so this stale callback does not restart the new
                        // timer.
                        if (sender == _detectTimer)
                        {
                            _detectTimer.Stop();
                            computeAngleCount = 0;
                            tempAngleList.Clear();
                            _detectTimer.Start();
                        }
                    }
                }
                catch (Exception exc)
                {
                    StaticTools.Tools.ShowLogForceShow(MethodBase.GetCurrentMethod().Name + " get error :" + exc.Message, Process.GetCurrentProcess().SessionId.ToString());
                }

                if (GetExceptionEvent != null)
                    GetExceptionEvent("_detectTimer_Elapsed end");
            }
        }

        /// <summary>
        /// Returns false when any pair of samples differs by more than 90 degrees; for example,
        /// 100, 150 and 195 fail on 100 against 195. An empty list, or an exception, counts as
        /// valid.
        /// </summary>
        private bool EffectiveNumber(List<AngleClass> angleClassList)
        {
            bool value = true;
            try
            {
                for (int i = 0; i < angleClassList.Count; i++)
                {
                    for (int j = i; j < angleClassList.Count; j++)
                    {
                        if (Math.Abs(angleClassList[i].Angle - angleClassList[j].Angle) > 90)
                        {
                            value = false;
                            break;
                        }
                    }
                    if (!value)
                        break;
                }
            }
            catch
            {
                value = true;
            }

            return value;
        }

        /// <summary>
        /// Tears down in two steps under separate locks: first the timer and round state, then the
        /// subscription, the sensor itself and every kept sensor. Returns true unless an exception
        /// escapes the inner steps; errors while disposing kept sensors are ignored.
        /// </summary>
        private bool UnRegisterSensorDetector()
        {
            bool result = false;

            if (GetExceptionEvent != null)
                GetExceptionEvent("UnRegisterSensorDetector start");

            try
            {
                lock (_timerLock)
                {
                    if (_detectTimer != null)
                    {
                        _detectTimer.Stop();
                        _detectTimer.Elapsed -= new ElapsedEventHandler(_detectTimer_Elapsed);
                        if (GetExceptionEvent != null)
                            GetExceptionEvent("UnRegisterSensorDetector _detectTimer_Elapsed unregiser finish");
                        // With the timer null, a pending Elapsed callback returns early and
                        // Item_DataUpdated does not start a round.
                        _detectTimer = null;
                        computeAngleCount = 0;
                        tempAngleList.Clear();
                    }
                }
                lock (_SensorLock)
                {
                    if (_targetSensor != null)
                    {
                        DateTime timeStart = DateTime.Now;
                        _targetSensor.DataUpdated -= Item_DataUpdated;
                        registerEventCount = Math.Max(0, registerEventCount - 1);
                        _targetSensor.ClearEvent();
                        _targetSensor.Dispose();

                        try
                        {
                            if (t305BugKeepSensor != null)
                            {
                                foreach (var device in t305BugKeepSensor)
                                {
                                    device.ClearEvent();
                                    device.Dispose();
                                }
                            }
                            t305BugKeepSensor.Clear();
                        }
                        catch { }

                        // A COM-backed sensor is also released through Marshal.ReleaseComObject.
                        if (System.Runtime.InteropServices.Marshal.IsComObject(_targetSensor))
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(_targetSensor);
                            _targetSensor = null;
                            System.GC.SuppressFinalize(this);
                        }

                        _targetSensor = null;

                        if (GetExceptionEvent != null)
                            GetExceptionEvent("UnRegisterSensorDetector DataUpdated unregiser, time:" + (DateTime.Now - timeStart).TotalMilliseconds);

                        if (GetExceptionEvent != null)
                            GetExceptionEvent("UnRegisterSensorDetector DataUpdated unregiser finish");
                    }
                }
                result = true;
            }
            catch (Exception e)
            {
                StaticTools.Tools.ShowLogForceShow(MethodBase.GetCurrentMethod().Name + " get error :" + e.Message, Process.GetCurrentProcess().SessionId.ToString());
            }
            if (GetExceptionEvent != null)
                GetExceptionEvent("UnRegisterSensorDetector end");

            return result;
        }

        /// <summary>
        /// Waits 500 ms on a background thread, then runs Item_DataUpdated with no report. That
        /// starts a round if the detector is registered and idle.
        /// </summary>
        public void ForceUpdateData()
        {
            new Thread(() =>
            {
                Thread.Sleep(500);
                Item_DataUpdated(null, null);
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Decides when a sampling round starts. A real report is read only when no round is
        /// running, and it is dropped if it moved less than the threshold on every axis from the
        /// last accepted reading. Otherwise, if a timer exists and is idle, the reading is recorded
        /// and a round starts. A null report skips both the read and the change check.
        /// </summary>
        private void Item_DataUpdated(Sensor sensor, SensorDataReport dataReport)
        {
            try
            {
                if (GetExceptionEvent != null)
                    GetExceptionEvent("Item_DataUpdated start");
                // These defaults only reach the log; they are never compared or stored, because
                // checkXYZ stays false when no report is read.
                double X = 1;
                double Y = 1;
                double Z = 1;
                bool checkXYZ = false;
                if (dataReport != null)
                {
                    if (_timerIsRunning)
                    {
                        if (GetExceptionEvent != null)
                            GetExceptionEvent("_timerIsRunning, do not check x y z");
                    }
                    else
                    {
                        if (_isBRIVERIACustomSensor)
                        {
                            bool needRestart = false;
                            //custom sensor only supports three dimensional angle
                            try
                            {
                                PropertyKey propertyKey = new PropertyKey();
                                propertyKey.fmtid = new Guid("B14C764F-07CF-41E8-9D82-EBE3D0776A6F");
                                propertyKey.pid = 7;
                                X = double.Parse(dataReport.GetDataField(propertyKey).ToString());
                                propertyKey.pid = 8;
                                Y = double.Parse(dataReport.GetDataField(propertyKey).ToString());
                                propertyKey.pid = 9;
                                Z = double.Parse(dataReport.GetDataField(propertyKey).ToString());
                                if (X == 0 && Y == 0 && Z == 0)
                                {
                                    if (GetExceptionEvent != null)
                                        GetExceptionEvent("Item_DataUpdated _isBRIVERIACustomSensor=true, get (x, y, z) = (0,0,0)");
                                    needRestart = true;
                                }
                            }
                            catch (Exception e)
                            {
                                StaticTools.Tools.ShowLogForceShow(MethodBase.GetCurrentMethod().Name + " _getBRIVERIACustomSensor GetDataField get error:" + e.Message, Process.GetCurrentProcess().SessionId.ToString());
                                needRestart = true;
                            }
                            
                            // An all-zero or unreadable custom report re-registers the sensor and
                            // abandons this event.
                            if (needRestart)
                            {
                                RegisterSensorDetector(false);
                                return;
                            }
                        }
                        else
                        {
                            X = (double)dataReport.GetDataField(SensorPropertyKeys.SENSOR_DATA_TYPE_ACCELERATION_X_G);
                            Y = (double)dataReport.GetDataField(SensorPropertyKeys.SENSOR_DATA_TYPE_ACCELERATION_Y_G);
                            Z = (double)dataReport.GetDataField(SensorPropertyKeys.SENSOR_DATA_TYPE_ACCELERATION_Z_G);
                        }
                        checkXYZ = true;
                    }
                }

                if (GetExceptionEvent != null)
                {
                    GetExceptionEvent("firX:" + X + " ,firY:" + Y + " ,firZ:" + Z);
                    GetExceptionEvent("lastX:" + lastX + " ,lastY:" + lastY + " ,lastZ:" + lastZ);
                }

                // Example with a standard sensor: a last reading of (0.02, 0.00, -1.00) and a new
                // one of (0.05, 0.08, -0.97) differ by less than 0.1 on every axis, so the report
                // is ignored.
                double checkThreshold = _isBRIVERIACustomSensor ? 0.05 : 0.1;
                if (checkXYZ && Math.Abs(X - lastX) < checkThreshold && Math.Abs(Y - lastY) < checkThreshold && Math.Abs(Z - lastZ) < checkThreshold)
                {
                    if (GetExceptionEvent != null)
                        GetExceptionEvent("G-Sensor change interval is too small!!");
                    return;
                }

                lock (_timerLock)
                {
                    // _detectTimer_Elapsed holds the same lock, so a round cannot be restarted
                    // while a sample is being taken.
                    if (_detectTimer != null && !_timerIsRunning)
                    {
                        if (checkXYZ)
                        {
                            lastX = X;
                            lastY = Y;
                            lastZ = Z;
                        }

                        _timerIsRunning = true;
                        _detectTimer.Stop();
                        computeAngleCount = 0;
                        tempAngleList.Clear();
                        _detectTimer.Start();
                    }
                }

                if(GetExceptionEvent != null)
                    GetExceptionEvent("Item_DataUpdated end");
            }
            catch (Exception e)
            {
                StaticTools.Tools.ShowLogForceShow(MethodBase.GetCurrentMethod().Name + " get error :" + e.Message, Process.GetCurrentProcess().SessionId.ToString());
            }
        }

        /// <summary>
        /// Takes one sample into angleClass and returns true only when the reading passes the drop
        /// check and the second sensor delivers data. Report errors and all-zero custom readings
        /// re-register the sensor and return false.
        /// </summary>
        private bool ComputeAngle(AngleClass angleClass)
        {
            bool res = false;

            SensorDataReport tempDataReport = null;
            try
            {
                lock (_SensorLock)
                {
                    if (_targetSensor != null)
                    {

                        tempDataReport = _targetSensor.GetDataReport();
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                if (GetExceptionEvent != null)
                    GetExceptionEvent("GetDataReport get error!!!");
                // This is called from _detectTimer_Elapsed while _timerLock is held. C# locks are
                // re-entrant on the same thread, so the nested teardown can take the lock again.
                RegisterSensorDetector(false);
                return false;
            }
            try
            {

                double firX = 0;
                double firY = 0;
                double firZ = 0;

                if (_isBRIVERIACustomSensor)
                {
                    //custom sensor only supports three dimensional angle
                    bool needMsgandRestart = false;
                    try
                    {
                        PropertyKey propertyKey = new PropertyKey();
                        propertyKey.fmtid = new Guid("B14C764F-07CF-41E8-9D82-EBE3D0776A6F");
                        propertyKey.pid = 7;
                        double.TryParse(tempDataReport.GetDataField(propertyKey).ToString(), out firX);
                        propertyKey.pid = 8;
                        double.TryParse(tempDataReport.GetDataField(propertyKey).ToString(), out firY);
                        propertyKey.pid = 9;
                        double.TryParse(tempDataReport.GetDataField(propertyKey).ToString(), out firZ);

                        if (firX == 0 && firY == 0 && firZ == 0)
                        {
                            if (GetExceptionEvent != null)
                                GetExceptionEvent("ComputeAngle _isBRIVERIACustomSensor=true, get (x, y, z) = (0,0,0)");
                            needMsgandRestart = true;
                        }
                    }
                    catch (Exception e)
                    {
                        StaticTools.Tools.ShowLogForceShow(MethodBase.GetCurrentMethod().Name + " _getBRIVERIACustomSensor GetDataField get error:" + e.Message, Process.GetCurrentProcess().SessionId.ToString());
                        needMsgandRestart = true;
                    }

                    if (needMsgandRestart)
                    {
                        RegisterSensorDetector(false);
                        return false;
                    }
                }
                else
                {
                    firX = (double)tempDataReport.GetDataField(SensorPropertyKeys.SENSOR_DATA_TYPE_ACCELERATION_X_G);
                    firY = (double)tempDataReport.GetDataField(SensorPropertyKeys.SENSOR_DATA_TYPE_ACCELERATION_Y_G);
                    firZ = (double)tempDataReport.GetDataField(SensorPropertyKeys.SENSOR_DATA_TYPE_ACCELERATION_Z_G);
                }

                // On portrait panels, X and Y are swapped before any further use.
                if (StaticTools.Tools.IsPortraitPanel)
                {
                    double tempfirX = firX;
                    firX = firY;
                    firY = tempfirX;
                }

                tempDataReport.Dispose();
                tempDataReport = null;

                // Magnitude of the reading; samples outside 0.5 to 1.5 are rejected as a drop. For
                // example, (0.1, 0.2, 0.3) gives about 0.37 and is rejected.
                double fgValue = Math.Sqrt(firX * firX + firY * firY + firZ * firZ);
                if (fgValue > 1.5 || fgValue < 0.5)
                {
                    if (GetExceptionEvent != null)
                        GetExceptionEvent("Get drop event!!!, gValue:" + fgValue);
                    return res;
                }

                double secX = 0;
                double secY = 0;
                double secZ = 0;

                if (GetSecondSensorData(out secX, out secY, out secZ))
                {
                    // Both vectors are projected onto the Y-Z plane. AngleBetween gives the signed
                    // angle in degrees from the second sensor's vector to the accelerometer's; it
                    // is shifted into 0 to 360 and then across the seam by _angleWrapMargin.
                    Vector z = new Vector(firY, firZ);
                    double ang = Vector.AngleBetween(new Vector(secY, secZ), z);
                    if (ang < 0) ang += 360;
                    if (!_isLidClosed && ang <= _angleWrapMargin)
                        ang += 360;
                    else if (_isLidClosed && ang >= (360 - _angleWrapMargin))
                        ang -= 360;

                    angleClass.FirX = firX;
                    angleClass.FirY = firY;
                    angleClass.FirZ = firZ;
                    angleClass.SecX = secX;
                    angleClass.SecY = secY;
                    angleClass.SecZ = secZ;
                    angleClass.Angle = ang;

                    // Book mode applies when most of the reading lies along X: FirX of 0.9 with a
                    // magnitude of 1.0 gives 0.9, which is above 0.85.
                    if (Math.Abs(angleClass.FirX/fgValue) > 0.85)
                    {
                        angleClass.BookMode = true;
                    }

                    res = true;
                }
            }
            catch (Exception e)
            {
                StaticTools.Tools.ShowLogForceShow(MethodBase.GetCurrentMethod().Name + " get error :" + e.Message, Process.GetCurrentProcess().SessionId.ToString());
            }

            tempDataReport = null;

            return res;
        }

        /// <summary>
        /// Wraps GetCoverKBSensorData.GetData and writes how long it took, in milliseconds, to the
        /// console.
        /// </summary>
        private bool GetSecondSensorData(out double x, out double y, out double z)
        {
            DateTime startTime = DateTime.Now;
            x = 0;
            y = 0;
            z = 0;
            bool result = GetCoverKBSensorData.GetData(out x, out y, out z);
            Console.WriteLine("GetSecondSensorData time:" + (DateTime.Now - startTime).TotalMilliseconds);
            return result;
        }

        public delegate void GetExceptionHandler(string errorMessage);

        public delegate void StatusChangeHandler();

        public delegate void UndockHandler();
    }
}
