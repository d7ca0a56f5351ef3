/*
 * Wraps mode estimation for a set of derived signals as an Analytic. The constructor gathers the
 * signal names, picks a processing rate, and builds the filter, DFT-window and mode-data state
 * once. Each Load call pushes new signal data into that shared mode-data buffer in place.
 * ComputeResult then runs estimation over the buffer and returns a ModeEstimationResult stamped
 * with the last loaded time. MatlabModeMeter drives the same routines from raw arrays, times the
 * load and estimation steps, and hands estimation a logger that discards entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NoOpLogging;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.ModeMeter {
  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class ModeMeter : Analytic {
    public ModeMeter(AnalyticParamDefinition adef, Dictionary<string, DerivedSignal> derivedsigdict)
      : base(adef, 1) {
      paramMM = (ModeMeterParamDefinition)adef;
      // Mode-estimation signals come first, and shape signals are added only if not already
      // present. So names[0] is the first mode-estimation signal, and no name appears twice.
      var names = new List<string>(paramMM.DerivedSignalNamesForModeEstimation);
      foreach (string sname in paramMM.ShapeParameters.DerivedSignalNamesForShape) {
        if (!names.Contains(sname)) names.Add(sname);
      }
      var nativeRates = new Dictionary<string, int>();
      foreach (string name in names) nativeRates[name] = derivedsigdict[name].NativeRate;
      // the base rate of the inputs: 30 for 120/60/30, 25 for 100/50/25, 10 for 10; a slow meter
      // runs at 5 sps
      int nativeRate = nativeRates[names[0]];
      // A native rate of 60 gives 60 % 25 = 10, so the base is 30; 50 gives 0, so the base is 25.
      // Any rate that is neither 10 nor a multiple of 25 falls to 30.
      int baseRate = nativeRate == 10 ? 10 : (nativeRate % 25 == 0 ? 25 : 30);
      // A high-frequency bound of 1 or less selects the slow rate, whatever the input rate is.
      int rate = paramMM.HiFrequencyBound <= 1 ? 5 : baseRate;
      filtParams = LoadMMdataFuncs.FunMakeFiltParams(rate, paramMM);
      dftWindowParams = ModeShapeFuncs.FunMakeDFTwindowParams(rate);
      mmData = LoadMMdataFuncs.FunMakeModeData(names.ToArray(), nativeRates, filtParams, paramMM);
      // Timing grid with 20 rows and one column per window parameter, handed to every estimation
      // call.
      stopWatchesGet = new double[20, paramMM.WindowParameters.Count];
    }

    protected override void Load(DateTime timeIn, IReadOnlyDictionary<string, DerivedSignal> derivedsigdict) {
      // The time is kept so that ComputeResult stamps its result with the time of the latest load.
      time = timeIn;
      LoadMMdataFuncs.FunLoadInPlace(mmData, DerivedSignalIn.MakeForEngine(derivedsigdict), filtParams, paramMM);
    }

    protected override void Load(DateTime timeIn,
                              IReadOnlyDictionary<string, DerivedSignal> derivedsigdict, Dictionary<string, Result> results) {
    }

    public override void ResetAnalytic() {
      // Both reset methods clear the same mode-data buffer through the same routine.
      LoadMMdataFuncs.FunResetInPlace(mmData, paramMM);
    }

    public override void ResetBuffers() {
      LoadMMdataFuncs.FunResetInPlace(mmData, paramMM);
    }

    protected override Result ComputeResult() {
      var thisResult = new ModeEstimationResult(paramMM, time);
      var mirList = EstModeAndMshapeFuncs.FunEstimateModeAndShapeInPlace(_logger, mmData,
                                                                         paramMM, dftWindowParams, thisResult, stopWatchesGet);
      thisResult.mir = mirList;
      return thisResult;
    }

    internal DateTime time;
    internal ModeMeterParamDefinition paramMM;
    internal FiltParams filtParams;
    internal DFTwindowParams dftWindowParams;
    internal ModeData mmData;
    internal double[,] stopWatchesGet;
    internal double stopWatchesLoad;
  }


  [Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  internal class MatlabModeMeter {
    internal void Load(double timeIn,
                       string[] namesIn, double[][] dataIn, bool[][] flagsIn, int[] sRateIn) {
      // timeIn counts days since DateTime's zero point: 1.5 becomes 1.5 × TicksPerDay ticks, one
      // and a half days in.
      time = new DateTime((long)(timeIn * TimeSpan.TicksPerDay));
      var derivedDataIn = DerivedSignalIn.MakeForMatlab(namesIn, dataIn, flagsIn, sRateIn);
      var timeL = Stopwatch.StartNew();
      LoadMMdataFuncs.FunLoadInPlace(mmData, derivedDataIn, filtParams, paramMM);
      timeL.Stop();
      stopWatchesLoad = timeL.Elapsed.TotalMilliseconds;
    }

    internal void Reset() {
      LoadMMdataFuncs.FunResetInPlace(mmData, paramMM);
    }

    internal ModeEstimationResult GetResult() {
      var val = new ModeEstimationResult(paramMM, time);
      var timeL = Stopwatch.StartNew();
      var mirList = EstModeAndMshapeFuncs.FunEstimateModeAndShapeInPlace(new LoggerHost.NullLogger(), mmData,
                                                                         paramMM, dftWindowParams, val, stopWatchesGet);
      val.mir = mirList;
      timeL.Stop();
      // Cell [0,0] is overwritten with the wall time of the whole estimation call, after the
      // routine itself was given this array.
      stopWatchesGet[0, 0] = timeL.Elapsed.TotalMilliseconds;
      return val;
    }

    internal double[,] GetStopWatches() {
      return stopWatchesGet;
    }

    internal double LoadStopWatches() {
      return stopWatchesLoad;
    }

    internal DateTime time;
    internal ModeMeterParamDefinition paramMM;
    internal FiltParams filtParams;
    internal DFTwindowParams dftWindowParams;
    internal ModeData mmData;
    internal double[,] stopWatchesGet;
    internal double stopWatchesLoad;
  }
}
