/*
 * Estimates an autoregressive polynomial for one or more output signals over a row window by
 * two-stage least squares, then returns its roots. Fun2StageLS scales each output window and
 * builds stacked lag regressions with FunMakeYData, adding input lags through BuildAugmentedMatrix
 * when an input signal is named. It solves that system and unpacks the residuals per output into
 * ehatM. ComputeSecondStageCoefficients then regresses the outputs again on their own lags, the
 * input lags and lagged residuals, and keeps only the first nA coefficients behind a leading 1. A
 * bool array carries the rank and QR outcomes between the stages, and timings go into column kWin
 * of the caller's stopWatches, rows 13 to 19.
 */
using System;
using static System.Math;
using Microsoft.FSharp.Core;
using System.Diagnostics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Microsoft.FSharp.Collections;

namespace Telsavik.MAS.ModeMeter
{
    public static class LS_Funcs
    {
        /// <summary>
        /// Builds the stacked output regression. For each named output, window rows n through nB-1
        /// each give one target, scaled by that output's scale entry. The nA columns hold the
        /// negated scaled values at lags 1..nA, so all outputs share the same coefficient columns.
        /// With a 10-row window, n = 3 and two outputs there are 14 rows, and row 0 targets x[3]
        /// with regressors -x[2], -x[1], -x[0]. nA must not exceed n, or ii-k-1 drops below zero.
        /// </summary>
        public static  Tuple<DenseMatrix, DenseVector> FunMakeYData(ModeData mmData,
                                                                    double[] scale,
                                                                    int nRowStart,
                                                                    int nRowEnd,
                                                                    string[] nColy,
                                                                    int n,
                                                                    int nA)
        {
            int nB = nRowEnd - nRowStart + 1;
            DenseVector yOut = DenseVector.Create((nB - n) * nColy.Length, 0.0);
            DenseMatrix dataMat = DenseMatrix.Create((nB - n) * nColy.Length, nA, 0.0);
            double[] x = new double[nB];
            for(int yCol = 1; yCol <= nColy.Length; yCol++)
            {
                // The buffer x is reused for each output, so each measure must have at least
                // nRowStart+nB samples.
                Array.Copy(mmData.measures[nColy[yCol-1]].az, nRowStart, x, 0, nB);
                for (int i = (yCol - 1) * (nB - n); i <= yCol * (nB - n) - 1; i++)
                {
                    // Maps this output's row block back to window indices n..nB-1.
                    int ii = i - (yCol - 1) * (nB - n) + n;
                    yOut[i] = scale[yCol - 1] * x[ii];
                    for (int k = 0; k <= nA - 1; k++)
                    {
                        // The sign makes the solved coefficients satisfy y[t] + a1·y[t-1] + ... ≈
                        // 0, the form that the leading 1 in the returned polynomial completes.
                        dataMat[i, k] = -scale[yCol - 1] * x[ii - k - 1];
                    }
                }
            }

            return Tuple.Create(dataMat, yOut);
        }

        /// <summary>
        /// Returns a lag matrix of x, scaled by 100 over the square root of FunArrayVariance(x).
        /// Row i holds lags 1..nC of sample i+n, so there are x.Length-n rows, aligned with
        /// FunMakeYData rows for the same n. For x of length 6, n = 2 and nC = 2, row 0 is x[1],
        /// x[0] and row 3 is x[4], x[3]. nC must not exceed n, and a zero variance makes the scale
        /// infinite.
        /// </summary>
        public static DenseMatrix FunMakeSubMat(double[] x, int n, int nC)
        {

            double scaleX = 100.0 / Math.Sqrt(GeneralFuncs.FunArrayVariance(x));
            DenseMatrix Xb = DenseMatrix.Create(x.Length - n, nC, 0.0);
            for (int j = 1; j <= nC; j++)
            {
                for (int i = 0; i <= Xb.RowCount - 1; i++)
                {
                    Xb[i, j - 1] = scaleX * x[i + n - j];
                }
            }

            return Xb;
        }

