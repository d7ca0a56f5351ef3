/*
 * Checks two pieces of the numerics library and the embedded alarm. The numerics tests expect the
 * FIR and ARMA filters to carry history between calls, so input split into blocks gives the same
 * output as one call, and they expect the FFT of a cosine to peak in its bin. The alarm tests
 * build every alarm from one base definition: pickup 1 and a 5 s definite delay. TripSecond feeds
 * that alarm one value per second, and the tests check trip times for the definite-time,
 * IEEE-curve and point-defined algorithms. They also check that an unset IC flag, bad data or a
 * long time gap adds no time toward a trip.
 */
using System;
using System.Linq;
using Telsavik.MAS.Configuration;
using Telsavik.MAS.Numerics;
using Xunit;

namespace MAS.TestPlan.Tests
{
    public class NumericsTests
    {
        /// <summary>
        /// The fixed seed 7 gives every run the same sine-plus-noise samples, so two filter runs
        /// can be compared sample by sample.
        /// </summary>
        private static double[] Signal(int n)
        {
            var rnd = new Random(7);
            return Enumerable.Range(0, n).Select(i => Math.Sin(0.3 * i) + rnd.NextDouble()).ToArray();
        }

        [Fact]
        public void Filters_GiveTheSameOutputForBlocksAsForOneCall()
        {
            var x = Signal(50);
            var fir = new[] { 0.1, 0.2, 0.4, 0.2, 0.1 };
            var whole = new MASFilter(fir).FilterData(x);
            // A second instance is needed because a filter keeps its history, and reusing the one
            // that made `whole` would start from that history.
            var blocked = new MASFilter(fir);
            // The blocks have lengths 2, 17 and 31. The first block is shorter than the 5 taps, so
            // the later blocks are correct only if the filter carries over a partly filled
            // history.
            var parts = new[] { x.Take(2), x.Skip(2).Take(17), x.Skip(19) }.SelectMany(p => blocked.FilterData(p.ToArray())).ToArray();
            Assert.Equal(whole, parts, (a, b) => Math.Abs(a - b) < 1e-12);
            Assert.True(blocked.IsInitialized);
            // Longer initial conditions: the newest (last) entries are the history.
            var primed = new MASFilter(fir, new[] { 9.0, 9.0 }.Concat(x.Take(4)).ToArray());
            // Only x[0..3] form the history of the 5-tap filter, so the output from x[4] on must
            // match `whole` from its fifth sample, and the two 9.0 values must not affect it.
            Assert.Equal(whole.Skip(4), primed.FilterData(x.Skip(4).ToArray()), (a, b) => Math.Abs(a - b) < 1e-12);
            // New coefficients of another length bring a history of their length.
            var regained = new MASFilter(new[] { 1.0 }) { FilterCoefs = fir };
            // After the coefficients are replaced, the filter must behave like a fresh 5-tap
            // filter from the first sample.
            Assert.Equal(whole, regained.FilterData(x), (a, b) => Math.Abs(a - b) < 1e-12);

            var num = new[] { 0.2, 0.3 };
            var den = new[] { 1.0, -0.9, 0.2 };
            // With den[0] = 1, the expected recursion is y[n] = 0.2·x[n] + 0.3·x[n−1] + 0.9·y[n−1]
            // − 0.2·y[n−2]. The denominator terms enter with their signs flipped.
            var armawhole = new MASFilterARMA(num, den).FilterData(x);
            var armablocked = new MASFilterARMA(num, den);
            // The blocks have lengths 1, 2 and the rest, so the two-sample output history must
            // also survive single-sample calls.
            var armaparts = new[] { x.Take(1), x.Take(3).Skip(1), x.Skip(3) }.SelectMany(p => armablocked.FilterData(p.ToArray())).ToArray();
            Assert.Equal(armawhole, armaparts, (a, b) => Math.Abs(a - b) < 1e-12);
            Assert.Equal(0.2 * x[0], armawhole[0], 12);
            // Before the first sample, history is zero, so y[1] has no −0.2·y[−1] term.
            Assert.Equal(0.2 * x[1] + 0.3 * x[0] + 0.9 * armawhole[0], armawhole[1], 12);
        }

