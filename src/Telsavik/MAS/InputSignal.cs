using System;

using Telsavik.MAS.Configuration;

namespace Telsavik.MAS
{
    /// <summary>
    /// Represents an input signal to the MAS server. This is
    /// a convenience type that allows a client to simply create
    /// an input signal and start pumping the samples into the
    /// MAS server.
    /// </summary>
    public sealed class InputSignal : IMASInput
    {
        /// <summary>
        /// Creates a new input signal instance of a particular name
        /// with allocated arrays for storing input signal data.
        /// </summary>
        /// <param name="sigdef">The input signal definition for this input signal.</param>
        public InputSignal(InputSignalDefinition sigdef)
        {
            Name = sigdef.Name;
            // Buffers hold exactly one second of samples at the definition's rate.
            Part1 = new double[sigdef.SampleRate];
            Part2 = new double[sigdef.SampleRate];
            IsInvalidData = new bool[sigdef.SampleRate];
        }

        /// <summary>
        /// Creates a new input signal instance of a particular name
        /// with the provided data.
        /// </summary>
        /// <param name="name">The name of the input data stream.</param>
        /// <param name="part1">The first part of the data.</param>
        /// <param name="part2">The second part of the data.</param>
        /// <param name="isbaddata">The bad data validity information.</param>
        public InputSignal(string name, double[] part1, double[] part2, bool[] isbaddata)
        {
            Name = name;
            Part1 = part1;
            Part2 = part2;
            IsInvalidData = isbaddata;
        }

        /// <summary>
        /// Creates a new input signal instance of a particular name
        /// with only the first part of the data; the second part is zero filled.
        /// </summary>
        /// <param name="name">The name of the input data stream.</param>
        /// <param name="part1">The first part of the data.</param>
        /// <param name="isbaddata">The bad data validity information.</param>
        public InputSignal(string name, double[] part1, bool[] isbaddata)
        {
            Name = name;
            Part1 = part1;
            // Part2 is zero-filled to match Part1's length, so indices valid for Part1 are valid
            // for Part2. A null part1 throws here.
            Part2 = new double[part1.Length];
            IsInvalidData = isbaddata;
        }

        /// <summary>
        /// The name of the input to the MAS server.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The first part of the data stream.
        /// </summary>
        public double[] Part1 { get; set; }
        
        /// <summary>
        /// The second part of the data stream.
        /// </summary>
        public double[] Part2 { get; set; }

        /// <summary>
        /// The validity information regarding the data stream.
        /// </summary>
        public bool[] IsInvalidData { get; set; }

        /// <summary>
        /// Loads data into the input signal.
        /// </summary>
        /// <param name="part1">The first part of the data.</param>
        /// <param name="part2">The second part of the data.</param>
        /// <param name="isbaddata">The validity information regarding the data.</param>
        public void Load(double[] part1, double[] part2, bool[] isbaddata)
        {
            Part1 = part1;
            Part2 = part2;
            IsInvalidData = isbaddata;
        }

        /// <summary>
        /// Loads data into the input signal; the second part is zero filled.
        /// </summary>
        /// <param name="part1">The first part of the data.</param>
        /// <param name="isbaddata">The validity information regarding the data.</param>
        public void Load(double[] part1, bool[] isbaddata)
        {
            Part1 = part1;
            Part2 = new double[part1.Length];
            IsInvalidData = isbaddata;
        }
    }

    public class InverseTimeAlarmResult : Result
    {
        /// <summary>
        /// Creates an ITA result instance with the specified analytic name, simulation time,
        /// and flags.
        /// </summary>
        /// <param name="name">The analytic name.</param>
        /// <param name="time">The simulation time in which the analytic was computed.</param>
        /// <param name="flags">The result flags that were raised during computation.</param>
        public InverseTimeAlarmResult(string name, DateTime time, ResultFlags flags) :
            base(name, time)
        {
            ValidityFlags = flags;
        }

        /// <summary>
        /// Indicates if the ITA is in the alarm state.
        /// </summary>
        public bool IsAlarm { get; internal set; }

        /// <summary>
        /// Indicates if the ITA is in the alert state.
        /// </summary>
        public bool IsAlert { get; internal set; }

        /// <summary>
        /// Indicates whether is result represents a state change or just
        /// the latest state.
        /// </summary>
        public bool IsStateChange { get; internal set; }
    }
}