        /// <summary>
        /// Extends the first-stage output regression yM with input lags. The input window becomes
        /// an nB-column lag matrix, which is copied into one block per output along a block
        /// diagonal so each output gets its own input coefficients. The result is appended to the
        /// right of yM. nD - n must equal the rows each output contributes to yM, which holds when
        /// nD is the window length, as in Fun2StageLS.
        /// </summary>
        internal static DenseMatrix BuildAugmentedMatrix(ModeData mmData,
                                       int nRowStart,
                                       int nRowEnd,
                                       string[] nColy,
                                       string nColu,
                                       int nD,
                                       int nB,
                                       int n,
                                       DenseMatrix yM,
                                       Unit unitVar)
        {
            double[] x = mmData.measures[nColu].az;
            int nC = x.Length;
            int nB2 = nRowEnd - nRowStart + 1;
            int subLength = (0 >= nB2) ? 0 : nB2;
            double[] xsub = new double[subLength];
            for (int i = 0; i <= subLength - 1; i++)
            {
                xsub[i] = x[nRowStart + i];
            }
            // Uses the same n as yM, so its nD - n rows line up with each output's rows.
            DenseMatrix xhatMak = LS_Funcs.FunMakeSubMat(xsub, n, nB); //nB = inputs

            // Block i covers rows from (i-1)(nD-n) and columns from (i-1)nB, and everything off
            // the blocks stays zero. With two outputs, nD-n = 96 and nB = 2, the matrix is 192 by
            // 4.
            DenseMatrix Xb = DenseMatrix.Create((nD - n) * nColy.Length, nB * nColy.Length, 0.0);
            for (int i = 1; i <= nColy.Length; i++)
            {
                for (int j = (i - 1) * (nD - n); j <= i * (nD - n) - 1; j++)
                {
                    for (int t = (i - 1) * nB; t <= i * nB - 1; t++)
                    {
                        Xb[j, t] = xhatMak[j - (i - 1) * (nD - n), t - (i - 1) * nB];
                    }
                }
            }

            int B = yM.RowCount;
            int C = yM.ColumnCount + Xb.ColumnCount;
            // The result is [yM | Xb]: the shared autoregressive columns first, then the
            // per-output input columns. Xb must have yM.RowCount rows.
            DenseMatrix A = DenseMatrix.Create(B, C, 0.0);

            for(int j = 0; j <= A.RowCount - 1; j++)
            {
                for(int i = 0; i <= yM.ColumnCount - 1; i++)
                {
                    A[j, i] = yM[j, i];
                }
                for (int i = 0; i <= Xb.ColumnCount - 1; i++)
                {
                    A[j, i + yM.ColumnCount] = Xb[j, i];
                }
            }

            return A;
        }