        [Fact]
        public void FFT_OfASinusoidPeaksAtItsBin()
        {
            int n = 64;
            // Five whole cycles in 64 samples put the cosine exactly on bin 5. The unscaled
            // magnitude is A·n/2 = 3·64/2 = 96.
            var x = Enumerable.Range(0, n).Select(i => 3.0 * Math.Cos(2 * Math.PI * 5 * i / n)).ToArray();
            var mags = MASMathWrapperLibrary.FFT(x).Select(c => c.Magnitude).ToArray();
            // Only the first half of the spectrum is searched, because a real input mirrors its
            // peak into bin 59.
            Assert.Equal(5, Array.IndexOf(mags, mags.Take(n / 2).Max()));
            Assert.Equal(3.0 * n / 2, mags[5], 6);
        }
    }

    public class EmbeddedAlarmTests
    {
        /// <summary>
        /// Only offsets from this time matter to the alarms.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 1, 1, 0, 0, 0);

        private static Telsavik.MAS.EmbeddedAlarm.EmbeddedAlarm Alarm(Func<EmbeddedAlarmParamDefinition.Builder, EmbeddedAlarmParamDefinition.Builder> setup)
        {
            // The base targets band 1 RMS energy. `setup` adds the algorithm and may override the
            // 5 s delay.
            var b = new EmbeddedAlarmParamDefinition.Builder().WithName("a").WithTarget(EmbeddedAlarmTarget.ODBand1RMSEnergy).WithPickup(1).WithDefiniteTimeDelayTime(5);
            return new Telsavik.MAS.EmbeddedAlarm.EmbeddedAlarm(setup(b).Build());
        }

        /// <summary>Feeds one value a second from second <paramref name="start"/> on; returns the first second that alarms, or -1.</summary>
        private static int TripSecond(Telsavik.MAS.EmbeddedAlarm.EmbeddedAlarm a, double value, int start, int seconds)
        {
            for (int s = start; s < start + seconds; s++)
                if (a.GetResult(T0.AddSeconds(s), value, 0, true)) return s;
            return -1;
        }

        [Fact]
        public void DefiniteTime_TripsAfterItsDelayAndClearsBelowPickup()
        {
            var a = Alarm(b => b.WithAlgorithm(EmbeddedAlarmAlgorithmType.DefiniteTime));
            // Samples at 0 to 5 s give 5 s above pickup, so the alarm trips at 5.
            Assert.Equal(5, TripSecond(a, 2.0, 0, 20));
            Assert.True(a.GetResult(T0.AddSeconds(6), 2.0, 0, true));
            Assert.False(a.GetResult(T0.AddSeconds(7), 0.5, 0, true));
            // The 5 s are counted from the below-pickup sample at 7 s, so the trip comes at 12 s
            // and not 13 s.
            Assert.Equal(12, TripSecond(a, 2.0, 8, 20));
            // the overloads without an IC flag take the data as primed
            var plain = Alarm(b => b.WithAlgorithm(EmbeddedAlarmAlgorithmType.DefiniteTime));
            // Even seconds use the two-argument overload and odd seconds use the three-argument
            // one. Mixed together, they must still trip at 5 s.
            Assert.Equal(5, Enumerable.Range(0, 20).First(s => s % 2 == 0 ? plain.GetResult(T0.AddSeconds(s), 2.0) : plain.GetResult(T0.AddSeconds(s), 2.0, 0)));
        }

