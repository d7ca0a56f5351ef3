using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;
using Telsavik.MAS.Numerics;
using Telsavik.MAS.OscillationDetector;

namespace Telsavik.MAS.ModeMeter
{
    /// <summary>
    /// One second of every derived signal: its samples, bad-data flags and native rate.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class DerivedSignalIn
    {
        internal Dictionary<string, Tuple<double[], bool[], int>> signals;

        public static DerivedSignalIn MakeForEngine(IReadOnlyDictionary<string, DerivedSignal> derivedsigdict)
        {
            var signals = new Dictionary<string, Tuple<double[], bool[], int>>();
            foreach (var kvp in derivedsigdict)
            {
                signals[kvp.Key] = new Tuple<double[], bool[], int>(kvp.Value.Data, kvp.Value.IsBadData, kvp.Value.NativeRate);
            }
            return new DerivedSignalIn { signals = signals };
        }

        public static DerivedSignalIn MakeForMatlab(string[] names, double[][] data, bool[][] flags, int[] rates)
        {
            var signals = new Dictionary<string, Tuple<double[], bool[], int>>();
            for (int i = 0; i < names.Length; i++)
            {
                signals[names[i]] = new Tuple<double[], bool[], int>(data[i], flags[i], rates[i]);
            }
            return new DerivedSignalIn { signals = signals };
        }
    }

    /// <summary>
    /// The buffers of one signal at the meter's rate, newest sample last: az the filtered signal,
    /// ba the percent of bad data behind each sample, bg the running power in the meter's band;
    /// and the filter states kept between seconds.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class ModeMeasure
    {
        internal double[] az;
        internal double[] ba;
        internal double[] bg;
        internal double lastgood;
        internal int[] decimation;
        internal MASFilter[] lowPass;
        internal MASFilter[] lowPassFlags;
        internal MASFilterARMA highPass;
        internal MASFilter bandPassRms;
        internal MASFilter lowPassRms;
    }

    public static class LoadMMdataFuncs
    {
        /// <summary>
        /// The meter's filters at its rate. The anti-alias tables are the detector's: lowPass120 takes
        /// 120/100 sps and lowPass60 60/50 sps to the 30/25 sps base rate, lowPass30 takes 30/25 sps
        /// and lowPass10 10 sps to 5 sps. bandPassRms is a Hamming windowed-sinc band-pass over
        /// [LoFrequencyBound, HiFrequencyBound] with unity gain at the band's centre; lowPassRms a
        /// Hann-weighted average over 10 s with unity DC gain; each flag kernel counts the samples
        /// behind its low-pass filter.
        /// </summary>
        internal static FiltParams FunMakeFiltParams(int rate, ModeMeterParamDefinition param)
        {
            Func<double[], double[]> span = h => Enumerable.Repeat(1.0, h.Length).ToArray();
            double flo = param.LoFrequencyBound;
            double fhi = Math.Min(param.HiFrequencyBound, 0.45 * rate);
            int nTaps = 2 * (int)Math.Round(1.65 * rate / flo) + 1;
            double[] bp = new double[nTaps];
            double centre = (nTaps - 1) / 2.0;
            for (int n = 0; n < nTaps; n++)
            {
                double t = n - centre;
                double hamming = 0.54 - 0.46 * Math.Cos(2.0 * Math.PI * n / (nTaps - 1));
                double ideal = t == 0 ? 2.0 * (fhi - flo) / rate : (Math.Sin(2.0 * Math.PI * fhi * t / rate) - Math.Sin(2.0 * Math.PI * flo * t / rate)) / (Math.PI * t);
                bp[n] = ideal * hamming;
            }
            double fc = (flo + fhi) / 2.0;
            double gain = Math.Sqrt(Math.Pow(bp.Select((h, n) => h * Math.Cos(2.0 * Math.PI * fc * n / rate)).Sum(), 2)
                                  + Math.Pow(bp.Select((h, n) => h * Math.Sin(2.0 * Math.PI * fc * n / rate)).Sum(), 2));
            int nRms = 10 * rate;
            double[] lp = Enumerable.Range(0, nRms).Select(n => Math.Pow(Math.Sin(Math.PI * (n + 1) / (nRms + 1)), 2)).ToArray();
            double lpsum = lp.Sum();
            return new FiltParams
            {
                sRate = rate,
                lowPass30 = OscillationConstants.FILTERCOEFSSPS30TO5,
                lowPass60 = OscillationConstants.FILTERCOEFSSPS60TO30,
                lowPass120 = OscillationConstants.FILTERCOEFSSPS120TO30,
                lowPass10 = OscillationConstants.FILTERCOEFSSPS10TO5,
                nLP30flags = span(OscillationConstants.FILTERCOEFSSPS30TO5),
                nLP60flags = span(OscillationConstants.FILTERCOEFSSPS60TO30),
                nLP120flags = span(OscillationConstants.FILTERCOEFSSPS120TO30),
                nLP10flags = span(OscillationConstants.FILTERCOEFSSPS10TO5),
                bandPassRms = bp.Select(h => h / gain).ToArray(),
                lowPassRms = lp.Select(h => h / lpsum).ToArray()
            };
        }

