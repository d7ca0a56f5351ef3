/*
 * Provides the base for analytics that load derived signals and produce cached results.
 * Analytic.LoadInputs runs BeforeLoad, Load, stamps TimeLastLoaded, then runs AfterLoad. GetResult
 * calls ComputeResult only when the cached result is not within half a second of that load time.
 * DerivedSignal collects the formula's input names and sizes its buffers to the lowest matching
 * sample rate. Result carries an analytic name, a timestamp and combinable ResultFlags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavik.MAS.Configuration;
using Common.Logging;

namespace Telsavik.MAS
{
    public abstract class Analytic : IMASLoggerInjector
    {
        [Obsolete("Use _logger instead.")]
        private ILog _log = LogManager.GetLogger("MasEngine");
        /// <summary>
        /// Null until InjectLogger runs; InjectLogger logs at once, so injecting null throws a
        /// NullReferenceException.
        /// </summary>
        protected IMASLogable _logger;
        /// <summary>
        /// Cached result, null until GetResult first computes one.
        /// </summary>
        protected Result _result;

        public Analytic(AnalyticParamDefinition adef, int minreportrate)
        {
            AnalyticName = adef.Name;
            ParamDefinition = adef;
            MinReportingRate = minreportrate;
            // Zero ticks marks the analytic as never loaded.
            TimeLastLoaded = new DateTime(0);
        }

        public string AnalyticName { get; private set; }
        public int MinReportingRate { get; private set; }
        public AnalyticParamDefinition ParamDefinition { get; private set; }
        public DateTime TimeLastLoaded { get; private set; }
        
        public void InjectLogger(IMASLogable logger)
        {
            _logger = logger;
            _logger.Log("Injected logger into " + AnalyticName);
        }

        public bool IsResultCurrent(DateTime t)
        {
            if (_result == null)
                return false;
            // Example: stamp 12:00:00.0 and t 12:00:00.3 gives 0.3, which is current; t earlier
            // than the stamp gives a negative difference and also counts as current.
            return (t.Subtract(_result.TimeStamp).TotalSeconds < 0.5F);
        }

        [Obsolete("Use LoadInputs(time, dsigs) instead.")]
        public bool LoadInputs(DateTime currentTime, IReadOnlyDictionary<string, DerivedSignal> derivedsigs, Dictionary<string, Analytic> analytics)
        {
            Dictionary<string, Result> targetResults = new Dictionary<string, Result>();
            // Every target must have a current result; the first one that does not returns false
            // before any hook runs, and a name missing from analytics throws KeyNotFoundException.
            foreach (string s in ParamDefinition.TargetAnalyticNames)
            {
                if (analytics[s].IsResultCurrent(currentTime))
                    targetResults.Add(s, analytics[s].GetResult());
                else
                    return false;
            }
            BeforeLoad();
            Load(currentTime, derivedsigs, targetResults);
            // Set after Load so that GetResult measures freshness against this load's time.
            TimeLastLoaded = currentTime;
            AfterLoad();
            return true;
        }

        public bool LoadInputs(DateTime currentTime, IReadOnlyDictionary<string, DerivedSignal> derivedsigs)
        {
            BeforeLoad();
            Load(currentTime, derivedsigs);
            TimeLastLoaded = currentTime;
            AfterLoad();
            // Always returns true; nothing here can report failure.
            return true;
        }

        public Result GetResult()
        {
            // The cached result is reused while its TimeStamp lies less than 0.5 s before
            // TimeLastLoaded; otherwise ComputeResult runs and replaces it.
            if (!IsResultCurrent(TimeLastLoaded))
                _result = ComputeResult();
            return _result;
        }

        public abstract void ResetAnalytic();
        public abstract void ResetBuffers();

        #region Methods for Derived Classes
        protected virtual void BeforeLoad() { }
        protected virtual void AfterLoad() { }

        [Obsolete("Use Load(time, dsigs) instead. The standalone inverse time alarm is the only analytic using this method.")]
        protected virtual void Load(DateTime currentTime, IReadOnlyDictionary<string, DerivedSignal> derivedsigs, Dictionary<string, Result> results)
        {
            // A null results falls back to the two-argument Load; any non-null dictionary throws
            // unless a derived class overrides this method.
            if (results == null)
                Load(currentTime, derivedsigs);
            else
                throw new NotImplementedException();
        }
        protected abstract void Load(DateTime currentTime, IReadOnlyDictionary<string, DerivedSignal> derivedsigs);
        protected abstract Result ComputeResult();
        #endregion
    }

    public class DerivedSignal
    {
        #region Lifecycle
        public DerivedSignal(DerivedSignalDefinition sigdef, IEnumerable<InputSignalDefinition> insigdefs)
        {
            this.Name = sigdef.Name;

            // INVARIANT: insigdefs is a sequence of input signal definitions ignoring any duplicates

            // this loop is going to create a list of input signal definitions, and find the minimum sample rate
            List<string> inputnames = new List<string>();
            // Starting at 120 caps NativeRate at 120; if no formula name matches an input
            // definition, NativeRate stays 120.
            int minrate = 120;
            // Each entry names up to two signals; names absent from insigdefs are skipped, and a
            // name used in several entries is added to inputnames each time.
            foreach (Tuple<string, string, double> entry in sigdef.Formula) // For each signal product
            {
                // If there is a first signal in the product (Item1)
                InputSignalDefinition firstsig = insigdefs.FirstOrDefault(isd => isd.Name == entry.Item1);
                if (firstsig != null)
                {
                    // Add it to the list of signal names
                    inputnames.Add(entry.Item1);
                    // check its sample rate
                    minrate = (firstsig.SampleRate < minrate) ? firstsig.SampleRate : minrate;
                }

                // if there is a second signal in the product
                InputSignalDefinition secondsig = insigdefs.FirstOrDefault(isd => isd.Name == entry.Item2);
                if (secondsig != null)
                {
                    // Add it to the list of signal names
                    inputnames.Add(entry.Item2);
                    // check its sample rate
                    minrate = (secondsig.SampleRate < minrate) ? secondsig.SampleRate : minrate;
                }
            }

            // save off the list created above
            this.InputSignalNames = inputnames;
            // and the minimum sample rate
            this.NativeRate = minrate;

            // instantiate the vectors with all the signals at the minimum sample rate.
            this.Data = new double[NativeRate];
            // Both buffers hold NativeRate samples, so their length follows the slowest input.
            this.IsBadData = new bool[NativeRate];
            // Every sample starts marked bad until real data replaces it.
            for (int i = 0; i < NativeRate; ++i) this.IsBadData[i] = true;
            this.ICs = Tuple.Create(0.0, true);
            this.AngleDerivativeIC = 0.0;
        }
        #endregion

        public string Name { get; private set; }
        public int NativeRate { get; set; }
        public DateTime TimeStamp { get; set; }
        public double[] Data { get; set; }
        public bool[] IsBadData { get; set; }
        public bool IsUsedByAnyAnalytic { get; set; }
        public List<string> InputSignalNames { get; set; }
        public Tuple<Double, bool> ICs { get; set; }
        public double AngleDerivativeIC { get; set; }
    }

    public abstract class Result
    {
        public Result(string name, System.DateTime time)
        {
            AnalyticName = name;
            TimeStamp = time;
            // Derived results raise flags through the protected setter.
            ValidityFlags = ResultFlags.None;
        }

        public string AnalyticName { get; private set; }
        public System.DateTime TimeStamp { get; private set; }
        public ResultFlags ValidityFlags { get; protected set; }
    }

    public interface IMASInput
    {
        string Name { get; }
        double[] Part1 { get; }
        double[] Part2 { get; }
        bool[] IsInvalidData { get; }
    }

    /// <summary>
    /// Each value is a separate bit, so flags combine; StaleInputs with BufferNotFull gives 5.
    /// </summary>
    [Flags]
    public enum ResultFlags
    {
        None = 0,
        StaleInputs = 1,
        ExcessiveInvalidData = 2,
        BufferNotFull = 4,
        IllConditionedData = 8,
        MaxDampingThresholdExceeded = 16,
        MSCThresholdNotMet = 32,
        NoValidReferenceSignal = 64,
    }
}