        [Fact]
        public void IEEECurve_TripsSoonerForLargerValuesAndDecaysBelowPickup()
        {
            Func<Telsavik.MAS.EmbeddedAlarm.EmbeddedAlarm> make = () => Alarm(b => b.WithAlgorithm(EmbeddedAlarmAlgorithmType.IEEECurve).WithIEEECharacteristic(IEEECurveCharacteristic.Moderately));
            int at2 = TripSecond(make(), 2.0, 0, 100);
            int at4 = TripSecond(make(), 4.0, 0, 100);
            Assert.InRange(at2, 17, 19);   // 4.699 x (0.0515 / (2^0.02 - 1) + 0.114) = 17.9 s
            Assert.InRange(at4, 9, 10);
            // At 20 times pickup, the curve time is shorter than 5 s, so the definite delay acts
            // as the floor.
            Assert.Equal(5, TripSecond(make(), 20.0, 0, 100));   // far above pickup: the definite delay
            var decayed = make();
            Assert.Equal(-1, TripSecond(decayed, 2.0, 0, 11));
            Assert.False(decayed.GetResult(T0.AddSeconds(11), 0.0, 0, true));   // decays by 4.85 s
            // The decay is partial. Roughly 10 s gathered, less 4.85 s of decay, leaves about 5 s.
            // So the trip comes 5 to 6 s after the undisturbed at2, not a full curve time after 12
            // s.
            Assert.InRange(TripSecond(decayed, 2.0, 12, 100), at2 + 5, at2 + 6);
            foreach (var c in new[] { IEEECurveCharacteristic.Very, IEEECurveCharacteristic.Extremely })
            {
                Func<Telsavik.MAS.EmbeddedAlarm.EmbeddedAlarm> curve = () => Alarm(b => b.WithAlgorithm(EmbeddedAlarmAlgorithmType.IEEECurve).WithIEEECharacteristic(c));
                Assert.True(TripSecond(curve(), 4.0, 0, 200) < TripSecond(curve(), 2.0, 0, 200));
            }
        }

        [Fact]
        public void PointDefined_TripsSoonerForLargerValuesAndResetsBelowPickup()
        {
            Func<Telsavik.MAS.EmbeddedAlarm.EmbeddedAlarm> make = () => Alarm(b => b.WithAlgorithm(EmbeddedAlarmAlgorithmType.PointDefined)
                .WithDefiniteTimeDelayTime(2).WithA1InverseTimePoint(2).WithT1InverseTimePoint(10));
            Assert.Equal(10, TripSecond(make(), 2.0, 0, 50));   // on the curve at (A1, T1)
            Assert.Equal(4, TripSecond(make(), 4.0, 0, 50));    // 10 / 3 s
            // At 10 times pickup, the curve time falls under the 2 s definite delay set here, so 2
            // s governs.
            Assert.Equal(2, TripSecond(make(), 10.0, 0, 50));   // off the curve: T0
            var reset = make();
            Assert.Equal(-1, TripSecond(reset, 2.0, 0, 9));
            Assert.False(reset.GetResult(T0.AddSeconds(9), 0.5, 0, true));
            // Unlike the IEEE curve, the point-defined algorithm resets fully. It counts 10 s
            // again from the below-pickup sample at 9 s and trips at 19 s.
            Assert.Equal(19, TripSecond(reset, 2.0, 10, 50));
        }

        [Fact]
        public void NothingAccumulatesWithoutICFlagPastBadDataOrAcrossAGap()
        {
            var a = Alarm(b => b.WithAlgorithm(EmbeddedAlarmAlgorithmType.DefiniteTime).WithBadDataThreshold(20));
            // Only this first sample is good, because it has the IC flag set and bad-data level 0.
            Assert.False(a.GetResult(T0, 2.0, 0, true));
            for (int s = 1; s < 10; s++)
            {
                Assert.False(a.GetResult(T0.AddSeconds(s), 2.0, 0, false));
                // At each second, 50 exceeds the bad-data threshold of 20, so this sample counts
                // as bad just as the unflagged one before it does.
                Assert.False(a.GetResult(T0.AddSeconds(s), 2.0, 50, true));
            }
            // the last good sample was at 0 s: the gap to 10 s adds nothing
            Assert.Equal(15, TripSecond(a, 2.0, 10, 20));

            // In this test, steps of 1 s and 1.9 s count toward the delay, but a step of 2.2 s
            // adds nothing.
            var gap = Alarm(b => b.WithAlgorithm(EmbeddedAlarmAlgorithmType.DefiniteTime));
            Assert.Equal(-1, TripSecond(gap, 2.0, 0, 4));               // 3 s gathered
            Assert.False(gap.GetResult(T0.AddSeconds(5.2), 2.0, 0, true));  // 2.2 s gap: nothing
            Assert.False(gap.GetResult(T0.AddSeconds(6.2), 2.0, 0, true));  // 4 s
            Assert.True(gap.GetResult(T0.AddSeconds(8.1), 2.0, 0, true));   // 1.9 s more: 5.9 s
        }
    }
}
