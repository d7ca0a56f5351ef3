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
    public override void Load(DateTime timeIn, IReadOnlyDictionary<string, DerivedSignal> derivedsigdict) {
      time = timeIn;
      LoadMMdataFuncs.FunLoadInPlace(mmData, DerivedSignalIn.MakeForEngine(derivedsigdict), filtParams, paramMM);
    }

    /// <summary>
    /// This overload ignores its arguments, so time and mmData keep their previous state.
    /// </summary>
    public override void Load(DateTime timeIn,
                              IReadOnlyDictionary<string, DerivedSignal> derivedsigdict, Dictionary<string, Result> _arg1) {
    }

    public override void ResetAnalytic() {
      LoadMMdataFuncs.FunResetInPlace(mmData, paramMM);
    }

    /// <summary>
    /// Does the same in-place reset as ResetAnalytic.
    /// </summary>
    public override void ResetBuffers() {
      LoadMMdataFuncs.FunResetInPlace(mmData, paramMM);
    }

    public override Result ComputeResult() {
      // The result is stamped with the time of the last Load, not the time of this call.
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
      // timeIn is a day count, so 1.5 becomes 1 day 12 hours after DateTime.MinValue; the cast
      // truncates any fraction of a tick.
      time = new DateTime((long)(timeIn * TimeSpan.TicksPerDay));
      var derivedDataIn = DerivedSignalIn.MakeForMatlab(namesIn, dataIn, flagsIn, sRateIn);
      var timeL = Stopwatch.StartNew();
      LoadMMdataFuncs.FunLoadInPlace(mmData, derivedDataIn, filtParams, paramMM);
      timeL.Stop();
      // Only the in-place load is timed; building the signal input above is excluded.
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
      // Overwrites cell [0,0] after the estimate has run with this array, so the whole-call time
      // replaces anything the estimate wrote there.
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
