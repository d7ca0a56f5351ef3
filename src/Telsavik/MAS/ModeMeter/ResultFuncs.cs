using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;
using CDenseMatrix = MathNet.Numerics.LinearAlgebra.Complex.DenseMatrix;
using CDenseVector = MathNet.Numerics.LinearAlgebra.Complex.DenseVector;

namespace Telsavik.MAS.ModeMeter
{
    public static class ModeEnergyFuncs
    {
        /// <summary>
        /// Share of each pole in the signals' energy. Each column of rAuto (the autocorrelation of
        /// one signal at the lags after the MA order) is fitted as a sum of the poles' powers; the
        /// size of each pole's residue is its share, normalised to a largest share of 1 per column
        /// and averaged across columns.
        /// </summary>
        public static Tuple<double[], bool> FunEstModeEnergy(double[] re, double[] im, double[,] rAuto)
        {
            int nPoles = re.Length;
            int nLags = rAuto.GetLength(0);
            int nCols = rAuto.GetLength(1);
            double[] energy = new double[nPoles];
            var V = CDenseMatrix.Create(nLags, nPoles, (i, p) => Complex.Pow(new Complex(re[p], im[p]), i + 1));
            var svd = V.Svd(true);
            for (int j = 0; j < nCols; j++)
            {
                var rhs = CDenseVector.Create(nLags, i => new Complex(rAuto[i, j], 0.0));
                var residues = svd.Solve(rhs);
                double[] share = residues.Select(c => c.Magnitude).ToArray();
                double largest = share.Max();
                if (!(largest > 0.0) || double.IsInfinity(largest))
                {
                    return new Tuple<double[], bool>(energy, false);
                }
                for (int p = 0; p < nPoles; p++) energy[p] = energy[p] + share[p] / largest / nCols;
            }
            return new Tuple<double[], bool>(energy, energy.All(v => !double.IsNaN(v)));
        }
    }

    public static class ResultSelectionFuncs
    {
        /// <summary>
        /// Turns each pole of the upper half plane into a mode (s = ln(z) x rate): the modes inside
        /// the frequency range, under MaxDamping and of at least MinEnergy, and the one of largest
        /// energy as ((freq, damping, chi2 = energy, false), modes). With none, chi2 is -1 and the
        /// flag tells that poles lay in the range but all were damped past MaxDamping.
        /// </summary>
        public static Tuple<Tuple<double, double, double, bool>, FSharpList<ModeInRange>> FunSelectMode(double[] re, double[] im, double[] energy, int rate,
            ModeMeterParamDefinition param)
        {
            var modes = new List<ModeInRange>();
            int inRange = 0;
            int underDamped = 0;
            for (int p = 0; p < re.Length; p++)
            {
                if (!(im[p] > 0.0)) continue;
                Complex s = Complex.Log(new Complex(re[p], im[p])) * rate;
                double freq = s.Imaginary / (2.0 * Math.PI);
                double damp = -s.Real / s.Magnitude * 100.0;
                if (freq < param.LoFrequencyBound || freq > param.HiFrequencyBound) continue;
                inRange = inRange + 1;
                if (damp >= param.MaxDamping) continue;
                underDamped = underDamped + 1;
                if (energy[p] >= param.MinEnergy) modes.Add(new ModeInRange(freq, damp, energy[p], 0));
            }
            if (modes.Count == 0)
            {
                return new Tuple<Tuple<double, double, double, bool>, FSharpList<ModeInRange>>(
                    new Tuple<double, double, double, bool>(0.0, 0.0, -1.0, inRange > 0 && underDamped == 0), FSharpList<ModeInRange>.Empty);
            }
            var best = modes.OrderByDescending(m => m.ModeE).First();
            return new Tuple<Tuple<double, double, double, bool>, FSharpList<ModeInRange>>(
                new Tuple<double, double, double, bool>(best.Freq, best.Damp, best.ModeE, false), ListModule.OfSeq(modes));
        }

