/*
 * Reads a three-axis value from one accelerometer found through a custom sensor category. GetData
 * looks the sensor up on first use and caches it in the static _sensor. It then scans the sensor's
 * latest data report for three fields under the data GUID and parses them into doubles.
 */
using System;
using System.Linq;
using System.Windows;
using System.Timers;
using Windows7.Sensors;


namespace FlipAngleCompute
{   
    #region Sensor

    public class BoschSensor
    {
        /// <summary>
        /// Matched as a substring of the lowercased friendly name.
        /// </summary>
        static string _devName = "physical accelerometer";

        const string sensor_CUSTOM_GUID = "E83AF229-8640-4D18-A213-E22675EBB2C3";
        const string sensor_CUSTOM_GUID_DATA = "b14c764f-07cf-41e8-9d82-ebe3d0776a6f";

        private static Sensor _sensor = null;
        /// <summary>
        /// From the category's sensors, keeps one whose name contains _devName and whose serial
        /// number has '1' third from the end; for example, "AB123" matches. If several sensors
        /// match, the last one wins. If nothing matches or the lookup throws, _sensor stays null
        /// and the search runs again on the next GetData call.
        /// </summary>
        static void GetSensor()
        {
            Sensor[] filteredSensors = null;
            try
            {
                filteredSensors = SensorManager.GetSensorsByCategory(new Guid(sensor_CUSTOM_GUID));
            }
            catch { }

            if (filteredSensors != null)
            {
                foreach (var item in filteredSensors)
                {
                    try
                    {
                        string name = item.FriendlyName;
                        string serialNumber = item.SensorSerialNumber;

                        if (name.ToLowerInvariant().Contains(_devName) && !string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= 3 && serialNumber[serialNumber.Length - 3] == '1')
                        {
                            _sensor = item;
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when fields 7, 8 and 9 are all present and all parse. Exceptions are
        /// swallowed and the method returns false. On false the outputs are zero, or they keep
        /// values that parsed before a later TryParse failed.
        /// </summary>
        public static bool GetData(out double vx, out double vy, out double vz)
        {
            string resX = null;
            string resY = null;
            string resZ = null;
            vx = vy = vz = 0;
            bool res = false;
            try
            {
                if (_sensor == null)
                    GetSensor();

                if (_sensor != null)
                {
                
                    foreach (var pair in _sensor.GetDataReport().GetDataFields())
                    {
                        if (pair.Key.fmtid.ToString() == sensor_CUSTOM_GUID_DATA)
                        {
                            if (pair.Key.pid == 7)
                            {
                                resX = pair.Value.ToString();
                            }
                            else if (pair.Key.pid == 8)
                            {
                                resY = pair.Value.ToString();
                            }
                            else if (pair.Key.pid == 9)
                            {
                                resZ = pair.Value.ToString();
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(resX) && !string.IsNullOrEmpty(resY) && !string.IsNullOrEmpty(resZ))
                    {
                        if (double.TryParse(resX, out vx) && double.TryParse(resY, out vy) && double.TryParse(resZ, out vz))
                        {
                            res = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return res;
        }

    }

    
    #endregion
}
