using System;

namespace Telsavik.MAS
{
    /// <summary>
    /// Packages all the Mode Meter results from the MAS server into a MATLAB transportable format.
    /// </summary>
    public sealed class ModeMeterResult : Result
    {
        /// <summary>
        /// Creates a new Mode Meter result instance with the specified analytic name, simulation
        /// time, and result flags.
        /// </summary>
        /// <param name="name">The analytic name.</param>
        /// <param name="time">The simulation time in which the analytic was computed.</param>
        /// <param name="flags">The result flags that were raised during computation.</param>
        public ModeMeterResult(string name, DateTime time, ResultFlags flags) :
            base(name, time)
        {
            ValidityFlags = flags;
        }

        /// <summary>
        /// The peak frequency of the correlation mode that is closest to 0.
        /// </summary>
        public double Frequency { get; internal set; }

        /// <summary>
        /// The damping of the correlation mode that is closest to 0.
        /// </summary>
        public double Damping { get; internal set; }

        /// <summary>
        /// The RMS energy of the input signal.
        /// </summary>
        public double RMSEnergy { get; internal set; }

        /// <summary>
        /// The modes in range.
        /// </summary>
        public double[,] ModesInRange { get; internal set; }

        /// <summary>
        /// The mode shape for all provided input signals.
        /// </summary>
        public ModeShapeResult[] Shape { get; internal set; }

        /// <summary>
        /// Indicates how much of the input data was invalid based on bad data flags.
        /// </summary>
        public double PercentInvalidData { get; internal set; }

        /// <summary>
        /// Mode shape data for an input signal.
        /// </summary>
        public class ModeShapeResult
        {
            /// <summary>
            /// The name passed in becomes DerivedSignalName at first. The translator sets the
            /// analytic name here and then overwrites it with the derived signal key.
            /// </summary>
            public ModeShapeResult(string name)
            {
                DerivedSignalName = name;
            }

            public string DerivedSignalName { get; internal set; }
            public double Magnitude { get; internal set; }
            /// <summary>
            /// The angle is in degrees, converted from the engine's radians.
            /// </summary>
            public double Angle { get; internal set; }
            public double PercentInvalidData { get; internal set; }
            public ResultFlags ValidityFlags { get; internal set; }
        }
    }
}
