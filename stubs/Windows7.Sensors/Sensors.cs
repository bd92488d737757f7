// Stand-in for Microsoft's Windows 7 sensor interop library (Windows7.Sensors, not in these sources): the tablet's sensors.
// The machine folder's `sensors` file holds one sensor a line, tab-separated: type GUID, category GUID, friendly name,
// serial number, "x y z" in g. A report holds x, y, z as doubles under the accelerometer keys, or under the custom keys
// (pid 7, 8, 9) for the custom sensor type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Windows7.Sensors
{
    public struct PropertyKey
    {
        public Guid fmtid;
        public int pid;

        public PropertyKey(Guid fmtid, int pid)
        {
            this.fmtid = fmtid;
            this.pid = pid;
        }
    }

    public static class SensorPropertyKeys
    {
        static Guid SENSOR_DATA_TYPE_MOTION_GUID = new Guid("3F8A69A2-07C5-4E48-A965-CD797AAB56D5");
        public static readonly PropertyKey SENSOR_DATA_TYPE_ACCELERATION_X_G = new PropertyKey(SENSOR_DATA_TYPE_MOTION_GUID, 2);
        public static readonly PropertyKey SENSOR_DATA_TYPE_ACCELERATION_Y_G = new PropertyKey(SENSOR_DATA_TYPE_MOTION_GUID, 3);
        public static readonly PropertyKey SENSOR_DATA_TYPE_ACCELERATION_Z_G = new PropertyKey(SENSOR_DATA_TYPE_MOTION_GUID, 4);
    }

    /// <summary>Only named by the callers' handler signatures.</summary>
    public enum SensorState
    {
    }

    public delegate void SensorLeaveEventHandler(Sensor sensor, Guid sensorID);

    public delegate void DataUpdatedEventHandler(Sensor sensor, SensorDataReport dataReport);

    public static class SensorManager
    {
        /// <summary>Nothing to open: the sensors file is read at each call.</summary>
        public static void Initial()
        {
        }

        public static void Dispose()
        {
        }

        public static Sensor[] GetSensorsByType(Guid sensorType)
        {
            return GetAllSensors().Where(sensor => new Guid(sensor.Fields[0]) == sensorType).ToArray();
        }

        public static Sensor[] GetSensorsByCategory(Guid sensorCategory)
        {
            return GetAllSensors().Where(sensor => new Guid(sensor.Fields[1]) == sensorCategory).ToArray();
        }

        public static Sensor[] GetAllSensors()
        {
            return Enumerable.Range(0, ReadLines().Length).Select(line => new Sensor(line)).ToArray();
        }

        internal static string[] ReadLines()
        {
            string path = Machine.PathOf("sensors");
            return File.Exists(path) ? File.ReadAllLines(path).Where(line => line.Trim().Length > 0).ToArray() : new string[0];
        }
    }

    public class Sensor : IDisposable
    {
        static Guid SENSOR_TYPE_CUSTOM = new Guid("E83AF229-8640-4D18-A213-E22675EBB2C3");
        static Guid SENSOR_DATA_TYPE_CUSTOM_GUID = new Guid("B14C764F-07CF-41E8-9D82-EBE3D0776A6F");

        readonly int _line;
        readonly object _lockObj = new object();
        DataUpdatedEventHandler _dataUpdated;
        Timer _reportTimer;
        string _lastValues;

        internal Sensor(int line)
        {
            _line = line;
        }

        /// <summary>This sensor's line of the sensors file, split at tabs; throws when the line is gone.</summary>
        internal string[] Fields
        {
            get { return SensorManager.ReadLines()[_line].Split('\t'); }
        }

        public string FriendlyName
        {
            get { return Fields[2]; }
        }

        public string SensorSerialNumber
        {
            get { return Fields[3]; }
        }

        /// <summary>How often, in ms, the sensor looks for new values while DataUpdated has a handler.</summary>
        public uint ReportInterval { get; set; } = 100;

        public double Sensitivity_ACCELERATION_X_G { get; private set; }

        public double Sensitivity_ACCELERATION_Y_G { get; private set; }

        public double Sensitivity_ACCELERATION_Z_G { get; private set; }

        /// <summary>
        /// This stub only stores the three values and never compares a change with them, so any
        /// change in the file raises DataUpdated. On Windows, change sensitivity is a sensor
        /// property that a driver may use to hold back small changes.
        /// </summary>
        public void SetSensitivity_ACCELERATION(double x, double y, double z)
        {
            Sensitivity_ACCELERATION_X_G = x;
            Sensitivity_ACCELERATION_Y_G = y;
            Sensitivity_ACCELERATION_Z_G = z;
        }

        public event SensorLeaveEventHandler SensorLeave;

        public event DataUpdatedEventHandler DataUpdated
        {
            add
            {
                lock (_lockObj)
                {
                    _dataUpdated += value;
                    if (_reportTimer == null)
                    {
                        _lastValues = Fields[4];
                        // The stub polls with a one-shot timer that is re-armed after each check.
                        // On Windows, the sensor platform pushes data events from the driver, and
                        // ReportInterval only asks for an interval.
                        _reportTimer = new Timer(CheckValues, null, ReportInterval, Timeout.Infinite);
                    }
                }
            }
            remove
            {
                lock (_lockObj)
                {
                    _dataUpdated -= value;
                    if (_dataUpdated == null)
                    {
                        StopReports();
                    }
                }
            }
        }

        public SensorDataReport GetDataReport()
        {
            string[] fields = Fields;
            double[] values = fields[4].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            bool isCustom = new Guid(fields[0]) == SENSOR_TYPE_CUSTOM;
            Dictionary<PropertyKey, object> dataFields = new Dictionary<PropertyKey, object>();
            dataFields[isCustom ? new PropertyKey(SENSOR_DATA_TYPE_CUSTOM_GUID, 7) : SensorPropertyKeys.SENSOR_DATA_TYPE_ACCELERATION_X_G] = values[0];
            dataFields[isCustom ? new PropertyKey(SENSOR_DATA_TYPE_CUSTOM_GUID, 8) : SensorPropertyKeys.SENSOR_DATA_TYPE_ACCELERATION_Y_G] = values[1];
            dataFields[isCustom ? new PropertyKey(SENSOR_DATA_TYPE_CUSTOM_GUID, 9) : SensorPropertyKeys.SENSOR_DATA_TYPE_ACCELERATION_Z_G] = values[2];
            return new SensorDataReport(dataFields);
        }

        /// <summary>Raises DataUpdated when the line's values changed, SensorLeave when the line is gone.</summary>
        void CheckValues(object state)
        {
            DataUpdatedEventHandler handler;
            SensorDataReport report = null;
            lock (_lockObj)
            {
                if (_reportTimer == null)
                {
                    return;
                }
                handler = _dataUpdated;
                try
                {
                    string values = Fields[4];
                    if (values != _lastValues)
                    {
                        report = GetDataReport();
                        _lastValues = values;
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    StopReports();
                    // This stub always passes Guid.Empty as the ID. The Windows sensor platform's
                    // leave event gives the ID of the sensor that left.
                    if (SensorLeave != null)
                        SensorLeave(this, Guid.Empty);
                    return;
                }
                catch (Exception)
                {
                }
                _reportTimer.Change(ReportInterval, Timeout.Infinite);
            }
            if (report != null && handler != null)
            {
                handler(this, report);
            }
        }

        void StopReports()
        {
            if (_reportTimer != null)
            {
                _reportTimer.Dispose();
                _reportTimer = null;
            }
        }

        public void ClearEvent()
        {
            lock (_lockObj)
            {
                _dataUpdated = null;
                SensorLeave = null;
                StopReports();
            }
        }

        public void Dispose()
        {
            ClearEvent();
        }
    }

    public class SensorDataReport : IDisposable
    {
        readonly Dictionary<PropertyKey, object> _dataFields;

        internal SensorDataReport(Dictionary<PropertyKey, object> dataFields)
        {
            _dataFields = dataFields;
        }

        public IDictionary<PropertyKey, object> GetDataFields()
        {
            return _dataFields;
        }

        public object GetDataField(PropertyKey key)
        {
            return _dataFields[key];
        }

        public void Dispose()
        {
        }
    }
}
