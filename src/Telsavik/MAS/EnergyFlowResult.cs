using System;
using System.Collections.Generic;

namespace Telsavik.MAS
{
    /// <summary>
    /// This class represents the result output by the EnergyFlow application.
    /// </summary>
    public sealed class EnergyFlowResult : Result
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="EnergyFlowResult"/> class.
        /// </summary>
        public EnergyFlowResult(string name, DateTime time, ResultFlags flags)
            : base(name, time)
        {
            // ValidityFlags is set here rather than passed to the base constructor, which takes
            // only the name and time; a result built any other way keeps whatever default the base
            // gives it.
            this.ValidityFlags = flags;
        }

        /// <summary>
        /// Stores the collection of terminal information for each PMU on the PPS
        /// </summary>
        public IDictionary<string, EFLineInformation> Lines { get; internal set; }

        /// <summary>
        /// Stores the energy flow for each PMU on the PPS
        /// </summary>
        public EFEnergyBand Band1EnergyFlows { get; internal set; }

        /// <summary>
        /// Stores the energy flow for each PMU on the PPS
        /// </summary>
        public EFEnergyBand Band2EnergyFlows { get; internal set; }

        /// <summary>
        /// Stores the energy flow for each PMU on the PPS
        /// </summary>
        public EFEnergyBand Band3EnergyFlows { get; internal set; }

        /// <summary>
        /// Stores the energy flow for each PMU on the PPS
        /// </summary>
        public EFEnergyBand Band4EnergyFlows { get; internal set; }

        /// <summary>
        /// Each PMU's energy flow for one frequency band is stored in this class
        /// </summary>
        public sealed class EFEnergyBand
        {
            /// <summary>
            /// Kept private so a band can't be built without a frequency and a flow map from
            /// outside this class; the properties still have internal setters, so code in this
            /// assembly can build one and fill it in later.
            /// </summary>
            private EFEnergyBand()
            {
            }

            /// <summary>
            /// Instantiates a new instance of the <see cref="EFEnergyBand"/> class.
            /// </summary>
            public EFEnergyBand(double freq, IDictionary<string, double> flows)
            {
                // The frequency is stored as given, with no range check; nothing here ties it to
                // the band number it is later stored under.
                this.Frequency = freq;
                // The dictionary is stored by reference, not copied, so later changes by the
                // caller show up in this band. A null map is accepted and left null.
                this.EnergyFlows = flows;
            }

            /// <summary>
            /// The center frequency of the frequency band used to calculate energy flow.
            /// </summary>
            public double Frequency { get; internal set; }

            /// <summary>
            /// Stores the energy flow for each PMU on the PPS; the <see cref="KeyValuePair{TKey,TValue}.Key"/> is
            /// the PMU tag and the <see cref="KeyValuePair{TKey,TValue}.Value"/> is the energy flow of that PMU.
            /// </summary>
            public IDictionary<string, double> EnergyFlows { get; internal set; }
        }

        /// <summary>
        /// Provides pertinent information about each line going to or coming from a PMU.
        /// </summary>
        public sealed class EFLineInformation
        {
            /// <summary>
            /// Private so outside code must give all seven values at once; this assembly can still
            /// change each one through the internal setters.
            /// </summary>
            private EFLineInformation()
            {
            }

            /// <summary>
            /// Instantiates a new instance of the <see cref="EFLineInformation"/> class.
            /// </summary>
            public EFLineInformation(string linename, ValueTuple<bool, double> b1ef, ValueTuple<bool, double> b2ef, ValueTuple<bool, double> b3ef, ValueTuple<bool, double> b4ef, OscillationDetectorResult mwod, OscillationDetectorResult fod)
            {
                // LineID is the key a reader would match against the Lines dictionary, but nothing
                // here checks that the two agree.
                this.LineID = linename;
                // In each band tuple, Item1 is the energizing flag and Item2 the energy flow
                // value. Being value tuples, these are copied, and a default line reads (false, 0)
                // and cannot be told apart from a real zero flow.
                this.Band1EnergyFlow = b1ef;
                this.Band2EnergyFlow = b2ef;
                this.Band3EnergyFlow = b3ef;
                this.Band4EnergyFlow = b4ef;
                // Both detector results are kept by reference and may be null; the caller decides
                // whether a line has a power detector, a frequency detector, or both.
                this.MWOscillationDetectorResult = mwod;
                this.FOscillationDetectorResult = fod;
            }

            /// <summary>
            /// The id or tag of the PMU associated with this line.
            /// </summary>
            public string LineID { get; internal set; }

            /// <summary>
            /// Whether this line is [de-]energizing the PMUs corresponding bus and the associated energy flow.
            /// </summary>
            public ValueTuple<bool, double> Band1EnergyFlow { get; internal set; }

            /// <summary>
            /// Whether this line is [de-]energizing the PMUs corresponding bus and the associated energy flow.
            /// </summary>
            public ValueTuple<bool, double> Band2EnergyFlow { get; internal set; }

            /// <summary>
            /// Whether this line is [de-]energizing the PMUs corresponding bus and the associated energy flow.
            /// </summary>
            public ValueTuple<bool, double> Band3EnergyFlow { get; internal set; }

            /// <summary>
            /// Whether this line is [de-]energizing the PMUs corresponding bus and the associated energy flow.
            /// </summary>
            public ValueTuple<bool, double> Band4EnergyFlow { get; internal set; }

            /// <summary>
            /// The result of the oscillation detector algorithm run on this branch's active power [MW].
            /// </summary>
            public OscillationDetectorResult MWOscillationDetectorResult { get; internal set; }

            /// <summary>
            /// The result of the oscillation detector algorithm run on this branch's frequency.
            /// </summary>
            public OscillationDetectorResult FOscillationDetectorResult { get; internal set; }
        }
    }
}
