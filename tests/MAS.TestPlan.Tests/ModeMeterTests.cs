/*
 * Tests the mode meter on its own with a synthetic, lightly damped 0.5 Hz mode. ModeRig builds the
 * mode once, writes 30 samples per second into four derived signals by hand and passes them to
 * ModeMeter.LoadInputs. A running second count lets repeated Feed calls continue the same record.
 * A and B feed the estimate and R and S the mode shape, while a per-sample Bad function lets a
 * test flag data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavik.MAS;
using Telsavik.MAS.Configuration;
using Telsavik.MAS.ModeMeter;
using Xunit;
using static MAS.TestPlan.Tests.Defs;

namespace MAS.TestPlan.Tests
{
    /// <summary>Ambient response of one lightly damped mode at 30 sps, fed to a mode meter as the engine does.</summary>
    internal sealed class ModeRig
    {
        /// <summary>
        /// Frequency in Hz and damping in percent; the constructor divides the damping by 100, so
        /// 5.0 becomes z = 0.05.
        /// </summary>
        internal const double Freq = 0.5, Damping = 5.0;
        internal readonly Dictionary<string, DerivedSignal> Signals = new Dictionary<string, DerivedSignal>();
        internal readonly ModeMeter Meter;
        /// <summary>
        /// Holds the precomputed mode, offset by 100 samples so delayed signals never read before
        /// its start.
        /// </summary>
        private readonly double[] mode;
        /// <summary>
        /// A fixed seed makes the small measurement noise identical on every run.
        /// </summary>
        private readonly Random noise = new Random(11);
        /// <summary>
        /// Seconds fed so far, used as both the timestamp and the sample offset; it carries over
        /// between Feed calls.
        /// </summary>
        internal int Second;
        /// <summary>
        /// Invalid flag per signal name and sample index; by default no sample is flagged.
        /// </summary>
        internal Func<string, int, bool> Bad = (name, n) => false;

        internal ModeRig(ModeMeterParamDefinition def, int seconds)
        {
            // y[n] = 2 r cos(theta) y[n-1] - r^2 y[n-2] + e[n], poles at exp(s / 30)
            double w = 2 * Math.PI * Freq, z = Damping / 100.0;
            // With ω = π rad/s and z = 0.05, r = exp(−0.05π/30) ≈ 0.99478 and θ = π√(1 −
            // 0.0025)/30 ≈ 0.10459 rad per sample, about 0.5 Hz at 30 sps.
            double r = Math.Exp(-z * w / 30), theta = w * Math.Sqrt(1 - z * z) / 30;
            // A separate seed fixes the mode itself, independent of the measurement noise.
            var rnd = new Random(5);
            // 100 extra samples cover the offset Value adds; the first two stay zero to start the
            // recursion.
            mode = new double[seconds * 30 + 100];
            for (int n = 2; n < mode.Length; n++)
                mode[n] = 2 * r * Math.Cos(theta) * mode[n - 1] - r * r * mode[n - 2] + 0.1 * (rnd.NextDouble() - 0.5);
            var inputs = new[] { Input("V", InputSignalUnits.kVLN), Input("I", InputSignalUnits.A) };
            foreach (var name in new[] { "A", "B", "R", "S" })
                Signals[name] = new DerivedSignal(Derived(name, DerivedSignalType.MW, "V", "I"), inputs);
            // The meter gets the same dictionary that Feed later fills and passes to LoadInputs.
            Meter = new ModeMeter(def, Signals);
        }

        private double Value(string name, int n)
        {
            // Adds noise of up to ±0.005 per call, drawn in call order, so the loop order in Feed
            // fixes every value.
            double m = 0.01 * (noise.NextDouble() - 0.5);
            switch (name)
            {
                case "A": return 100 + mode[n + 100] + m;
                // B is 0.8 of the mode, 9 samples late, on an offset of −20.
                case "B": return -20 + 0.8 * mode[n + 100 - 9] + m;
                case "R": return 50 + mode[n + 100] + m;
                default: return 0.5 * mode[n + 100 - 15] + m;   // a quarter period (15 samples) late
            }
        }

        internal ModeEstimationResult Feed(int seconds)
        {
            for (int s = 0; s < seconds; s++, Second++)
            {
                foreach (var kvp in Signals)
                    for (int k = 0; k < 30; k++)
                    {
                        // Data and IsBadData are 30-sample buffers reused each second, overwritten
                        // before LoadInputs reads them.
                        kvp.Value.Data[k] = Value(kvp.Key, Second * 30 + k);
                        kvp.Value.IsBadData[k] = Bad(kvp.Key, Second * 30 + k);
                    }
                Meter.LoadInputs(DetectorRig.Start.AddSeconds(Second), Signals);
            }
            // Only the result after the last second is returned.
            return (ModeEstimationResult)Meter.GetResult();
        }

        internal static ModeMeterParamDefinition Definition(params ModeEstimatorWindowParameters[] windows)
        {
            // The estimate uses A and B. R and S are the shape signals, with R listed again on its
            // own, which the bad-data test treats as the shape reference.
            return ModeMeter("mm", new[] { "A", "B" }, 0.1, 1.0, windows, new ModeShapeParameters(0.5, new[] { "R", "S" }, new[] { "R" }));
        }
    }

    public class ModeMeterTests
    {
        /// <summary>
        /// After 300 s, Window(10, 0) must still give flag 4. After 620 s it must give flag 0, with
        /// the mode within 0.03 Hz and 3 points of damping of the simulated one.
        /// </summary>
        [Fact]
        public void AmbientData_GivesTheModeAndItsShapeOnceTheWindowIsFull()
        {
            var rig = new ModeRig(ModeRig.Definition(Window(10, 0)), 620);
            var r = rig.Feed(300);
            Assert.Equal(4, r.flag);
            r = rig.Feed(320);
            Assert.Equal(0, r.flag);
            Assert.InRange(r.modeF, ModeRig.Freq - 0.03, ModeRig.Freq + 0.03);
            Assert.InRange(r.modeD, ModeRig.Damping - 3, ModeRig.Damping + 3);
            // The chosen mode must also appear in modesInRange, tagged with window 0.
            Assert.Contains(r.modesInRange, m => Math.Abs(m.Freq - r.modeF) < 1e-9 && m.WinIdx == 0);
            Assert.True(r.rmsEnergy > 0);
            Assert.Equal(0.0, r.invalidDataPercent);
            // S is R's mode at half the amplitude, a quarter period late: phase -90 degrees
            var s = r.ModeShapeData["S"];
            Assert.Equal(0, s.modeShapeFlag);
            Assert.InRange(s.modeShapeMag, 0.45, 0.55);
            Assert.InRange(s.modeShapePhase * 180 / Math.PI, -100, -80);
            // R compared with itself must have a magnitude of about 1.
            Assert.InRange(r.ModeShapeData["R"].modeShapeMag, 0.99, 1.01);
        }

        [Fact]
        public void BadData_FlagsTheWindowAndTheShapeReference()
        {
            // more than BadDataThresholdHi (35 %) of the estimation samples bad: flag 2
            var rig = new ModeRig(ModeRig.Definition(Window(3, 0)), 200);
            // Every even-numbered second is wholly bad, so 50 % of the samples are flagged.
            rig.Bad = (name, n) => (n / 30) % 2 == 0;
            Assert.Equal(2, rig.Feed(200).flag);

            // every sample of the reference bad: the shapes have no reference
            rig = new ModeRig(ModeRig.Definition(Window(3, 0)), 200);
            rig.Bad = (name, n) => name == "R";
            var r = rig.Feed(200);
            Assert.Equal(0, r.flag);
            // S loses its reference and gets flag 64, while R shows 100 % invalid data.
            Assert.Equal(64, r.ModeShapeData["S"].modeShapeFlag);
            Assert.Equal(100.0, r.ModeShapeData["R"].modeShapeInvalidDataPercent);

            // A all bad and held flat: B alone is in use, and its band energy is the window's
            rig = new ModeRig(ModeRig.Definition(Window(3, 0)), 200);
            rig.Bad = (name, n) => name == "A";
            r = rig.Feed(200);
            Assert.Equal(0.0, r.invalidDataPercent);
            Assert.True(r.rmsEnergy > 0);
        }

        [Fact]
        public void ShorterWindow_IsReportedOnlyWhenItsEnergyReachesItsTrigger()
        {
            // The first window is reported only once its trigger energy is reached; w gives the
            // index of the reported window.
            var rig = new ModeRig(ModeRig.Definition(Window(2, 1000), Window(4, 0)), 260);
            var r = rig.Feed(260);
            // The 1000 trigger is not reached, so the longer window, index 1, is reported.
            Assert.Equal(1, r.w);
            Assert.True(r.rmsEnergy < 1000);

            rig = new ModeRig(ModeRig.Definition(Window(2, 0.001), Window(4, 0)), 260);
            r = rig.Feed(260);
            // The 0.001 trigger is reached, so the short window, index 0, is reported without a
            // flag.
            Assert.Equal(0, r.w);
            Assert.Equal(0, r.flag);
        }
    }
}