        /// <summary>
        /// Picks the window to report: windows are taken shortest first, and the first valid one
        /// whose energy (slot 10) reaches its TriggerEnergy wins; else the longest. Returns its index.
        /// </summary>
        public static int FunResultSelectInPlace(ModeEstimationResult modeOut, double[][] estModes, ModeMeterParamDefinition param)
        {
            int[] order = Enumerable.Range(0, estModes.Length).OrderBy(k => param.WindowParameters[k].WindowSize).ToArray();
            int chosen = order[order.Length - 1];
            foreach (int k in order)
            {
                if (estModes[k][8] == 0 && estModes[k][3] == 0 && estModes[k][10] >= param.WindowParameters[k].TriggerEnergy)
                {
                    chosen = k;
                    break;
                }
            }
            double[] row = estModes[chosen];
            modeOut.fla = row[8] != 0 ? (int)row[8] : (int)row[3];
            modeOut.f = row[0];
            modeOut.d = row[1];
            modeOut.e = row[2];
            modeOut.r = row[10];
            modeOut.iv = row[9];
            modeOut.a = "YW";
            modeOut.w = chosen;
            return chosen;
        }
    }

    public static class ModeShapeFuncs
    {
        internal static DFTwindowParams FunMakeDFTwindowParams(int rate)
        {
            // about 40 s of data a segment, rounded to a power of two
            int fftSize = 1 << (int)Math.Round(Math.Log(rate * 40.0, 2));
            var win = new double[fftSize];
            for (int n = 0; n < fftSize; n++) win[n] = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * n / fftSize);
            return new DFTwindowParams { win = win, fftSize = fftSize, nover = fftSize / 2 };
        }

        /// <summary>
        /// Mode shape over the chosen window: Welch cross-spectra at the bin of the mode frequency
        /// against the first shape reference whose bad data is below BadDataThresholdHi. Per shape
        /// signal: magnitude relative to the reference, phase (radians) of the cross-spectrum, the
        /// percent of invalid data, and flag 0, 32 (coherence below MSCThreshold) or 64 (no valid
        /// reference).
        /// </summary>
        public static void FunModeShapeInPlace(IMASLogable logger, ModeEstimationResult modeOut, ModeData mmData, ModeMeterParamDefinition param,
            int window, DFTwindowParams dftWindowParams)
        {
            int nPoints = mmData.measures[mmData.namesNeeded[0]].az.Length;
            int winLength = Math.Min(param.WindowParameters[window].WindowSize * 60 * mmData.rate, nPoints);
            int start = nPoints - winLength;
            int fftSize = dftWindowParams.FftSize;
            int bin = (int)Math.Round(modeOut.f * fftSize / mmData.rate);
            Func<string, double> badPercent = name => mmData.measures[name].ba.Skip(start).Average();
            Func<string, Complex[]> segments = name =>
            {
                double[] az = mmData.measures[name].az;
                var bins = new List<Complex>();
                for (int seg = start; seg + fftSize <= nPoints; seg = seg + fftSize - dftWindowParams.nOverlap)
                {
                    Complex acc = Complex.Zero;
                    for (int n = 0; n < fftSize; n++)
                        acc = acc + dftWindowParams.window[n] * az[seg + n] * Complex.FromPolarCoordinates(1.0, -2.0 * Math.PI * bin * n / fftSize);
                    bins.Add(acc);
                }
                return bins.ToArray();
            };
            string reference = param.ShapeParameters.DerivedSignalNamesForShapeReference.FirstOrDefault(name => badPercent(name) < param.BadDataThresholdHi);
            Complex[] xref = reference == null ? null : segments(reference);
            foreach (string sname in param.ShapeParameters.DerivedSignalNamesForShape)
            {
                MdOutShape shape = modeOut.x[sname];
                shape.modeShapeInvalidDataPercent = badPercent(sname);
                if (xref == null)
                {
                    shape.modeShapeMag = 0.0;
                    shape.modeShapePhase = 0.0;
                    shape.modeShapeFlag = (int)ResultFlags.NoValidReferenceSignal;
                    continue;
                }
                Complex[] y = segments(sname);
                double pxx = 0.0, pyy = 0.0;
                Complex pxy = Complex.Zero;
                for (int m = 0; m < xref.Length; m++)
                {
                    pxx = pxx + xref[m].Magnitude * xref[m].Magnitude;
                    pyy = pyy + y[m].Magnitude * y[m].Magnitude;
                    pxy = pxy + Complex.Conjugate(xref[m]) * y[m];
                }
                shape.modeShapeMag = pxy.Magnitude / pxx;
                shape.modeShapePhase = pxy.Phase;
                shape.modeShapeFlag = pxy.Magnitude * pxy.Magnitude / (pxx * pyy) < param.ShapeParameters.MSCThreshold ? (int)ResultFlags.MSCThresholdNotMet : 0;
            }
            logger.LogDebug("Mode shape computed against reference " + reference + ".");
        }
    }
}