        /// <summary>
        /// Second stage: regresses each scaled output on its own nA lags, the input lags and nC
        /// lags of that output's first-stage residuals from ehatM, which needs nD rows per column.
        /// The QR outcome goes into flags[1]. The return value is 1 followed by the first nA
        /// coefficients, the autoregressive polynomial, and the input and residual coefficients are
        /// dropped.
        /// </summary>
        internal static double[] ComputeSecondStageCoefficients(ModeData mmData,
                                     int nRowStart,
                                     int nRowEnd,
                                     string[] nColy,
                                     string nColu,
                                     int nAR,
                                     int nA,
                                     int nC,
                                     double[,] stopWatches,
                                     int kWin,
                                     int nD,
                                     bool[] flags,
                                     double[] scaleY,
                                     int nB,
                                     DenseMatrix ehatM,
                                     Unit unitVar)
        {
            Stopwatch sw2 = Stopwatch.StartNew();
            // The horizon is widened so residual lags fit: nAR = 4, nB = 2, nC = 3 gives n = 7, so
            // each output contributes nD - 7 rows and every lag up to 7 stays inside the window.
            int n = Math.Max(nAR, nB) + nC;
            Tuple<DenseMatrix, DenseVector> yData = LS_Funcs.FunMakeYData(mmData, scaleY, nRowStart, nRowEnd, nColy, n, nA); //first construct output data
            DenseVector y = yData.Item2;
            DenseMatrix yM = yData.Item1; // M for matrix


            DenseMatrix XuM; //again M for matrix //construct input data
            switch (nB)
            {
                case 0:
                    // Placeholder that is never read, since the input copy below is skipped when
                    // nB is 0.
                    XuM = DenseMatrix.Create(1, 1, 0.0);
                    break;
                default:
                    double[] x = mmData.measures[nColu].az;
                    int nC2 = x.Length;
                    int nD2 = nRowEnd - nRowStart + 1;
                    int subLength = (0 >= nD2) ? 0 : nD2;
                    double[] xsub = new double[subLength];
                    for (int i = 0; i <= subLength - 1; i++)
                    {
                        xsub[i] = x[nRowStart + i];
                    }
                    XuM = LS_Funcs.FunMakeSubMat(xsub, n, nB);
                    break;
            }

            // Each output block is nB + nC wide: nB input-lag columns followed by nC residual-lag
            // columns.
            DenseMatrix Xb = DenseMatrix.Create((nD - n) * nColy.Length, (nB + nC) * nColy.Length, 0.0);
            for (int i = 1; i <= nColy.Length; i++)
            {
                // Increment along the block diagonal.
                double[] ehat_row = new double[ehatM.RowCount];
                for (int j = 0; j < ehat_row.Length; j++)
                {
                    ehat_row[j] = ehatM[j, i - 1];
                }
                // The earliest lag used is row n - nC = max(nAR, nB), the first row the first
                // stage fills with a residual, so its zero padding never enters the regressors.
                // That padding does enter the variance behind this matrix's scale.
                DenseMatrix ehungr = LS_Funcs.FunMakeSubMat(ehat_row, n, nC);
                if (nB > 0)
                {
                    for (int j = (i - 1) * (nD - n); j <= i * (nD - n) - 1; j++) // looping through each row block
                    {
                        for (int t = (i - 1) * (nB + nC); t <= i * (nB + nC) - nC - 1; t++)
                        {
                            Xb[j, t] = XuM[j - (i - 1) * (nD - n), t - (i - 1) * (nB + nC)];
                        }
                    }
                }

                for (int j = (i - 1) * (nD - n); j <= i * (nD - n) - 1; j++)
                {
                    for (int t = i * (nB + nC) - nC; t <= i * (nB + nC) - 1; t++)
                    {
                        Xb[j, t] = ehungr[j - (i - 1) * (nD - n), t - i * (nB + nC) + nC];
                    }
                }
            }


            #region Set up the data matrix (nB + nC)+nA                            


            int B = yM.RowCount;
            int C = yM.ColumnCount + Xb.ColumnCount;
            DenseMatrix A = DenseMatrix.Create(B, C, 0.0);

            for (int j = 0; j <= A.RowCount - 1; j++)
            {
                for (int i = 0; i <= yM.ColumnCount - 1; i++)
                {
                    A[j, i] = yM[j, i];
                }
                for (int i = 0; i <= Xb.ColumnCount - 1; i++)
                {
                    A[j, i + yM.ColumnCount] = Xb[j, i];
                }
            }
            sw2.Stop();
            // Rows 17 and 18 receive the matrix build time and the QR time for window kWin.
            stopWatches[17, kWin] = sw2.Elapsed.TotalMilliseconds;
            sw2.Restart();
            double[] coeffs = new double[A.ColumnCount];
            flags[1] = GeneralFuncs.FunQRfactorInPlace(A, y, coeffs); //QR decomp to track rank.
            sw2.Stop();
            stopWatches[18, kWin] = sw2.Elapsed.TotalMilliseconds;
            // Leading 1 makes the monic polynomial [1, a1, ..., anA] that Fun2StageLS passes to
            // FunPolyRoots.
            double[] coefflat = new double[] { 1 };

            int end = nA - 1;
            int len = end - 0 + 1;
            // Takes the first nA coefficients, which belong to the yM columns because A puts them
            // first; nA <= 0 gives an empty slice.
            double[] coeffs2 = new double[len < 0 ? 0 : len];
            for (int i = 0; i <= coeffs2.Length - 1; i++)
            {
                coeffs2[i] = coeffs[0 + i];
            }

            return ArrayModule.Append(coefflat, coeffs2);

            #endregion



        }

