using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;
using Telsavik.MAS.Numerics;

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
        // anti-alias low-pass FIR, Hamming windowed sinc, cutoff 9.5 Hz at 120 sps (7.9 Hz at 100 sps), 81 taps: 120/100 sps to the 30/25 sps base rate
        internal static readonly double[] lowPass120 = new double[] {
            0.0005516475683095546, 0.0003474098652042217, 3.7576192284540545E-05, -0.00034356548110271013, -0.0007337353022381254,
            -0.0010376661591703384, -0.0011380849716295372, -0.000926325146697987, -0.0003473417639522499, 0.0005550370457003204,
            0.0016119788281464646, 0.0025404718430339533, 0.0029998365274522963, 0.0026878069396428857, 0.001453786058082244,
            -0.0006052281291632716, -0.0031033465028634647, -0.005407085040479973, -0.0067665284547390805, -0.006516276875352335,
            -0.004299667272827869, -0.0002527887395528871, 0.004915846041126701, 0.009995589635755931, 0.013504357951445178,
            0.014046206282678941, 0.010720902565903254, 0.0034840135803111787, -0.006646477894921144, -0.017615749161177335,
            -0.026619265217362437, -0.030617943587925082, -0.026986699627260653, -0.014158398760838584, 0.00788757030292992,
            0.03741955168981374, 0.0711019966954334, 0.10449217843899285, 0.13279934372746285, 0.15175664062228097,
            0.15842485137452703, 0.15175664062228097, 0.13279934372746285, 0.10449217843899285, 0.0711019966954334,
            0.03741955168981375, 0.007887570302929922, -0.014158398760838582, -0.02698669962726066, -0.03061794358792509,
            -0.02661926521736244, -0.01761574916117734, -0.0066464778949211455, 0.0034840135803111782, 0.010720902565903256,
            0.01404620628267894, 0.013504357951445181, 0.009995589635755937, 0.004915846041126702, -0.00025278873955288724,
            -0.00429966727282787, -0.006516276875352334, -0.006766528454739082, -0.005407085040479973, -0.0031033465028634656,
            -0.0006052281291632721, 0.0014537860580822444, 0.002687806939642888, 0.002999836527452297, 0.002540471843033953,
            0.001611978828146465, 0.0005550370457003202, -0.00034734176395225, -0.0009263251466979879, -0.0011380849716295378,
            -0.0010376661591703393, -0.0007337353022381254, -0.00034356548110271013, 3.7576192284540565E-05, 0.0003474098652042217,
            0.0005516475683095546
        };
        // anti-alias low-pass FIR, Hamming windowed sinc, cutoff 9.5 Hz at 60 sps (7.9 Hz at 50 sps), 41 taps: 60/50 sps to the 30/25 sps base rate
        internal static readonly double[] lowPass60 = new double[] {
            0.0011026065758453598, 7.510548235556588E-05, -0.0014665547636814032, -0.002274749397400313, -0.000694249979516939,
            0.0032219456010371115, 0.005995928690061666, 0.0029057575154836823, -0.006202819440806173, -0.013524610998835122,
            -0.008593967745556689, 0.009825556174206017, 0.026991859903346065, 0.02142842341240785, -0.013284659725062995,
            -0.05320530454394306, -0.05393971473591964, 0.015765295422407965, 0.1421152446159746, 0.2654329286913176,
            0.31665195849255734, 0.2654329286913176, 0.1421152446159746, 0.01576529542240797, -0.05393971473591965,
            -0.053205304543943066, -0.013284659725062998, 0.021428423412407853, 0.02699185990334607, 0.009825556174206019,
            -0.00859396774555669, -0.013524610998835125, -0.006202819440806175, 0.002905757515483683, 0.005995928690061668,
            0.0032219456010371124, -0.0006942499795169392, -0.0022747493974003144, -0.0014665547636814032, 7.510548235556592E-05,
            0.0011026065758453598
        };
        // anti-alias low-pass FIR, Hamming windowed sinc, cutoff 1.6 Hz at 30 sps (1.33 Hz at 25 sps), 91 taps: 30/25 sps to 5 sps
        internal static readonly double[] lowPass30 = new double[] {
            0.00033185278671584323, 0.00048078347175626603, 0.0006009209301255472, 0.0006795729051807527, 0.0006984862807360495,
            0.0006356899849551775, 0.000469844867282504, 0.00018654329095552487, -0.00021456443126047377, -0.000713343712942024,
            -0.0012651232248699466, -0.0018005224875794488, -0.002230178428446851, -0.0024546338047348073, -0.0023787290113710005,
            -0.0019288943227858404, -0.0010709327072124903, 0.0001746320805975126, 0.0017226699404624271, 0.0034216722395091236,
            0.005061890890653634, 0.006393936594891221, 0.0071568853286728676, 0.007113394876113906, 0.006087963618168811,
            0.004003491872420783, 0.0009109124647960961, -0.0029930462273852505, -0.007363892850557093, -0.011725485868781957,
            -0.015504404920839585, -0.01808043856022332, -0.018848806195289784, -0.0172878754243051, -0.013024932424804944,
            -0.005892210654301265, 0.0040340220597760105, 0.016416999329972235, 0.030668998595758667, 0.04598744895590352,
            0.06141514066816909, 0.07591921833053121, 0.08848131048570229, 0.09818964423456207, 0.10432351818605223,
            0.1064211399745402, 0.10432351818605223, 0.09818964423456207, 0.08848131048570229, 0.07591921833053121,
            0.06141514066816909, 0.04598744895590353, 0.030668998595758667, 0.016416999329972235, 0.004034022059776011,
            -0.005892210654301266, -0.013024932424804942, -0.017287875424305103, -0.018848806195289784, -0.018080438560223323,
            -0.015504404920839591, -0.011725485868781959, -0.007363892850557095, -0.0029930462273852513, 0.0009109124647960961,
            0.004003491872420783, 0.006087963618168811, 0.007113394876113912, 0.0071568853286728676, 0.006393936594891223,
            0.005061890890653636, 0.0034216722395091254, 0.0017226699404624278, 0.0001746320805975126, -0.0010709327072124903,
            -0.0019288943227858404, -0.0023787290113710022, -0.0024546338047348065, -0.0022301784284468533, -0.00180052248757945,
            -0.0012651232248699475, -0.0007133437129420242, -0.0002145644312604741, 0.00018654329095552492, 0.00046984486728250376,
            0.0006356899849551775, 0.0006984862807360503, 0.0006795729051807527, 0.0006009209301255472, 0.0004807834717562657,
            0.00033185278671584323
        };
        // anti-alias low-pass FIR, Hamming windowed sinc, cutoff 1.6 Hz at 10 sps, 31 taps: 10 sps to 5 sps
        internal static readonly double[] lowPass10 = new double[] {
            0.0009951118584442548, 0.0020378043629383008, 0.0014089024343867723, -0.0021390713482333803, -0.006687534622074266,
            -0.005784087677207224, 0.0051656920012773085, 0.019173206862852465, 0.018255699613589332, -0.00897511159456752,
            -0.046492353876359076, -0.05184036576062794, 0.012096638478272517, 0.13790047161726782, 0.2653248815126088,
            0.3191202322748635, 0.2653248815126088, 0.1379004716172678, 0.012096638478272519, -0.051840365760627956,
            -0.04649235387635909, -0.008975111594567521, 0.018255699613589346, 0.01917320686285247, 0.00516569200127731,
            -0.005784087677207224, -0.006687534622074265, -0.0021390713482333807, 0.0014089024343867716, 0.0020378043629383008,
            0.0009951118584442548
        };

        /// <summary>
        /// The meter's filters at its rate. bandPassRms is a Hamming windowed-sinc band-pass over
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
                lowPass30 = lowPass30,
                lowPass60 = lowPass60,
                lowPass120 = lowPass120,
                lowPass10 = lowPass10,
                nLP30flags = span(lowPass30),
                nLP60flags = span(lowPass60),
                nLP120flags = span(lowPass120),
                nLP10flags = span(lowPass10),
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
