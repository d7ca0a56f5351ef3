using System;
using System.Collections.Generic;

namespace Telsavik.MAS
{
    /// <summary>
    /// Defines the properties of an oscillation detector result.
    /// </summary>
    public sealed class OscillationDetectorResult : Result
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="OscillationDetectorResult"/> class.
        /// </summary>
        public OscillationDetectorResult(string name, DateTime time, ResultFlags flags)
            : base(name, time)
        {
            // As with the energy flow result, the flags are applied after the base constructor, so
            // they must be set here for each detector result.
            this.ValidityFlags = flags;
        }

        /// <summary>
        /// Stores the detector results for the 1.8-3.0Hz bin
        /// </summary>
        public OscillationEnergyBand Band1Energy { get; internal set; }

        /// <summary>
        /// Stores the detector results for the 3.0-7.0Hz bin
        /// </summary>
        public OscillationEnergyBand Band2Energy { get; internal set; }

        /// <summary>
        /// Stores the detector results for the PPS Signal Spectral Bands bin
        /// </summary>
        public OscillationEnergyBand Band3Energy { get; internal set; }

        /// <summary>
        /// Stores the detector results for the PPS Voltage Oscillations bin
        /// </summary>
        public OscillationEnergyBand Band4Energy { get; internal set; }

        /// <summary>
        /// Stores the detector results for one energy bin.
        /// </summary>
        public class OscillationEnergyBand
        {
            /// <summary>
            /// Reserved for internal use.
            /// </summary>
            [Obsolete("The public no-argument constructor is obsolete. Use the with-arguments constructor instead.")]
            public OscillationEnergyBand() { }

            /// <summary>
            /// Instantiates a new instance of the <see cref="OscillationEnergyBand"/> class.
            /// </summary>
            public OscillationEnergyBand(double energy, SpectralEnergyBin[] spectrum, double pctinvalid)
            {
                // This overload leaves Alarms null, not empty, so readers must handle a missing
                // alarm map.
                this.RMSEnergy = energy;
                // The spectrum array is stored by reference; a caller that reuses the buffer would
                // change this result after the fact.
                this.Spectrum = spectrum;
                // The value is meant to lie in 0..100, as the property comment says, but it is not
                // clamped or checked, so a 0..1 fraction passed by mistake would not be caught.
                this.PercentInvalidData = pctinvalid;
            }

            /// <summary>
            /// Instantiates a new instance of the <see cref="OscillationEnergyBand"/> class.
            /// </summary>
            public OscillationEnergyBand(double energy, SpectralEnergyBin[] spectrum, double pctinvalid, IDictionary<string, bool> alarms)
            {
                // The same as the three-argument overload, and it also sets the alarm map; the two
                // must stay in step if a field is added.
                this.RMSEnergy = energy;
                this.Spectrum = spectrum;
                this.PercentInvalidData = pctinvalid;
                // The map is stored by reference. Keys are alarm names and the value true means
                // that alarm is active, with duplicate names made impossible by the dictionary.
                this.Alarms = alarms;
            }

            /// <summary>
            /// The root-mean-square of the spectrum of the active [or reactive] frequency signal spectrum.
            /// </summary>
            public double RMSEnergy { get; internal set; }

            /// <summary>
            /// The frequency spectrum of the active [or reactive] frequency signal.
            /// </summary>
            public SpectralEnergyBin[] Spectrum { get; internal set; }

            /// <summary>
            /// The percentage of invalid data (0..100, inclusive) in this energy bin.
            /// </summary>
            public double PercentInvalidData { get; internal set; }

            /// <summary>
            /// A list of each alarms state. The key is the name of the alarm and the state
            /// is the value.
            /// </summary>
            public IDictionary<string, bool> Alarms { get; internal set; }
        }

        /// <summary>
        /// An energy spectral bin is defined by a specific frequency that includes the
        /// magnitude of the oscillation energy and phase angle at that frequency.
        /// </summary>
        public class SpectralEnergyBin
        {
            /// <summary>
            /// Reserved for internal use only.
            /// </summary>
            [Obsolete("The public no-argument constructor is obsolete. Use the with-arguments constructor instead.")]
            public SpectralEnergyBin() { }

            /// <summary>
            /// Instantiates a new instance of the <see cref="SpectralEnergyBin"/> class.
            /// </summary>
            public SpectralEnergyBin(double freq, double mag, double ang)
            {
                // No check is made that the frequency falls inside the band holding this bin, or
                // that the magnitude is not negative; the angle is taken in whatever unit the
                // caller uses.
                this.Frequency = freq;
                this.MagnitudeOfOscillationEnergy = mag;
                this.AngleOfOscillationEnergy = ang;
            }

            /// <summary>
            /// The frequency of this frequency bin.
            /// </summary>
            public double Frequency { get; internal set; }

            /// <summary>
            /// The magnitude of the oscillation energy at the associated frequency.
            /// </summary>
            public double MagnitudeOfOscillationEnergy { get; internal set; }

            /// <summary>
            /// The phase angle of the oscillation energy at the associated frequency.
            /// </summary>
            public double AngleOfOscillationEnergy { get; internal set; }
        }
    }
}