        /// <summary>
        /// Runs both stages for window rows nRowStart..nRowEnd and returns the real and imaginary
        /// parts of the polynomial roots with a success flag. Input terms are skipped when nColu is
        /// empty. The flag is false, with empty arrays, when the first-stage matrix is rank
        /// deficient or the second-stage QR fails; otherwise it is the flag from FunPolyRoots.
        /// </summary>
        public static Tuple<double[], double[], bool> Fun2StageLS(ModeData mmData,
                                                          int nRowStart,
                                                          int nRowEnd,
                                                          string[] nColy,
                                                          string nColu,
                                                          int nAR,
                                                          int nA,
                                                          int nBB,
                                                          int nC,
                                                          int kWin,
                                                          double[,] stopWatches)
        {

            int nD = nRowEnd - nRowStart + 1;
            

            bool[] flags = new bool[] { true, true };
            double[] scaleY = ArrayModule.ZeroCreate<double>(nColy.Length);

            for (int i = 0; i <= nColy.Length-1; i++)
            {
                double[] series = mmData.measures[nColy[i]].az;
                int nC2 = series.Length;
                int nD2 = nRowEnd - nRowStart + 1;
                int subLength = (0 >= nD2) ? 0 : nD2;
                double[] ysub = new double[subLength]; 
                for (int j = 0; j <= subLength - 1; j++)
                {
                    ysub[j] = series[nRowStart + j];
                }
                

                // Each output is scaled to 100 over the standard deviation of its window, so
                // outputs with different amplitudes weigh alike in the stacked regressions.
                scaleY[i] = 100.0 / Math.Sqrt(GeneralFuncs.FunArrayVariance(ysub));
            }

            int nB;
            if (nColu.Length == 0)
            {
                nB = 0;
            }
            else
            {
                nB = nBB;
            }
            // First-stage horizon; nC is added only in the second stage.
            int n = Math.Max(nAR, nB);
            Stopwatch sw = Stopwatch.StartNew();
            Tuple<DenseMatrix, DenseVector> yData = LS_Funcs.FunMakeYData(mmData, scaleY, nRowStart, nRowEnd, nColy, n, nAR); //first construct output data
            DenseVector y = yData.Item2;
            DenseMatrix yM = yData.Item1; // M for matrix


            DenseMatrix Xb;
            switch (nColu.Length)
            {
                case 0:
                    // Without an input, the first-stage regression is just the output lags.
                    Xb = yM;
                    break;
                default:
                    Xb = LS_Funcs.BuildAugmentedMatrix(mmData, nRowStart, nRowEnd, nColy, nColu, nD, nB, n, yM, null);
                    break;
            }
            sw.Stop();
            stopWatches[13, kWin] = sw.Elapsed.TotalMilliseconds;
            sw.Restart();

            // Full-rank test that gates the solve, the residuals, the second stage and the root
            // finding.
            flags[0] = Xb.Rank() >= Math.Min(Xb.ColumnCount, Xb.RowCount);

            
            sw.Stop();
            stopWatches[14, kWin] = sw.Elapsed.TotalMilliseconds;
            sw.Restart();

            Vector<double> coeffsQR;
            if (flags[0])
            {
                coeffsQR = Xb.Solve(y);
            }
            else
            {
                // Placeholder only; nothing reads it when flags[0] is false.
                coeffsQR = Vector<double>.Build.DenseOfEnumerable(FSharpList<double>.Cons(0.0, FSharpList<double>.Empty));
            }
            sw.Stop();
            stopWatches[15, kWin] = sw.Elapsed.TotalMilliseconds;
            //Hu select u.
            DenseMatrix ehatM;
            Vector<double> e2;
            if (flags[0])
            {
                // One column per output, indexed by window row: rows below n stay zero and row j
                // holds the residual of sample j. With nD = 100 and n = 4, output 2 takes
                // e2[96..191] into rows 4..99.
                ehatM = DenseMatrix.Create(nD, nColy.Length, 0.0);
                sw.Restart();
                e2 = y - Xb * coeffsQR;
                sw.Stop();
                stopWatches[16, kWin] = sw.Elapsed.TotalMilliseconds;
                for (int i = 1; i <= nColy.Length; i++)
                {
                    for (int j = 0; j <= n - 1; j++)
                    {
                        ehatM[j, i - 1] = 0.0;
                    }
                    for (int j = n; j <= nD - 1; j++)
                    {
                        ehatM[j, i - 1] = e2[j - n + (i - 1) * (nD - n)];
                    }
                }
            }
            else
            {
                ehatM = DenseMatrix.Create(1, 1, 0.0);
            }
            
            double[] HTarray;
            if (flags[0])
            {
                HTarray = ComputeSecondStageCoefficients(mmData, nRowStart, nRowEnd, nColy, nColu, nAR, nA, nC, stopWatches, kWin, nD, flags, scaleY, nB, ehatM, null);
            } 
            else
            {
                HTarray = new double[] { 1 };
            }

            sw.Restart();

            double[] realArr;
            double[] imagArr;
            // flags[0] is overwritten by the root-finding result, so the returned flag covers
            // rank, QR and roots together.
            if (flags[0] && flags[1]) {
                (realArr, imagArr, flags[0]) = GeneralFuncs.FunPolyRoots(HTarray);
            }
            else
            {
                (realArr, imagArr, flags[0]) = (Array.Empty<double>(), Array.Empty<double>(), false);
            }
            sw.Stop();
            stopWatches[19, kWin] = sw.Elapsed.TotalMilliseconds;
            return new Tuple<double[], double[], bool>(realArr, imagArr, flags[0]);

        }

    }
}