        /// <summary>
        /// Buffers for each needed signal, as long as the longest window, and the decimation chain
        /// from its native rate to the meter's rate.
        /// </summary>
        internal static ModeData FunMakeModeData(string[] namesNeeded, IReadOnlyDictionary<string, int> nativeRates, FiltParams filtParams, ModeMeterParamDefinition param)
        {
            int rate = filtParams.sRate;
            int nPoints = param.WindowParameters.Max(w => w.WindowSize) * 60 * rate;
            var measures = new Dictionary<string, ModeMeasure>();
            foreach (string name in namesNeeded)
            {
                int native = nativeRates[name];
                // filter index into LowPassFilters (30, 60, 120, 10) and decimation factor per step
                var steps = new List<Tuple<int, int>>();
                if (native == 120 || native == 100) steps.Add(new Tuple<int, int>(2, 4));
                if (native == 60 || native == 50) steps.Add(new Tuple<int, int>(1, 2));
                if (rate == 5) steps.Add(native == 10 ? new Tuple<int, int>(3, 2) : new Tuple<int, int>(0, (native % 25 == 0 ? 25 : 30) / 5));
                var m = new ModeMeasure
                {
                    az = new double[nPoints],
                    ba = new double[nPoints],
                    bg = new double[nPoints],
                    decimation = steps.Select(s => s.Item2).ToArray(),
                    lowPass = steps.Select(s => new MASFilter(filtParams.LowPassFilters[s.Item1])).ToArray(),
                    lowPassFlags = steps.Select(s => new MASFilter(filtParams.nLPflags[s.Item1])).ToArray(),
                    highPass = new MASFilterARMA(filtParams.HighPassNumerator, filtParams.HighPassDenominator),
                    bandPassRms = new MASFilter(filtParams.BandPassRms),
                    lowPassRms = new MASFilter(filtParams.LowPassRms)
                };
                for (int i = 0; i < nPoints; i++) m.ba[i] = 100.0;
                measures[name] = m;
            }
            return new ModeData
            {
                namesNeeded = namesNeeded,
                icWinFlags = new bool[param.WindowParameters.Count],
                windowIcFlagsCounter2 = 0,
                rate = rate,
                measures = measures,
                isReady = false
            };
        }

        private static double[] FunDecimate(double[] x, int factor)
        {
            double[] y = new double[x.Length / factor];
            for (int i = 0; i < y.Length; i++) y[i] = x[i * factor];
            return y;
        }

        private static void FunShiftIn(double[] buffer, double[] newest)
        {
            int n = Math.Min(newest.Length, buffer.Length);
            Array.Copy(buffer, n, buffer, 0, buffer.Length - n);
            Array.Copy(newest, newest.Length - n, buffer, buffer.Length - n, n);
        }

        /// <summary>
        /// Loads one second of every needed signal: anti-alias low-pass and decimate to the meter's
        /// rate (the flags through the same span), the first-order high-pass, then shift into az and
        /// ba; the band-pass, squared and averaged, into bg. Window k's flag is set once it is full.
        /// </summary>
        public static void FunLoadInPlace(ModeData mmData, DerivedSignalIn derivedDataIn, FiltParams filtParams, ModeMeterParamDefinition param)
        {
            int added = 0;
            foreach (string name in mmData.namesNeeded)
            {
                var input = derivedDataIn.signals[name];
                ModeMeasure m = mmData.measures[name];
                double[] x = new double[input.Item1.Length];
                double[] bad = new double[x.Length];
                for (int i = 0; i < x.Length; i++)
                {
                    bool isbad = input.Item2[i] || double.IsNaN(input.Item1[i]) || double.IsInfinity(input.Item1[i]);
                    // a bad sample holds the last good value
                    m.lastgood = isbad ? m.lastgood : input.Item1[i];
                    x[i] = m.lastgood;
                    bad[i] = isbad ? 1.0 : 0.0;
                }
                for (int s = 0; s < m.decimation.Length; s++)
                {
                    x = FunDecimate(m.lowPass[s].FilterData(x), m.decimation[s]);
                    bad = FunDecimate(m.lowPassFlags[s].FilterData(bad), m.decimation[s]);
                }
                double[] az = m.highPass.FilterData(x);
                double[] power = m.bandPassRms.FilterData(az).Select(v => v * v).ToArray();
                FunShiftIn(m.az, az);
                FunShiftIn(m.ba, bad.Select(b => b > 1e-9 ? 100.0 : 0.0).ToArray());
                FunShiftIn(m.bg, m.lowPassRms.FilterData(power));
                added = az.Length;
            }
            mmData.windowIcFlagsCounter2 = mmData.windowIcFlagsCounter2 + added;
            for (int k = 0; k < mmData.icWinFlags.Length; k++)
            {
                mmData.icWinFlags[k] = mmData.windowIcFlagsCounter2 >= param.WindowParameters[k].WindowSize * 60 * mmData.rate;
            }
            mmData.isReady = mmData.icWinFlags.Any(b => b);
        }

        /// <summary>
        /// Empties the buffers and filter states, as after construction.
        /// </summary>
        public static void FunResetInPlace(ModeData mmData, ModeMeterParamDefinition param)
        {
            foreach (ModeMeasure m in mmData.measures.Values)
            {
                Array.Clear(m.az, 0, m.az.Length);
                Array.Clear(m.bg, 0, m.bg.Length);
                for (int i = 0; i < m.ba.Length; i++) m.ba[i] = 100.0;
                m.lastgood = 0.0;
                foreach (MASFilter f in m.lowPass.Concat(m.lowPassFlags)) f.Reset();
                m.highPass.Reset();
                m.bandPassRms.Reset();
                m.lowPassRms.Reset();
            }
            mmData.windowIcFlagsCounter2 = 0;
            for (int k = 0; k < mmData.icWinFlags.Length; k++) mmData.icWinFlags[k] = false;
            mmData.isReady = false;
        }
    }
}
