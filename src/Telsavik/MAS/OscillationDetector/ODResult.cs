/*
 * Holds one oscillation-detection result: a named, timestamped Result with four energy bands and
 * validity flags. Each band bundles RMS energy, a spectrum of frequency bins, percent invalid
 * data, a flag and an alarm map; only the bands and alarm maps have internal setters, so code in
 * the same assembly can fill or replace them after construction.
 */
using System;
using System.Collections.Generic;
using Telsavik.MAS;

namespace Telsavik.MAS.OscillationDetector
{
    public class ODResult : Result
    {
        /// <summary>
        /// Leaves all four bands null until code in the same assembly sets them.
        /// </summary>
        public ODResult(string name, DateTime time)
            : base(name, time)
        {
        }

        public ODResult(string name, DateTime time, ODEnergyBand band1, ODEnergyBand band2, ODEnergyBand band3, ODEnergyBand band4, ResultFlags flags)
            : base(name, time)
        {
            this.Band1Energy = band1;
            this.Band2Energy = band2;
            this.Band3Energy = band3;
            this.Band4Energy = band4;
            this.ValidityFlags = flags;
        }

        public ODEnergyBand Band1Energy { get; internal set; }
        public ODEnergyBand Band2Energy { get; internal set; }
        public ODEnergyBand Band3Energy { get; internal set; }
        public ODEnergyBand Band4Energy { get; internal set; }

        public class ODEnergyBand
        {
            public ODEnergyBand(double energy, ODSpectralEnergyBin[] spectrum, double pctInvalid, bool icflag)
            {
                this.RMSEnergy = energy;
                // The array reference is kept, not copied, so caller edits to its elements show
                // here.
                this.Spectrum = spectrum;
                this.PercentInvalidData = pctInvalid;
                this.ICFlag = icflag;
                // Every band starts with its own empty alarm map, so Alarms is never null unless
                // reset internally.
                this.Alarms = new Dictionary<string, bool>();
            }

            public double RMSEnergy { get; private set; }
            public ODSpectralEnergyBin[] Spectrum { get; private set; }
            public double PercentInvalidData { get; private set; }
            public bool ICFlag { get; private set; }
            public IDictionary<string, bool> Alarms { get; internal set; }
        }

        public class ODSpectralEnergyBin
        {
            public ODSpectralEnergyBin(double freq, double mag, double ang)
            {
                this.Frequency = freq;
                this.MagnitudeOfOscillationEnergy = mag;
                this.AngleOfOscillationEnergy = ang;
            }

            public double Frequency { get; private set; }
            public double MagnitudeOfOscillationEnergy { get; private set; }
            public double AngleOfOscillationEnergy { get; private set; }
        }
    }
}
