/*
 * Estimates oscillation modes for each analysis window, then picks one result and computes its
 * mode shape. FunEstimateModeAndShapeInPlace is the entry point: it calls FunEstModes only when at
 * least one flag in mmData.icWinFlags is set, then passes the per-window table to
 * RunSelectionAndShape. FunEstModes screens every derived signal over the trailing samples of each
 * flagged window. For each such window it calls FunEstModeInPlace, which fits a multivariate
 * Yule-Walker model, turns the poles into modes and writes frequency, damping, chi2 and status
 * codes into that window's row. All methods record elapsed milliseconds in one shared stopWatches
 * matrix at fixed row and column indices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.ModeMeter
{
    /// <summary>
    /// Each window's row in estModes has 11 slots. Slots 0–3 and 4–7 hold frequency, damping, chi2
    /// and a status code for estimator slots 0 and 1. Slot 8 is a window status (2 when no signal
    /// is usable, 4 when the window is not flagged), slot 9 the mean bad-data fraction and slot 10
    /// the peak per-signal sum of square roots of bg.
    /// </summary>
    public static class EstModeAndMshapeFuncs
    {
        /// <summary>
        /// Mode estimator for each window.
        /// </summary>
        /// <returns>List of extracted modes in the given windows</returns>
        public static FSharpList<ModeInRange> FunEstModeInPlace(double[][] estModes, int kWin, ModeData mmData,
            ModeMeterParamDefinition param, int nRowStart, int nRowEnd, int[] nColFlags, double[] pInv, double[,] stopWatches)
        {
            // set parameters
            var EstimatorParas = param.WindowParameters[kWin].EstimatorParameters;
            // SeqModule.Pick returns the orders of the first YuleWalkerParameters entry and throws
            // KeyNotFoundException when the window has none; NAutoC also sets the row count of
            // dataIn.
            Tuple<int, int, int> ywOrders = SeqModule.Pick(FSharpFunc<ModeEstimatorAlgorithmParameters, FSharpOption<Tuple<int, int, int>>>.FromConverter(
                                                          parm => parm is YuleWalkerParameters ywParm
                                                              ? FSharpOption<Tuple<int, int, int>>.Some(new Tuple<int, int, int>(ywParm.AROrder, ywParm.MAOrder,
                                                                  ywParm.NAutoC))
                                                              : null), EstimatorParas);
            int Naic = ywOrders.Item3;
            int MAord = ywOrders.Item2;
            int ARord = ywOrders.Item1;
            EstimatorParas = param.WindowParameters[kWin].EstimatorParameters;
            // A LeastSquaresParameters entry must also be present, because Pick throws otherwise;
            // only its AR order is used, to size the second pole slot.
            Tuple<int, int, int> lsOrders = SeqModule.Pick(FSharpFunc<ModeEstimatorAlgorithmParameters, FSharpOption<Tuple<int, int, int>>>.FromConverter(
                                                           parm => parm is LeastSquaresParameters lsParm
                                                               ? FSharpOption<Tuple<int, int, int>>.Some(new Tuple<int, int, int>(lsParm.AROrder, lsParm.MAOrder,
                                                                   lsParm.XOrder))
                                                               : null), EstimatorParas);
            // Item1 of the least-squares tuple is AROrder, so nAR[1] takes the least-squares AR
            // order.
            int lsAROrder = lsOrders.Item1;
            int[] nAR = new int[] { ARord, lsAROrder };
            // set filtered signal names in this window
            int j = -1;
            // Null flags are rejected before counting. The checked sum throws OverflowException on
            // overflow, and it equals the number of signals in use only when every flag is 0 or 1.
            if (nColFlags == null) throw new ArgumentNullException("array");
            int k = 0;
            for (int i = 0; i < nColFlags.Length; i++) k = checked(k + nColFlags[i]);
            int[] flagPositions = new int[k];
            k = 0;
            // Collects, in ascending order, the column indices whose flag is exactly 1; for
            // example flags [1,0,1] give positions [0,2].
            for (int i = 0; i < nColFlags.Length; i++)
            {
                if (nColFlags[i] == 1)
                {
                    j = j + 1;
                    flagPositions[j] = i;
                }
            }
            string[] dataNamesInWin = new string[flagPositions.Length];
            j = 0;
            for (int i = 0; i < flagPositions.Length; i++)
            {
                // Names are looked up by position in DerivedSignalNamesForModeEstimation, so
                // nColFlags must line up index for index with that list.
                dataNamesInWin[i] = param.DerivedSignalNamesForModeEstimation[flagPositions[i]];
            }
            // extracting data and data length
            int nRowsNeeded = nRowEnd - nRowStart + 1;
            // dataIn starts as an Naic-by-signal-count zero matrix, and the same instance is
            // passed to EstimateYuleWalker and later to FunEstModeEnergy.
            double[,] dataIn = new double[Naic, flagPositions.Length];
            // mean bad data fraction
            double badDataSum = 0.0;
            // Slot 9 gets the mean of pInv over the signals in use. FunEstModes only calls this
            // method when at least one flag is set, so the divisor is non-zero on that path.
            k = 9;
            double[] windowRow = estModes[kWin];
            int nind;
            for (int i = 0; i < flagPositions.Length; i++)
            {
                nind = flagPositions[i];
                badDataSum = badDataSum + pInv[nind];
            }
            windowRow[k] = badDataSum / flagPositions.Length;
            // max CoV
            j = 10;
            // For each row from nRowStart to nRowEnd, the square roots of bg are summed across the
            // signals in use. The largest row sum divided by the signal count goes to slot 10; for
            // example, bg values of 4 and 9 on the peak row give (2+3)/2 = 2.5.
            double[] sqrtPowerSum = new double[nRowsNeeded];
            k = j;
            double[] bgNow;
            for (int i = 0; i < flagPositions.Length; i++)
            {
                // The i-th signal in use, by its name in this window.
                bgNow = mmData.measures[dataNamesInWin[i]].bg;
                for (int n = nRowStart; n <= nRowEnd; n++)
                    sqrtPowerSum[n - nRowStart] = sqrtPowerSum[n - nRowStart] + Math.Sqrt(bgNow[n]);
            }
            // A zero-length row range (nRowEnd one below nRowStart) throws here instead of reading
            // a peak from an empty array.
            if (sqrtPowerSum.Length == 0) throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
            double peak = sqrtPowerSum[0];
            double value;
            for (int i = 1; i < sqrtPowerSum.Length; i++)
            {
                value = sqrtPowerSum[i];
                if (value > peak) peak = value;
            }
            windowRow[k] = peak / flagPositions.Length;
            // Yule-Walker Methods
            double[][] polesRe = nAR.Select(len => new double[len]).ToArray();
            double[][] polesIm = nAR.Select(len => new double[len]).ToArray();
            // multivariate
            Stopwatch myWatch = System.Diagnostics.Stopwatch.StartNew();
            (double[] rootsRe, double[] rootsIm, bool ywa1Flag) = YW_Funcs.EstimateYuleWalker(dataIn, mmData, nRowStart, nRowEnd, dataNamesInWin, nAR[0], MAord, Naic, kWin,
                stopWatches);
            myWatch.Stop();
            // Yule-Walker time goes to row 4, and the slot-1 block to row 12, of this window's
            // column in stopWatches.
            stopWatches[4, kWin] = myWatch.Elapsed.TotalMilliseconds;
            bool[] flagYW = new bool[2];
            flagYW[0] = ywa1Flag;
            if (ywa1Flag)
            {
                for (int i = 0; i < rootsRe.Length; i++)
                    polesRe[0][i] = rootsRe[i];
                for (int i = 0; i < rootsIm.Length; i++)
                    polesIm[0][i] = rootsIm[i];
            }
            myWatch.Restart();
            // Slot 1 is marked as not estimated, so the loop below writes status 8 into column 7.
            flagYW[1] = false;
            myWatch.Stop();
            stopWatches[12, kWin] = myWatch.Elapsed.TotalMilliseconds;
            // compute mode
            Stopwatch watchesm = new Stopwatch();
            watchesm.Start();
            var modesInWindow = FSharpList<ModeInRange>.Empty;
            // Slot i writes to columns i*4 through i*4+3, so slot 1 uses 4–7. Status 0 means a
            // mode was kept, 16 means selection found no mode, and 8 covers a failed energy step,
            // any other failed selection and a slot that was not run.
            for (int i = 0; i < 2; i++)
                if (flagYW[i])
                {
                    // Mode energy comes from this slot's poles and dataIn, and its bool result
                    // decides whether selection runs.
                    var res1 = ModeEnergyFuncs.FunEstModeEnergy(polesRe[i], polesIm[i], dataIn);
                    bool resok = res1.Item2;
                    double[] modeEnergy = res1.Item1;
                    if (resok)
                    {
                        var res2 = ResultSelectionFuncs.FunSelectMode(polesRe[i], polesIm[i], modeEnergy, mmData.rate, param);
                        var stmodesAll = res2.Item2;
                        double freq = res2.Item1.Item1;
                        double chi2 = res2.Item1.Item3;
                        double damping = res2.Item1.Item2;
                        bool nomodesFlag = res2.Item1.Item4;
                        // The list is replaced rather than appended, so the returned modes come
                        // from the last slot whose energy step succeeded.
                        modesInWindow = stmodesAll;
                        // A chi2 of -1 or below counts as no selected mode. Then only the status
                        // column is written, and the other three columns keep their zero default.
                        if (chi2 > -1)
                        {
                            estModes[kWin][i * 4 + 0] = freq;
                            estModes[kWin][i * 4 + 1] = damping;
                            estModes[kWin][i * 4 + 2] = chi2;
                            estModes[kWin][i * 4 + 3] = 0;
                        }
                        else
                        {
                            if (nomodesFlag)
                            {
                                estModes[kWin][i * 4 + 3] = 16;
                            }
                            else
                            {
                                estModes[kWin][i * 4 + 3] = 8;
                            }
                        }
                    }
                    else
                    {
                        estModes[kWin][i * 4 + 3] = 8;
                    }
                }
                else
                {
                    estModes[kWin][i * 4 + 3] = 8;
                }
            watchesm.Stop();
            // Time for mode energy and selection goes to row 5.
            stopWatches[5, kWin] = watchesm.Elapsed.TotalMilliseconds;
            // Every returned mode is stamped with this window's index, keeping frequency, damping and
            // energy unchanged.
            return ListModule.Map(FSharpFunc<ModeInRange, ModeInRange>.FromConverter(m => new ModeInRange(m.Freq, m.Damp, m.ModeE, kWin)), modesInWindow);
        }

        /// <summary>
        /// Computes a mode table full of possible modes (estMode) and a list of detected modes (allMode).
        /// </summary>
        static public Tuple<double[][], FSharpList<ModeInRange>> FunEstModes(ModeData mmData, ModeMeterParamDefinition param, double[,] stopWatches)
        {

            // build estMode array
            double[][] estModes = Enumerable.Range(0, param.WindowParameters.Count).Select(win => new double[11]).ToArray();
            int lastWindow = param.WindowParameters.Count - 1;
            // loop window
            var stmodes = FSharpList<ModeInRange>.Empty;
            // get nPoints
            int nPoints = mmData.measures[mmData.namesNeeded[0]].az.Length - 1; // matlab: points - 1
                                                                             // get nSamplesMax
            int[] dataLengthFlag = new int[param.DerivedSignalNamesForModeEstimation.Count];
            int[] checkDataLengthFlag = new int[param.DerivedSignalNamesForModeEstimation.Count];
            // meanOfAllData starts at 100 per signal, the same value a rejected signal gets below.
            // This array and dataLengthFlag are reused across windows and every entry is rewritten
            // for each flagged window.
            double[] meanOfAllData = Array.ConvertAll<int, double>(Enumerable.Repeat(100, param.DerivedSignalNamesForModeEstimation.Count).ToArray(), x => x);
            int j;
            for (int kWin = 0; kWin <= lastWindow; kWin++)
            {
                // A window whose flag is false gets window status 4 and no estimation.
                if (mmData.icWinFlags[kWin])
                {
                    // parameters
                    int winLengthSample = param.WindowParameters[kWin].WindowSize * 60 * mmData.rate;
                    // nPoints is the last sample index of the first needed signal, so the window
                    // covers indices nSamplesMax to nPoints. For example, 1001 samples with
                    // WindowSize 1 and rate 10 give winLengthSample 600, nPoints 1000, nSamplesMax
                    // 401, and indices 401–1000.
                    int nSamplesMax = nPoints - winLengthSample + 1;
                    // data reduction & good data detect
                    for (int i = 0; i < param.DerivedSignalNamesForModeEstimation.Count; i++)
                    {
                        var ba = mmData.measures[param.DerivedSignalNamesForModeEstimation[i]].ba;
                        // The tail has nPoints - nSamplesMax + 1 = winLengthSample entries; a
                        // zero-length window leaves it empty, and the check below then throws
                        // ArgumentException.
                        var last = nPoints - nSamplesMax + 1;
                        var arrLength = last < 0 ? 0 : last;
                        var badDataTail = new double[arrLength];
                        for (int pk = 0; pk < arrLength; pk++)
                            badDataTail[pk] = ba[nSamplesMax + pk];
                        if (badDataTail == null) throw new ArgumentNullException("array");
                        if (badDataTail.Length == 0) throw new ArgumentException(LanguagePrimitives.ErrorStrings.InputArrayEmptyString, "array");
                        double badDataTotal = 0.0;
                        for (j = 0; j < badDataTail.Length; j++) badDataTotal = badDataTotal + badDataTail[j];
                        double badDataMean = badDataTotal / badDataTail.Length;
                        // find Coefficient of Variation (CoV)
                        var az = mmData.measures[param.DerivedSignalNamesForModeEstimation[i]].az;
                        last = nPoints - nSamplesMax + 1;
                        var signalTailLength = last < 0 ? 0 : last;
                        var signalTail = new double[signalTailLength];
                        for (int pk = 0; pk < signalTailLength; pk++)
                            signalTail[pk] = az[nSamplesMax + pk];
                        double signalStdDev = Math.Sqrt(GeneralFuncs.FunArrayVariance(signalTail));
                        // A signal is usable only if its tail standard deviation exceeds 1e-8 and
                        // its mean ba over the tail is below BadDataThresholdHi. A rejected signal
                        // gets flag 0 and mean 100.
                        dataLengthFlag[i] = signalStdDev > 0.00000001 && badDataMean < param.BadDataThresholdHi ? 1 : 0;
                        meanOfAllData[i] = signalStdDev > 0.00000001 && badDataMean < param.BadDataThresholdHi ? badDataMean : 100.0;

                    }
                    if (dataLengthFlag == null) throw new ArgumentNullException("array");
                    j = 0;
                    for (int i = 0; i < dataLengthFlag.Length; i++) j = checked(j + dataLengthFlag[i]);
                    // If no signal is usable, the window gets status 2 and no estimation.
                    if (j >= 1)
                    {
                        // Large CoV Signal Drop & Final signal check
                        // check
                        for (int i = 0; i < dataLengthFlag.Length; i++) checkDataLengthFlag[i] = 0;
                        // check
                        if (dataLengthFlag == null) throw new ArgumentNullException("array");
                        j = 0;
                        for (int i = 0; i < dataLengthFlag.Length; i++) j = checked(j + dataLengthFlag[i]);
                        // The low-threshold screen runs only when more than one signal passed, and
                        // it replaces the flags only if more than one signal survives it. For
                        // example, flags [1,1,1] with means [0.01,0.2,0.02] and BadDataThresholdLo
                        // 0.05 become [1,0,1], while a single survivor would keep all three in
                        // use.
                        if (j > 1)
                        {
                            for (int i = 0; i < dataLengthFlag.Length; i++)
                                if (dataLengthFlag[i] == 1 && meanOfAllData[i] <= param.BadDataThresholdLo)
                                {
                                    checkDataLengthFlag[i] = 1;
                                }
                        }
                        // check
                        if (checkDataLengthFlag == null) throw new ArgumentNullException("array");
                        j = 0;
                        for (int i = 0; i < checkDataLengthFlag.Length; i++) j = checked(j + checkDataLengthFlag[i]);
                        if (j > 1)
                        {
                            for (int i = 0; i < dataLengthFlag.Length; i++)
                                dataLengthFlag[i] = checkDataLengthFlag[i];
                        }
                        // estimate modes in this window
                        stmodes = Operators.op_Append(stmodes, FunEstModeInPlace(estModes, kWin, mmData, param, nSamplesMax, nPoints, dataLengthFlag, meanOfAllData, stopWatches));
                    }
                    else
                    {
                        estModes[kWin][8] = 2;
                    }
                }
                else
                {
                    estModes[kWin][8] = 4;
                }
            }
            // Modes are appended one window after another, so the returned list follows window
            // order.
            return new Tuple<double[][], FSharpList<ModeInRange>>(estModes, stmodes);
        }

        /// <summary>
        /// Estimates modes and mode shape from the given window.
        /// </summary>
        public static FSharpList<ModeInRange> FunEstimateModeAndShapeInPlace(IMASLogable logger, ModeData mmData, ModeMeterParamDefinition param, DFTwindowParams dftWindowParams,
            ModeEstimationResult modeOut, double[,] stopWatches)
        {
            // check NORMAL flags for all windows; early abort when no normal flags found
            bool normalIcWin = false;
            bool[] winFlags = mmData.icWinFlags;
            int k = 0;
            // ORs every window flag together; once a true flag is seen, normalIcWin stays true.
            while (k < winFlags.Length)
            {
                bool b = winFlags[k];
                bool y;
                if (normalIcWin) y = true; else y = b;
                normalIcWin = y;
                k = k + 1;
            }
            Stopwatch Watchest = Stopwatch.StartNew();
            Tuple<double[][], FSharpList<ModeInRange>> res;
            // With no flagged window, an empty table and an empty list are used instead of calling
            // FunEstModes; either way the elapsed time goes to stopWatches[1,0].
            if (normalIcWin) res = FunEstModes(mmData, param, stopWatches);
            else res = new Tuple<double[][], FSharpList<ModeInRange>>(new double[0][], FSharpList<ModeInRange>.Empty);
            var stmodes = res.Item2;
            var estModes = res.Item1;
            Watchest.Stop();
            stopWatches[1, 0] = Watchest.Elapsed.TotalMilliseconds;
            // A non-empty table goes on to selection and shape. If no window was flagged, modeOut
            // and every shape entry are reset with flag 4. If windows were flagged but the table
            // came back empty, modeOut is left unchanged.
            if (!ArrayModule.IsEmpty(estModes))
            {
                RunSelectionAndShape(logger, mmData, param, dftWindowParams, modeOut, stopWatches, Watchest, estModes);
            }
            else if (!normalIcWin)
            {
                modeOut.fla = 4;
                modeOut.f = 0.0;
                modeOut.d = 0.0;
                modeOut.e = 0.0;
                modeOut.r = 0.0;
                modeOut.a = "";
                modeOut.w = 0;
                modeOut.iv = 0.0;
                // Every name in DerivedSignalNamesForShape must already be a key in modeOut.x.
                List<String>.Enumerator enumerator = param.ShapeParameters.DerivedSignalNamesForShape.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        string sname = enumerator.Current;
                        modeOut.x[sname].modeShapeFlag = modeOut.fla;
                        modeOut.x[sname].modeShapeMag = 0.0;
                        modeOut.x[sname].modeShapePhase = 0.0;
                        modeOut.x[sname].modeShapeInvalidDataPercent = 0.0;
                    }
                }
                finally
                {
                    enumerator.Dispose();
                }
            }
            return stmodes;
        }

        /// <summary>
        /// Restarts the caller's stopwatch to time result selection into stopWatches[2,0] and the
        /// shape step into stopWatches[3,0].
        /// </summary>
        internal static void RunSelectionAndShape(IMASLogable logger, ModeData mmData, ModeMeterParamDefinition param,
            DFTwindowParams dftWindowParams, ModeEstimationResult modeOut, double[,] stopWatches, Stopwatch stopW, double[][] estModes)
        {
            stopW.Restart();
            // FunResultSelectInPlace fills modeOut and returns the window index used for the
            // shape. modeOut.fla is read right after it, so this call must come first.
            int selectedWindow = ResultSelectionFuncs.FunResultSelectInPlace(modeOut, estModes, param);
            stopW.Stop();
            stopWatches[2, 0] = stopW.Elapsed.TotalMilliseconds;
            stopW.Restart();
            // Shapes are computed only when selection set flag 0 and at least one shape signal
            // exists; with flag 0 and no shape signals, nothing is written. Otherwise each shape
            // entry copies the nonzero flag and gets zero magnitude, phase and invalid-data
            // percentage.
            if (modeOut.fla == 0)
            {
                var nshapes = param.ShapeParameters.DerivedSignalNamesForShape.Count;
                if (nshapes > 0)
                {
                    ModeShapeFuncs.FunModeShapeInPlace(logger, modeOut, mmData, param, selectedWindow, dftWindowParams);
                }
            }
            else
            {
                List<String>.Enumerator enumerator = param.ShapeParameters.DerivedSignalNamesForShape.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        string sname = enumerator.Current;
                        modeOut.x[sname].modeShapeFlag = modeOut.fla;
                        modeOut.x[sname].modeShapeMag = 0.0;
                        modeOut.x[sname].modeShapePhase = 0.0;
                        modeOut.x[sname].modeShapeInvalidDataPercent = 0.0;
                    }
                }
                finally
                {
                    enumerator.Dispose();
                }
            }
            stopW.Stop();
            stopWatches[3, 0] = stopW.Elapsed.TotalMilliseconds;
        }
    }
}
