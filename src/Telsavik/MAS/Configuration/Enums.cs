/*
 * Enumerations for signal, derived-signal and alarm configuration choices, each marked
 * Serializable so their values can travel with serialized configuration objects.
 */
using System;

namespace Telsavik.MAS.Configuration
{
    [Serializable]
    public enum InputSignalCoordinateSystem
    {
        /// <summary>
        /// No explicit values here: Rectangular is 0 and Unknown is 3 by position, so inserting or
        /// reordering members shifts every later number.
        /// </summary>
        Rectangular,
        PolarRadians,
        PolarDegrees,
        Unknown
    }

    [Serializable]
    public enum InputSignalUnits
    {
        None = 0,
        VLN = 1,
        VLL = 2,
        kVLN = 3,
        kVLL = 4,
        A = 5,
        kA = 6,
        Generic = 7
    }

    [Serializable]
    public enum DerivedSignalType
    {
        None = 0,
        MW = 1,
        MVar = 2,
        Magnitude = 3,
        Angle = 4,
        AngleDerivative = 5
    }

    [Serializable]
    public enum EmbeddedAlarmAlgorithmType
    {
        /// <summary>
        /// Numbering starts at 1, so a default or uninitialized value of this type is 0 and matches
        /// no named member.
        /// </summary>
        DefiniteTime = 1,
        IEEECurve = 2,
        PointDefined = 3
    }

    [Serializable]
    public enum EmbeddedAlarmTarget
    {
        /// <summary>
        /// Values 1 to 4 line up with ODBand1 to ODBand4 in InverseTimeAlarmSubType.
        /// </summary>
        ODBand1RMSEnergy = 1,
        ODBand2RMSEnergy = 2,
        ODBand3RMSEnergy = 3,
        ODBand4RMSEnergy = 4
    }

    [Serializable]
    public enum InverseTimeAlarmInputType
    {
        None = 0,
        OscillationDetector = 1,
        ModeMeter = 2,
        DerivedSignal = 3
    }

    [Serializable]
    public enum InverseTimeAlarmSubType
    {
        None = 0,
        ODBand1 = 1,
        ODBand2 = 2,
        ODBand3 = 3,
        ODBand4 = 4
    }

    [Serializable]
    public enum IEEECurveCharacteristic
    {
        None = 0,
        Moderately = 1,
        Very = 2,
        Extremely = 3
    }

    [Serializable]
    public enum AlarmLogicOperators
    {
        AND = 1,
        MWOnly = 2,
        ADOnly = 3
    }
}
