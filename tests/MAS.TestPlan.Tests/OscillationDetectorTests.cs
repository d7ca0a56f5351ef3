/*
 * Drives the oscillation detector and the inverse-time alarm on a synthetic MW signal. DetectorRig
 * builds the signal from voltage and current inputs at a chosen native rate. Each second it
 * overwrites the signal's sample and bad-data arrays, stamps the time, then calls LoadInputs and
 * GetResult on the detector, in that order. The tests check band RMS values and spectrum peaks,
 * the accepted native rates, invalid-data percentages and ResetBuffers, and alarms embedded in the
 * detector. The inverse-time tests load their alarm from the detector after each rig step, so the
 * detector must be fed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavik.MAS;
using Telsavik.MAS.Configuration;
using Telsavik.MAS.OscillationDetector;
using Xunit;
using static MAS.TestPlan.Tests.Defs;

namespace MAS.TestPlan.Tests
{
    /// <summary>Drives a detector as the engine does: one second of derived signal, LoadInputs, GetResult.</summary>
    internal sealed class DetectorRig
    {
        /// <summary>
        /// Result timestamps are checked against Start plus the number of seconds fed, minus one.
        /// </summary>
        internal static readonly DateTime Start = new DateTime(2024, 3, 1, 12, 0, 0);
        internal readonly DerivedSignal Signal;
        internal readonly OscillationDetector Detector;
        internal readonly Dictionary<string, DerivedSignal> Signals;
        /// <summary>
        /// Second is shared across Feed calls, so time keeps rising and a sinusoid stays continuous
        /// from one call to the next.
        /// </summary>
        internal int Second;

        internal DetectorRig(int rate, params EmbeddedAlarmParamDefinition[] alarms)
        {
            var v = Input("V", InputSignalUnits.kVLN, rate);
            var i = Input("I", InputSignalUnits.A, rate);
            Signal = new DerivedSignal(Derived("P", DerivedSignalType.MW, "V", "I"), new[] { v, i });
            Signals = new Dictionary<string, DerivedSignal> { { "P", Signal } };
            // The embedded alarm definitions go into the detector definition. Input, Derived and
            // Detector come from Defs.
            Detector = new OscillationDetector(Detector("od", "P", alarms), Signals);
        }

        /// <summary>Feeds whole seconds of f(t); bad(t) flags samples. Returns the last result.</summary>
        internal ODResult Feed(int seconds, Func<double, double> f, Func<double, bool> bad = null)
        {
            ODResult r = null;
            // Each second fills indices 0 to n−1 of Data and IsBadData in place, with n taken from
            // the signal's native rate.
            int n = Signal.NativeRate;
            for (int s = 0; s < seconds; s++, Second++)
            {
                for (int k = 0; k < n; k++)
                {
                    // f receives absolute time in seconds, for example 12.5 for sample 15 of
                    // second 12 at 30 samples per second.
                    double t = Second + (double)k / n;
                    Signal.Data[k] = f(t);
                    // A null `bad` leaves every sample unflagged.
                    Signal.IsBadData[k] = bad != null && bad(t);
                }
                // The timestamp is set before LoadInputs, which is handed the same value.
                Signal.TimeStamp = Start.AddSeconds(Second);
                Detector.LoadInputs(Signal.TimeStamp, Signals);
                // Only the last second's result is kept. If `seconds` is 0, the method returns
                // null.
                r = (ODResult)Detector.GetResult();
            }
            return r;
        }

        internal static ODResult.ODEnergyBand Band(ODResult r, int k)
        {
            // k is the band number from 1 to 4, so any other value throws.
            return new[] { r.Band1Energy, r.Band2Energy, r.Band3Energy, r.Band4Energy }[k - 1];
        }

        internal static Func<double, double> Sine(double amplitude, double freq, double offset = 0)
        {
            // `offset` adds a DC level under the sinusoid.
            return t => offset + amplitude * Math.Sin(2 * Math.PI * freq * t);
        }
    }

    public class OscillationDetectorTests
    {
        /// <summary>
        /// Each row places a frequency inside one band and pairs it with a native rate.
        /// </summary>
        [Theory]
        [InlineData(1, 0.05, 30)]
        [InlineData(2, 0.5, 30)]
        [InlineData(3, 2.5, 60)]
        [InlineData(4, 10.0, 30)]
        public void SinusoidInABand_ReadsItsRmsAndPeaksInItsSpectrum(int band, double freq, int rate)
        {
            // long enough to prime band 1 (its power average spans 300 s) and to settle the DC step
            int seconds = 700;
            var rig = new DetectorRig(rate);
            var r = rig.Feed(seconds, DetectorRig.Sine(4.0, freq, 100.0));
            var e = DetectorRig.Band(r, band);
            // A sine of amplitude 4 has RMS 4/√2 ≈ 2.83, accepted within 10%. The DC offset of 100
            // must not show in the band.
            Assert.InRange(e.RMSEnergy, 0.9 * 4.0 / Math.Sqrt(2), 1.1 * 4.0 / Math.Sqrt(2));
            for (int k = 1; k <= 4; k++)
            {
                Assert.True(DetectorRig.Band(r, k).ICFlag);
                if (k != band) Assert.True(DetectorRig.Band(r, k).RMSEnergy < 0.2 * e.RMSEnergy, $"band {k} reads {DetectorRig.Band(r, k).RMSEnergy}");
            }
            Assert.Equal(0.0, e.PercentInvalidData);
            var peak = e.Spectrum.OrderByDescending(b => b.MagnitudeOfOscillationEnergy).First();
            // The largest spectrum bin must sit at the input frequency, to six decimal places.
            Assert.Equal(freq, peak.Frequency, 6);
            Assert.Equal(DetectorRig.Start.AddSeconds(seconds - 1), r.TimeStamp);
        }

        [Fact]
        public void EveryNativeRateRuns_AndOthersThrow()
        {
            // These are the native rates the detector accepts.
            foreach (var rate in new[] { 120, 100, 60, 50, 30, 25, 10 })
            {
                var rig = new DetectorRig(rate);
                var r = rig.Feed(15, DetectorRig.Sine(1.0, 2.0));
                // A 2 Hz unit sine must read an RMS near 0.707 in band 3 and almost nothing in
                // band 4 after only 15 s.
                Assert.InRange(r.Band3Energy.RMSEnergy, 0.6, 0.8);
                Assert.True(r.Band4Energy.RMSEnergy < 0.1);
                Assert.True(r.Band3Energy.ICFlag && r.Band4Energy.ICFlag);
                // The band 4 spectrum length is expected to be rate − 10, for example 20 bins at
                // 30 samples per second.
                Assert.Equal(rate - 10, r.Band4Energy.Spectrum.Length);
            }
            // Rate 40 is missing from the list above, so building a detector on it must throw.
            var sig = new DerivedSignal(Derived("P", DerivedSignalType.MW, "V", "I"), new InputSignalDefinition[0]) { NativeRate = 40 };
            Assert.Throws<ArgumentException>(() => new OscillationDetector(Detector("od", "P"), new Dictionary<string, DerivedSignal> { { "P", sig } }));
        }
    
        [Fact]
        public void FlaggedSamplesRaiseInvalidData_AndResetBuffersStartsOver()
        {
            var rig = new DetectorRig(30);
            var r = rig.Feed(700, DetectorRig.Sine(1.0, 0.5));
            Assert.All(new[] { 1, 2, 3, 4 }, k => Assert.Equal(0.0, DetectorRig.Band(r, k).PercentInvalidData));
            // The first half of each second is flagged, which is 15 of 30 samples.
            r = rig.Feed(1, DetectorRig.Sine(1.0, 0.5), t => t - Math.Floor(t) < 0.5);
            // band 4 looks back over its 61 + 30 taps: 15 of 91 samples are bad
            Assert.Equal(100.0 * 15 / 91, r.Band4Energy.PercentInvalidData, 6);
            // Band 1 looks back much further, so one half-flagged second is only a small fraction
            // of its window.
            Assert.InRange(r.Band1Energy.PercentInvalidData, 0.01, 1.0);
            r = rig.Feed(1, DetectorRig.Sine(1.0, 0.5));
            // One clean second later, band 2 must still be primed, so flagged samples do not clear
            // the IC flag.
            Assert.True(r.Band2Energy.ICFlag);

            rig.Detector.ResetBuffers();
            r = rig.Feed(1, DetectorRig.Sine(1.0, 0.5));
            Assert.All(new[] { 1, 2, 3, 4 }, k => Assert.False(DetectorRig.Band(r, k).ICFlag));
            // After the reset, only 30 of band 4's 91 look-back samples hold data, so 61/91 ≈
            // 67.03% count as invalid.
            Assert.Equal(100.0 * (91 - 30) / 91, r.Band4Energy.PercentInvalidData, 6);
            Assert.True(r.Band1Energy.PercentInvalidData > 99.0);
        }

        [Fact]
        public void EmbeddedAlarm_TripsInItsOwnBandAfterItsDelay()
        {
            var rig = new DetectorRig(30,
                DefiniteAlarm("b2", EmbeddedAlarmTarget.ODBand2RMSEnergy, 1.0, 5),
                DefiniteAlarm("b1", EmbeddedAlarmTarget.ODBand1RMSEnergy, 1.0, 5),
                DefiniteAlarm("b3", EmbeddedAlarmTarget.ODBand3RMSEnergy, 1.0, 5),
                DefiniteAlarm("b4", EmbeddedAlarmTarget.ODBand4RMSEnergy, 1.0, 5));
            int primed = -1, tripped = -1;
            for (int s = 0; s < 120 && tripped < 0; s++)
            {
                // Amplitude 4 at 0.5 Hz lies in band 2 with RMS 2.83, which is above the pickup of
                // 1.
                var r = rig.Feed(1, DetectorRig.Sine(4.0, 0.5));
                Assert.Equal(new[] { "b2" }, r.Band2Energy.Alarms.Keys);
                Assert.False(r.Band1Energy.Alarms["b1"] || r.Band3Energy.Alarms["b3"] || r.Band4Energy.Alarms["b4"]);
                // Priming is taken as the first second when band 2 has its IC flag and at most 35%
                // invalid data. The test expects the RMS to be above pickup by then.
                if (primed < 0 && r.Band2Energy.ICFlag && r.Band2Energy.PercentInvalidData <= 35) { primed = s; Assert.True(r.Band2Energy.RMSEnergy > 1.0); }
                if (r.Band2Energy.Alarms["b2"]) tripped = s;
            }
            Assert.True(primed > 0);
            // The trip must come exactly 5 s after priming.
            Assert.Equal(primed + 5, tripped);
        }
    }

    public class InverseTimeAlarmTests
    {
        private static Telsavik.MAS.InverseTimeAlarm.AlarmResult Step(DetectorRig rig, Telsavik.MAS.InverseTimeAlarm.InverseTimeAlarm ita, double amplitude, bool bad = false)
        {
            // When `bad` is true, every sample of the second is flagged.
            rig.Feed(1, DetectorRig.Sine(amplitude, 0.5), t => bad);
            // The detector is registered under "od", the name the alarm definition targets, and
            // LoadInputs must accept it.
            Assert.True(ita.LoadInputs(rig.Signal.TimeStamp, rig.Signals, new Dictionary<string, Analytic> { { "od", rig.Detector } }));
            return (Telsavik.MAS.InverseTimeAlarm.AlarmResult)ita.GetResult();
        }

        private static Tuple<int, int> AlertAndAlarmSeconds(DetectorRig rig, Telsavik.MAS.InverseTimeAlarm.InverseTimeAlarm ita)
        {
            int primed = -1, alert = -1, alarm = -1;
            for (int s = 0; s < 120 && alarm < 0; s++)
            {
                var r = Step(rig, ita, 4.0);   // band 2 RMS 2.83
                var band = ((ODResult)rig.Detector.GetResult()).Band2Energy;
                // The 1% limit matches the alarm's bad-data threshold of 1.
                if (primed < 0 && band.ICFlag && band.PercentInvalidData <= 1) primed = s;
                if (alert < 0 && r.Alert) alert = s;
                if (r.Alarm) alarm = s;
                Assert.Equal("od", r.TargetAnalyticName);
            }
            // Both seconds are counted from the second when band 2 became primed.
            return Tuple.Create(alert - primed, alarm - primed);
        }

        private static InverseTimeAlarmParamDefinition.Builder Definition()
        {
            return new InverseTimeAlarmParamDefinition.Builder().WithName("ita").WithTargetInputName("od")
                .WithTargetInputType(InverseTimeAlarmInputType.OscillationDetector).WithTargetInputSubType(InverseTimeAlarmSubType.ODBand2)
                .WithBadDataThreshold(1).WithT0AlertDelayTime(3).WithT1InverseTimePoint(20).WithT2DefiniteTimeDelayTime(8)
                .WithA0MinAlarmLevel(1).WithA1InverseTimePoint(2).WithA2DefiniteTimeAlarmLevel(4);
        }

        [Fact]
        public void AlertAfterT0_AlarmAfterTheInverseTimeDelay_ClearOnBadDataOrUnprimedBand()
        {
            var rig = new DetectorRig(30);
            var ita = new Telsavik.MAS.InverseTimeAlarm.InverseTimeAlarm(Definition().Build());
            // alert once 4 s exceed T0 = 3; alarm once 1.83 a second passes T1 (A1/A0 - 1) = 20: the 11th second
            Assert.Equal(Tuple.Create(3, 10), AlertAndAlarmSeconds(rig, ita));
            // One fully flagged second, 30 samples, lifts band 2's invalid data above the
            // threshold of 1.
            var r = Step(rig, ita, 4.0, bad: true);
            Assert.False(r.Alert || r.Alarm);
            // 30 bad samples stay in band 2's 1657-sample look-back for 55 s, then T0 again
            for (int s = 0; s < 62; s++) r = Step(rig, ita, 4.0);
            Assert.True(r.Alert);
            // The reset unprimes band 2, and the alarm must then clear both outputs.
            rig.Detector.ResetBuffers();
            r = Step(rig, ita, 4.0);
            Assert.False(r.Alert || r.Alarm);
        }

        [Fact]
        public void DefiniteTimeMode_AlarmsAfterT2()
        {
            var rig = new DetectorRig(30);
            // With A1 set to NaN and A2 = 2 below the 2.83 RMS, the alarm is expected after T2 = 8
            // s.
            var ita = new Telsavik.MAS.InverseTimeAlarm.InverseTimeAlarm(Definition().WithA1InverseTimePoint(double.NaN).WithA2DefiniteTimeAlarmLevel(2).Build());
            Assert.Equal(Tuple.Create(3, 8), AlertAndAlarmSeconds(rig, ita));
        }
    }
}
