/*
 * Estimates an autoregressive polynomial from sample autocorrelations using Yule-Walker-style
 * equations shifted past the moving-average order mMA, then returns its roots. For each signal,
 * the window's autocorrelations at lags 0..mMA+nAuto are scaled and stored symmetrically around a
 * center index. They are then copied into one nAuto-row block of a stacked system shared by all
 * signals, and into the caller's rAuto. The system is solved by GeneralFuncs.FunQRfactorInPlace
 * for nAR coefficients, and a leading 1 is prepended before FunPolyRoots. Timings go into column
 * kWin of stopWatches, rows 6 to 11.
 */
using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics;
using System.Numerics;
using System.Diagnostics;
using static System.Math;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Checked = Microsoft.FSharp.Core.Operators.Checked;

namespace Telsavik.MAS.ModeMeter
{
    public static class YW_Funcs
    {
        public static Tuple<double[], double[], bool> EstimateYuleWalker(double[,] rAuto,
                                                            ModeData mmData,
                                                            int nRowStart,
                                                            int nRowEnd,
                                                            string[] signalNames,
                                                            int nAR,
                                                            int mMA,
                                                            int nAuto,
                                                            int kWin,
                                                            double[,] stopWatches)
        {
            int nB = nRowEnd - nRowStart + 1;
            DenseMatrix Rmatrix = DenseMatrix.Create(nAuto*signalNames.Length, nAR, 0.0);
            DenseVector rhs = DenseVector.Create(nAuto * signalNames.Length, 0.0);
            // The center index is mMA+nAuto, and the entries at center-k and center+k both hold
            // the lag k correlation.
            double[] Aij = ArrayModule.Create(2*(mMA + nAuto) + 1, 0.0);
            int start = 2 * mMA + 2 * nAuto;
            double[] coeffs = new double[nAR];
            double[] x = mmData.measures[signalNames[0]].az;
            int nD = x.Length;

            int rowCount = nRowEnd - nRowStart + 1;
            int subLength = (0 >= rowCount) ? 0 : rowCount;
            double[] xsub = new double[subLength];
            for (int i = 0; i <= subLength - 1; i++)
            {
                xsub[i] = x[nRowStart + i];
            }
            Stopwatch sw = Stopwatch.StartNew();
            for (int j = 1; j <= signalNames.Length; j++)
            {
                Stopwatch sw2 = Stopwatch.StartNew();
                if(j > 1)
                {
                    // The first signal is copied by the loop above; later signals overwrite xsub
                    // in place, so each measure needs nRowStart+nB samples.
                    Array.Copy(mmData.measures[signalNames[j - 1]].az, nRowStart, xsub, 0, nB);
                }
                
                // Lag sums are scaled by 10000/(nB·variance), so signals of different amplitude
                // give comparable correlations.
                double scale = 10000.0 / nB / GeneralFuncs.FunArrayVariance(xsub);
                #region cross-correlation
                for (int i = 0; i <= mMA + nAuto; i++)
                {
                    Aij[-i + mMA + nAuto] = 0.0;
                    // Sums over overlapping samples only, so a lag at or beyond nB gives zero.
                    for (int tt = i; tt <= nB - 1; tt++)
                    {
                        Aij[-i + mMA + nAuto] = Aij[-i + mMA + nAuto] + xsub[tt] * xsub[tt - i];
                    }
                    Aij[-i + mMA + nAuto] = scale * Aij[-i + mMA + nAuto];
                }
                for (int tt = mMA + nAuto + 1; tt <= Aij.Length - 1; tt++)
                {
                    Aij[tt] = Aij[-tt + start];
                }
                sw2.Stop();
                // Rows 11, 9 and 10 are overwritten for each signal, so they keep only the last
                // signal's times.
                stopWatches[11, kWin] = sw2.Elapsed.TotalMilliseconds;
                sw2.Restart();
                #endregion
                #region R_matrix

                //R-matrix
                for (int i = 1; i <= nAR; i++)
                {
                    // With r = t-(j-1)·nAuto running 1..nAuto, the entry read is
                    // Aij[2mMA+nAuto-i+r], the lag mMA+r-i correlation. For mMA = 0, nAuto = 3 and
                    // nAR = 2, the rows are [R0, R1], [R1, R0], [R2, R1], where R1 is read through
                    // the mirrored half.
                    int iCalc = 2 * mMA + nAuto - i + 1;
                    for (int t = (j-1)*nAuto + 1; t <= j*nAuto; t++)
                    {
                        Rmatrix[t - 1, i - 1] = Aij[iCalc + t - (j - 1) * nAuto - 1];
                    }
                }
                sw2.Stop();
                stopWatches[9, kWin] = sw2.Elapsed.TotalMilliseconds;
                sw2.Restart();
                #endregion
                #region Rhs
                //RHS in the normal equations
                for (int i = (j - 1) * nAuto; i <= j * nAuto - 1; i++)
                {
                    // Each right-hand entry is minus the lag mMA+r correlation, so row r reads
                    // a1·R(mMA+r-1) + ... + anAR·R(mMA+r-nAR) = -R(mMA+r). In the example above
                    // the entries are -R1, -R2, -R3.
                    rhs[i] = -Aij[2 * mMA + 2 * nAuto + 1 + i - j * nAuto];
                }
                #endregion
                #region R-hat auto-correlation vector
                for (int i = 1; i <= nAuto; i++)
                {
                    // rAuto receives the same scaled correlations at lags mMA+1..mMA+nAuto, one
                    // column per signal, so it must be at least nAuto by signalNames.Length.
                    rAuto[i - 1, j - 1] = Aij[2 * mMA + nAuto + i];
                }

                sw2.Stop();
                stopWatches[10, kWin] = sw2.Elapsed.TotalMilliseconds;
                #endregion
            }
            sw.Stop();
            stopWatches[6, kWin] = sw.Elapsed.TotalMilliseconds;  
            
            sw.Restart();
            // Solve for a.
            bool flag = GeneralFuncs.FunQRfactorInPlace(Rmatrix, rhs, coeffs);
            sw.Stop();
            stopWatches[7, kWin] = sw.Elapsed.TotalMilliseconds;
            double[] rootsRe, rootsIm;
            // Leading 1 gives [1, a1, ..., anAR], which matches the negated right-hand side.
            coeffs = ArrayModule.Append(new double[] { 1 }, coeffs);
            sw.Restart();
            // If the solve fails, root finding is skipped and empty arrays are returned with
            // false.
            if (flag)
            {
                (rootsRe, rootsIm, flag) = GeneralFuncs.FunPolyRoots(coeffs);
            }
            else
            {
                (rootsRe, rootsIm, flag) = (Array.Empty<double>(), Array.Empty<double>(), false);
            }
            sw.Stop();
            stopWatches[8, kWin] = sw.Elapsed.TotalMilliseconds;

            return new Tuple<double[], double[], bool>(rootsRe, rootsIm, flag);

        }

    }
}
