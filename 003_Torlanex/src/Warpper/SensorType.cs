using System;

namespace Torlanex.Warpper
{
    /// <summary>
    /// The sensor model the unit reports (SensorInfo); Sensor_None0 is also the value set when the
    /// model could not be read.
    /// </summary>
    public enum SensorType : ushort
    {
        Sensor_None0 = 0,
        Sensor_None1,
        Sensor_None2,
        Sensor_None3,
        Sensor_Nile116N,
        Sensor_Nile116P,
        Sensor_Sharp98S,
        G3213_A,
        G3312_A,
        G3213_B,
        G3312_B,
        SENSOR_PROXIMITY_SIMPLE,
        OCT_5111,
        CHIP7607,
        OCT_5211,
        CHIP7607R,
        GF5216,
        /// <summary>
        /// Shown before any sensor information has arrived.
        /// </summary>
        UNKNOWN = UInt16.MaxValue
    }
}
