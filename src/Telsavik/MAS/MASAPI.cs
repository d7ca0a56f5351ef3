using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Reflection;

using Common.Logging;

using Telsavik.MAS.Configuration;
using Telsavik.MAS.Engine;
using Telsavik.MAS.OscillationDetector;
using Telsavik.MAS.ModeMeter;
using Telsavik.MAS.EnergyFlowMeter;
using Telsavik.MAS.OscillationSourceLocation;
using Telsavik.MAS.InverseTimeAlarm;

namespace Telsavik.MAS
{
    /// <summary>
    /// MATLAB transportable interface for MAS engine. This type attempts to work around
    /// the restrictions imposed by Telsavik.MAS.Engine so that it can be called from MATLAB.
    /// Consequently, it loses some of the flexibility and expressiveness of Telsavik.MAS.Engine.
    /// </summary>
    public sealed class MASAPI
    {
        /// <summary>
        /// Architecture configuration type for Norberix test instance.
        /// </summary>
        public enum NorberixODInputType { MW, MVAR, Vmag, F };

        /// <summary>
        /// Creates a MASAPI instance for an instance modeled after the Norberix requirements.
        /// </summary>
        /// <param name="odtype">The input type that should be fed to each Oscillation Detector
        /// configured in the client architecture.</param>
        /// <param name="rate">The rate in Hz which the input signals will be sampled at.</param>
        /// <param name="isLLVoltage">Whether the voltages are line-to-line or line-to-neutral.</param>
        /// <returns>MASAPI instance.</returns>
        public static MASAPI MakeNorberixAPI(NorberixODInputType odtype, int rate, bool isLLVoltage)
        {
            NorberixConfiguration entcfg = new NorberixConfiguration(odtype, rate, isLLVoltage);
            return new MASAPI(entcfg);
        }
        
        /// <summary>
        /// Constructs a MASAPI instance around a configuration object.
        /// </summary>
        /// <param name="cfg">The MAS configuration object.</param>
        public MASAPI(IMASConfiguration cfg)
        {
            _eng = new MASEngine(cfg);
            // A rate of -1 means "not reporting" until a Set*Callback call provides a positive
            // rate.
            MMReportRate = -1;
            ODReportRate = -1;
            EFReportRate = -1;
            OSLReportRate = -1;
            ITAReportRate = -1;
            // The presence of an alarm analytic is decided once, here. Definitions added later do
            // not enable ITA reporting.
            foreach (KeyValuePair<string, AnalyticParamDefinition> kvp in _eng.AnalyticParamDefinitions)
            {
                if (kvp.Value is InverseTimeAlarmParamDefinition)
                {
                    _isAlarmAnalyticPresent = true;
                    break;
                }
            }

            // Derived signals are collected only when the calling assembly's name is exactly
            // "MAS.TestPlan.Tests". Any other caller gets an empty DerivedSignals.
            string nameOfCallersAssembly = Assembly.GetCallingAssembly().GetName().Name;
            _isRetrieveDerivedSigs = nameOfCallersAssembly == "MAS.TestPlan.Tests";
            if (_isRetrieveDerivedSigs)
            {
                foreach (KeyValuePair<string, DerivedSignalDefinition> sig in this._eng.DerivedSignalDefinitions)
                {
                    _derivedsignals.Add(sig.Key, new List<Tuple<double[], bool[]>>());
                }
            }
        }

        private MASAPI()
        {
        }

        private ILog _log = LogManager.GetLogger("MASAPI");
        #region MAS API internal data structures
        private bool _isRetrieveDerivedSigs;

        [Obsolete("InverseTimeAlarm has been replaced with EmbeddedAlarm.")]
        private bool _isAlarmAnalyticPresent;
        MASEngine _eng;
        IMMReportable _mmCallback;
        IODReportable _odCallback;
        IEFReportable _efCallback;
        IOSLReportable _oslCallback;
        IITAReportable _itaCallback;
        Dictionary<string, InverseTimeAlarmResult> _itaResultStorage = new Dictionary<string, InverseTimeAlarmResult>();
        Dictionary<string, List<Tuple<double[], bool[]>>> _derivedsignals = new Dictionary<string, List<Tuple<double[], bool[]>>>();
        #endregion

        #region Public Interface
        /// <summary>
        /// The rate that Mode Meter results are being reported.
        /// </summary>
        public int MMReportRate { get; private set; }

        /// <summary>
        /// The rate that Oscillation Detector results are being reported.
        /// </summary>
        public int ODReportRate { get; private set; }

        /// <summary>
        /// The rate that the Energy Flow results are being reported.
        /// </summary>
        public int EFReportRate { get; private set; }

        /// <summary>
        /// The rate that Oscillation Source Location results are being reported.
        /// </summary>
        public int OSLReportRate { get; private set; }

        /// <summary>
        /// The rate that Inverse Time Alarm results are being reported.
        /// </summary>
        public int ITAReportRate { get; private set; }

        /// <summary>
        /// The simulation time of the last sample processed by MAS.
        /// </summary>
        public DateTime CurrentTime
        {
            get
            {
                return _eng.CurrentTime;
            }
        }

        /// <summary>
        /// The input signal definition table.
        /// </summary>
        public Dictionary<string, InputSignalDefinition> InputSignalDefinitions
        {
            get
            {
                return _eng.InputSignalDefinitions;
            }
        }

        /// <summary>
        /// The derived signal definition table.
        /// </summary>
        public Dictionary<string, DerivedSignalDefinition> DerivedSignalDefinitions
        {
            get
            {
                return _eng.DerivedSignalDefinitions;
            }
        }

        /// <summary>
        /// The analytic definition table.
        /// </summary>
        public Dictionary<string, AnalyticParamDefinition> AnalyticParamDefinitions
        {
            get
            {
                return _eng.AnalyticParamDefinitions;
            }
        }

        /// <summary>
        /// The derived signals collected while processing input blocks.
        /// </summary>
        public Dictionary<string, List<Tuple<double[], bool[]>>> DerivedSignals
        {
            get
            {
                return _derivedsignals;
            }
            private set
            {
            }
        }

        /// <summary>
        /// Runs an input data block through the MAS engine.
        /// </summary>
        /// <param name="dt">The timestamp of the first input sample in insig.Part1 in simulation time.</param>
        /// <param name="insigs">The enumeration of input data streams.</param>
        public void LoadSignals(DateTime dt, IEnumerable<InputSignal> insigs)
        {

            // Input blocks must start on a whole second, because LoadSignals slices them into
            // one-second pieces by whole-second offsets.
            if (dt.Millisecond != 0)
            {
                _log.Error(m => m("Millisecond field of timestamp for input block must be zero. Block at {0} was ignored.", dt.ToLongTimeString()));
                return;
            }

            if (insigs == null)
            {
                _log.Error(m => m("Input signal enumeration was null. Block at {0} was ignored.", dt.ToLongTimeString()));
                return;
            }

            // determine the gap
            int gap = ComputeGapOrOverlap(dt);
            // An empty enumeration counts as one second. With a gap of 0 it is still passed to the
            // engine, so time advances.
            int numsecs = insigs.Count() > 0 ? GetNumSecondsInBlock(insigs) : 1;

            // GetNumSecondsInBlock returns -1 when the first signal is unknown or has no samples.
            // A block shorter than one sample rate gives 0. Both cases are rejected here.
            if (numsecs < 1)
            {
                _log.Error(m => m("Input data block contained less than one second of data. Block at {0} was ignored.", dt.ToLongTimeString()));
                return;
            }
            else if (numsecs == 1 && gap == 0)
            {
                LoadEngineAndReport(dt, insigs);
                return;
            }
            else if (numsecs == 1 && gap < 0)
            {
                _log.Warn(m => m("There was a {0} second overlap in the input data block. The block at {1} was ignored.", (-gap), dt.ToLongTimeString()));
                return;
            }
            else if (gap < 0 && (gap + numsecs) >= 0 || gap == Int32.MinValue)
            {
                _log.Warn(m => m("There was a {0} second overlap in the input data block. The block at {1} was ignored.", (-gap), dt.ToLongTimeString()));
                return;
            }

            // set up data arrays to hold 1 second blocks
            Dictionary<string, InputSignal> defaultinsigs = new Dictionary<string, InputSignal>();
            foreach (InputSignal sig in insigs)
            {
                defaultinsigs.Add(sig.Name, MakeNaNSignal(sig.Name));
            }

            int idx = 0;
            bool hasfullsecond = true;
            // hasfullsecond becomes false once any signal lacks a full second at the current
            // index, and the loop ends there without loading that partial second; an empty
            // enumeration ends after its one second.
            while (hasfullsecond && idx - gap < numsecs)
            {
                // Subtracting the gap shifts the index. A gap of 2 starts at -2, so two seconds
                // are handed over before real data begins. An overlap of -3 starts at 3, which
                // skips the seconds already loaded.
                int parseidx = idx - gap;
                DateTime inblockdt = dt.AddSeconds(parseidx);
                foreach (InputSignal sig in insigs)
                {
                    hasfullsecond &= MakeOneSecondBlockAtIndex(sig, defaultinsigs[sig.Name], parseidx, inblockdt);
                }
                if (hasfullsecond)
                {
                    LoadEngineAndReport(inblockdt, defaultinsigs.Values);
                    ++idx;
                }
            }
        }

        /// <summary>
        /// Sets the Mode Meter result report callback.
        /// </summary>
        /// <param name="callback">The callback object implementation.</param>
        public void SetMMCallback(int rate, IMMReportable callback)
        {
            MMReportRate = rate;
            _mmCallback = callback;
        }
        
        /// <summary>
        /// Clears the Mode Meter result report callback.
        /// </summary>
        public void ResetMMCallback()
        {
            MMReportRate = -1;
            _mmCallback = null;
        }
        
        /// <summary>
        /// Sets the Oscillation Detector result report callback.
        /// </summary>
        /// <param name="callback">The callback object implementation.</param>
        public void SetODCallback(int rate, IODReportable callback)
        {
            ODReportRate = rate;
            _odCallback = callback;
        }
        
        /// <summary>
        /// Clears the Oscillation Detector result report callback.
        /// </summary>
        public void ResetODCallback()
        {
            ODReportRate = -1;
            _odCallback = null;
        }
        
        /// <summary>
        /// Sets the Energy Flow result report callback.
        /// </summary>
        /// <param name="callback">The callback object implementation.</param>
        public void SetEFCallback(int rate, IEFReportable callback)
        {
            EFReportRate = rate;
            _efCallback = callback;
        }
        
        /// <summary>
        /// Clears the Energy Flow result report callback.
        /// </summary>
        public void ResetEFCallback()
        {
            EFReportRate = -1;
            _efCallback = null;
        }
        
        /// <summary>
        /// Sets the Oscillation Source Location result report callback.
        /// </summary>
        /// <param name="callback">The callback object implementation.</param>
        public void SetOSLCallback(int rate, IOSLReportable callback)
        {
            OSLReportRate = rate;
            _oslCallback = callback;
        }
        
        /// <summary>
        /// Clears the Oscillation Source Location result report callback.
        /// </summary>
        public void ResetOSLCallback()
        {
            OSLReportRate = -1;
            _oslCallback = null;
        }
        
        /// <summary>
        /// Sets the Inverse Time Analog result report callback.
        /// </summary>
        /// <param name="callback">The callback object implementation.</param>
        public void SetITACallback(int rate, IITAReportable callback)
        {
            ITAReportRate = rate;
            _itaCallback = callback;
        }

        /// <summary>
        /// Clears the Inverse Time Analog result report callback.
        /// </summary>
        public void ResetITACallback()
        {
            ITAReportRate = -1;
            _itaCallback = null;
        }
        #endregion

        #region MAS API Implementation (translation of MAS into MATLAB interface)

        private static ModeMeterResult TranslateMMResult(ModeEstimationResult rawresult)
        {
            List<ModeInRange> modes = rawresult.modesInRange.ToList();
            // Each row holds one mode in range. The columns are frequency, damping, mode energy
            // and window index.
            double[,] modeinrange = new double[modes.Count, 4];
            for (int k = 0; k < modes.Count; ++k)
            {
                modeinrange[k, 0] = modes[k].Freq;
                modeinrange[k, 1] = modes[k].Damp;
                modeinrange[k, 2] = modes[k].ModeE;
                modeinrange[k, 3] = modes[k].WinIdx;
            }
            ModeMeterResult result = new ModeMeterResult(rawresult.AnalyticName, rawresult.TimeStamp, (ResultFlags)rawresult.flag)
            {
                Frequency = rawresult.modeF,
                Damping = rawresult.modeD,
                RMSEnergy = rawresult.rmsEnergy,
                ModesInRange = modeinrange,
                PercentInvalidData = rawresult.invalidDataPercent
            };
            var shape = new List<ModeMeterResult.ModeShapeResult>();
            foreach (KeyValuePair<string, MdOutShape> shapepair in rawresult.ModeShapeData)
            {
                shape.Add(TranslateMMShapeResult(rawresult.AnalyticName, shapepair));
            }
            result.Shape = shape.ToArray();
            return result;
        }

        private static ModeMeterResult.ModeShapeResult TranslateMMShapeResult(string name, KeyValuePair<string, MdOutShape> rawresult)
        {
            return new ModeMeterResult.ModeShapeResult(name)
            {
                DerivedSignalName = rawresult.Key,
                Magnitude = rawresult.Value.modeShapeMag,
                Angle = (rawresult.Value.modeShapePhase)*180.0/Math.PI,
                PercentInvalidData = rawresult.Value.modeShapeInvalidDataPercent,
                ValidityFlags = (ResultFlags)rawresult.Value.modeShapeFlag
            };
        }

        internal static OscillationDetectorResult TranslateODResult(ODResult rawresult)
        {
            return new OscillationDetectorResult(rawresult.AnalyticName,
                rawresult.TimeStamp,
                rawresult.ValidityFlags)
            {
                Band1Energy = TranslateODBandResult(rawresult.Band1Energy),
                Band2Energy = TranslateODBandResult(rawresult.Band2Energy),
                Band3Energy = TranslateODBandResult(rawresult.Band3Energy),
                Band4Energy = TranslateODBandResult(rawresult.Band4Energy)
            };
        }


        private static OscillationDetectorResult.OscillationEnergyBand TranslateODBandResult(ODResult.ODEnergyBand odband)
        {
            var spectrum = new OscillationDetectorResult.SpectralEnergyBin[odband.Spectrum.Length];
            for (int k = 0; k < spectrum.Length; ++k)
            {
                spectrum[k] = new OscillationDetectorResult.SpectralEnergyBin(odband.Spectrum[k].Frequency,
                    odband.Spectrum[k].MagnitudeOfOscillationEnergy, odband.Spectrum[k].AngleOfOscillationEnergy * 180 / Math.PI);
            }
            return new OscillationDetectorResult.OscillationEnergyBand(odband.RMSEnergy,
                spectrum, odband.PercentInvalidData, odband.Alarms);
        }
        
        private static EnergyFlowResult TranslateEFResult(EFResult rawresult)
        {
            (var lines, EnergyFlowResult.EFEnergyBand b1, EnergyFlowResult.EFEnergyBand b2,
                EnergyFlowResult.EFEnergyBand b3, EnergyFlowResult.EFEnergyBand b4) = TranslateEFLineResults(rawresult.EFLineResults);
            if (b1.EnergyFlows.Count > 0)
            {
                // The band frequency is set only when at least one line alarmed in that band.
                // Otherwise it stays NaN.
                b1.Frequency = rawresult.Band1F;
            }
            if (b2.EnergyFlows.Count > 0)
            {
                b2.Frequency = rawresult.Band2F;
            }
            if (b3.EnergyFlows.Count > 0)
            {
                b3.Frequency = rawresult.Band3F;
            }
            if (b4.EnergyFlows.Count > 0)
            {
                b4.Frequency = rawresult.Band4F;
            }
            return new EnergyFlowResult(rawresult.AnalyticName, rawresult.TimeStamp, rawresult.ValidityFlags)
            {
                Lines = lines,
                Band1EnergyFlows = b1,
                Band2EnergyFlows = b2,
                Band3EnergyFlows = b3,
                Band4EnergyFlows = b4
            };
           
        }

        private static (IDictionary<string, EnergyFlowResult.EFLineInformation> lines,
            EnergyFlowResult.EFEnergyBand b1,
            EnergyFlowResult.EFEnergyBand b2,
            EnergyFlowResult.EFEnergyBand b3,
            EnergyFlowResult.EFEnergyBand b4) TranslateEFLineResults(Dictionary<string, EnergyFlowsOnLine> lineResults)
        {
            EnergyFlowResult.EFEnergyBand b1 = new EnergyFlowResult.EFEnergyBand(double.NaN, new Dictionary<string, double>());
            EnergyFlowResult.EFEnergyBand b2 = new EnergyFlowResult.EFEnergyBand(double.NaN, new Dictionary<string, double>());
            EnergyFlowResult.EFEnergyBand b3 = new EnergyFlowResult.EFEnergyBand(double.NaN, new Dictionary<string, double>());
            EnergyFlowResult.EFEnergyBand b4 = new EnergyFlowResult.EFEnergyBand(double.NaN, new Dictionary<string, double>());
            Dictionary<string, EnergyFlowResult.EFLineInformation> lines = new Dictionary<string, EnergyFlowResult.EFLineInformation>();
            foreach (KeyValuePair<string, EnergyFlowsOnLine> kvp in lineResults)
            {
                EnergyFlowResult.EFLineInformation line = new EnergyFlowResult.EFLineInformation(
                    kvp.Key,
                    (kvp.Value.Band1Flow.Alarm, kvp.Value.Band1Flow.EnergyFlow),
                    (kvp.Value.Band2Flow.Alarm, kvp.Value.Band2Flow.EnergyFlow),
                    (kvp.Value.Band3Flow.Alarm, kvp.Value.Band3Flow.EnergyFlow),
                    (kvp.Value.Band4Flow.Alarm, kvp.Value.Band4Flow.EnergyFlow),
                    TranslateODResult(kvp.Value.Signal_S),
                    TranslateODResult(kvp.Value.Signal_R));
                lines.Add(kvp.Key, line);
                // A band lists only the lines whose alarm is set in that band. Every line still
                // appears in lines with all four bands.
                if (kvp.Value.Band1Flow.Alarm)
                {
                    b1.EnergyFlows.Add(kvp.Key, kvp.Value.Band1Flow.EnergyFlow);
                }
                if (kvp.Value.Band2Flow.Alarm)
                {
                    b2.EnergyFlows.Add(kvp.Key, kvp.Value.Band2Flow.EnergyFlow);
                }
                if (kvp.Value.Band3Flow.Alarm)
                {
                    b3.EnergyFlows.Add(kvp.Key, kvp.Value.Band3Flow.EnergyFlow);
                }
                if (kvp.Value.Band4Flow.Alarm)
                {
                    b4.EnergyFlows.Add(kvp.Key, kvp.Value.Band4Flow.EnergyFlow);
                }
            }
            return (lines, b1, b2, b3, b4);
        }
        
        private static OscillationSourceLocationResult TranslateOSLResult(OSLResult rawresult)
        {
            return new OscillationSourceLocationResult(rawresult);
        }

        private static InverseTimeAlarmResult TranslateITAResult(AlarmResult rawresult)
        {
            return new InverseTimeAlarmResult(rawresult.AnalyticName, rawresult.TimeStamp, rawresult.ValidityFlags)
            {
                IsAlarm = rawresult.Alarm,
                IsAlert = !rawresult.Alarm && rawresult.Alert,
                IsStateChange = false
            };
        }
        #endregion

        #region Private Implementation helpers

        /// <summary>
        /// Determines the number of seconds contained in a MATLAB provided
        /// input signal block.
        /// </summary>
        /// <param name="insigs">The MATLAB input signal enumeration.</param>
        /// <returns>The number of seconds contained in the input data block.</returns>
        private int GetNumSecondsInBlock(IEnumerable<InputSignal> insigs)
        {
            if (insigs.Count() > 0)
            {
                InputSignal sig = insigs.ElementAt(0);
                if (_eng.InputSignalDefinitions.ContainsKey(sig.Name))
                {
                    int num = sig.Part1.Length;
                    if (num > 0)
                    {
                        // Integer division drops a trailing partial second. 250 samples at 100 Hz
                        // gives 2 seconds. Only the first signal is measured, and the others are
                        // assumed to match.
                        return num / _eng.InputSignalDefinitions[sig.Name].SampleRate;
                    }
                    else
                    {
                        _log.Warn(m => m("The first entry '{0}' of the input data block did not contain data. The block was ignored.", sig.Name));
                    }
                }
                else
                {
                    _log.Warn(m => m("Could not find a definition for the first entry of the input data block '{0}'. The block was ignored.", sig.Name));
                }
            }
            else
            {
                _log.Warn("The input block did not contain any signals.");
            }
            return -1;
        }
        
        /// <summary>
        /// Creates a 1-second long input block filled with NaNs.
        /// </summary>
        /// <param name="name">The name of the 1-second block to create.</param>
        /// <returns>The 1-second long NaN filled input block.</returns>
        private InputSignal MakeNaNSignal(string name)
        {
            if (_eng.InputSignalDefinitions.ContainsKey(name))
            {
                InputSignalDefinition sigdef = this._eng.InputSignalDefinitions[name];
                // The buffer has one second of samples at the signal's own rate, all NaN and all
                // marked invalid.
                var part1 = new double[sigdef.SampleRate];
                for (int i = 0; i < part1.Length; i++)
                {
                    part1[i] = double.NaN;
                }
                var isBadData = new bool[sigdef.SampleRate];
                for (int i = 0; i < isBadData.Length; i++)
                {
                    isBadData[i] = true;
                }

                return new InputSignal(name, part1, isBadData);
            }
            // An undefined name yields null. MakeOneSecondBlockAtIndex skips such signals before
            // touching the buffer.
            return null;
        }

        /// <summary>
        /// Compares the times of the MAS engine and the provided timestamp and
        /// computes the gap or overlap between the engine time and the parameter time.
        /// </summary>
        /// <param name="inputblocktime">This function will compute the gap or overlap
        /// between this time and the engine time.</param>
        /// <returns>The gap or overlap between the MAS engine's memory and the time specified
        /// in <paramref name="inputblocktime"/>.
        /// 0 - inputblocktime parameter is one second ahead of the engine's memory
        /// [1..gap-1] - there is a gap between inputblocktime and engine memory
        /// -1 - inputblocktime parameter is the same time as the engine's memory (this occurs
        /// when MAS is loaded with a saved engine state.)
        /// [overlap..-2] - there is an overlap to remove</returns>
        private int ComputeGapOrOverlap(DateTime inputblocktime)
        {
            const long secondsPerHour = 60 * 60;
            long gap = 0;
            // A timestamp within the first second of DateTime.MinValue (10,000,000 ticks) is
            // treated as "no time given", which leaves the gap at zero so the block is loaded as
            // the next second.
            if (inputblocktime.Ticks > 10000000L)
            {
                // The gap is measured in whole seconds from the engine's last loaded second. A
                // block stamped 12:00:05 when the engine is at 12:00:04 gives 1, and one stamped
                // at 12:00:07 gives 3.
                gap = (long)Math.Round(inputblocktime.Subtract(_eng.CurrentTime).TotalSeconds);
            }
            // A jump forward of more than an hour is not padded with NaN seconds. It returns 0, so
            // the block is parsed as if it followed the engine directly.
            if (gap > secondsPerHour)
            {
                return 0;
            }
            else if (gap + secondsPerHour < 0)
            {
                return Int32.MinValue;
            }
            return (int)gap;
        }

        /// <summary>
        /// Determine if a report should be generated based
        /// on simulation time and a reporting rate.
        /// </summary>
        /// <param name="t">The simulatino time.</param>
        /// <param name="rate">The reporting rate.</param>
        /// <returns>True if results should be reported.</returns>
        private bool CheckReportTime(DateTime t, int rate)
        {
            bool doreport = false;
            // A rate of zero or less, including the -1 set on reset, never reports.
            if (rate > 0)
            {
                // The reporting period is converted to ticks. A rate of 10 gives 100,000,000
                // ticks, that is 10 seconds.
                long periodTicks = rate * 10000000L;
                long rem;
                Math.DivRem(t.Ticks, periodTicks, out rem);
                // A report is due only when the time falls in the last 1.001 seconds of each
                // period. With rate 10, a one-second block stamped at ...:09 has a remainder of
                // 90,000,000 ticks, which exceeds 89,990,000, so it reports once every 10 seconds.
                // The extra millisecond absorbs tick rounding.
                doreport = rem > (periodTicks - 10010000L);
            }
            return doreport;
        }

        /// <summary>
        /// Checks if it is time to report mode meter results.
        /// </summary>
        /// <param name="t">The simulation time.</param>
        private void CheckAndReportMM(DateTime t)
        {
            if (CheckReportTime(t, MMReportRate))
            {
                ConcurrentDictionary<string, ModeMeterResult> mmresults = new ConcurrentDictionary<string, ModeMeterResult>();
                // Mode meter results are translated in parallel, so a ConcurrentDictionary is
                // used. The callback receives results in no fixed order.
                Parallel.ForEach(_eng.AnalyticParamDefinitions.Values, adef =>
                {
                    if (adef is ModeMeterParamDefinition)
                    {
                        ModeEstimationResult rawresult = (ModeEstimationResult)_eng.GetResult(adef.Name);
                        mmresults.TryAdd(rawresult.AnalyticName, TranslateMMResult(rawresult));
                    }
                });
                // Reporting happens only when a callback is set, because LoadEngineAndReport
                // checks for null first.
                _mmCallback.Report(mmresults);
            }
        }

        /// <summary>
        /// Checks if it is time to report oscillation detector results.
        /// </summary>
        /// <param name="t">The simulation time.</param>        
        private void CheckAndReportOD(DateTime t)
        {
            if (CheckReportTime(t, ODReportRate))
            {
                Dictionary<string, OscillationDetectorResult> odresults = new Dictionary<string, OscillationDetectorResult>();
                foreach (AnalyticParamDefinition adef in _eng.AnalyticParamDefinitions.Values)
                {
                    if (adef is OscillationDetectorParamDefinition)
                    {
                        ODResult rawresult = (ODResult)_eng.GetResult(adef.Name);
                        odresults.Add(rawresult.AnalyticName, TranslateODResult(rawresult));
                    }
                }
                _odCallback.Report(odresults);
            }
        }

        /// <summary>
        /// Checks if it is time to report energy flow results.
        /// </summary>
        /// <param name="t">The simulation time.</param>
        private void CheckAndReportEF(DateTime t)
        {
            if (CheckReportTime(t, EFReportRate))
            {
                Dictionary<string, EnergyFlowResult> efresults = new Dictionary<string, EnergyFlowResult>();
                foreach (AnalyticParamDefinition adef in _eng.AnalyticParamDefinitions.Values)
                {
                    if (adef is EnergyFlowParamDefinition)
                    {
                        EFResult rawresult = (EFResult)_eng.GetResult(adef.Name);
                        efresults.Add(rawresult.AnalyticName, TranslateEFResult(rawresult));
                    }
                }
                _efCallback.Report(efresults);
            }
        }

        /// <summary>
        /// Checks if it is time to report oscillation source location results.
        /// </summary>
        /// <param name="t">The simulation time.</param>
        private void CheckAndReportOSL(DateTime t)
        {
            if (CheckReportTime(t, OSLReportRate))
            {
                Dictionary<string, OscillationSourceLocationResult> oslresults = new Dictionary<string, OscillationSourceLocationResult>();
                foreach (AnalyticParamDefinition adef in _eng.AnalyticParamDefinitions.Values)
                {
                    if (adef is OscillationSourceLocationParamDefinition)
                    {
                        OSLResult rawresult = (OSLResult)_eng.GetResult(adef.Name);
                        oslresults.Add(rawresult.AnalyticName, TranslateOSLResult(rawresult));
                    }
                }
                _oslCallback.Report(oslresults);
            }
        }

        [Obsolete("ITA has been replaced with EmbeddedAlarm.")]
        private void CheckAndReportITA(DateTime t)
        {
            Dictionary<string, InverseTimeAlarmResult> itaresults = new Dictionary<string, InverseTimeAlarmResult>();
            Dictionary<string, InverseTimeAlarmResult> changedresults = new Dictionary<string, InverseTimeAlarmResult>();
            foreach (AnalyticParamDefinition adef in _eng.AnalyticParamDefinitions.Values)
            {
                if (adef is InverseTimeAlarmParamDefinition)
                {
                    AlarmResult rawresult = (AlarmResult)_eng.GetResult(adef.Name);
                    InverseTimeAlarmResult itaresult = TranslateITAResult(rawresult);
                    // Only results with no validity flags update the stored state. A flagged
                    // result is still reported but never counts as a state change.
                    if(itaresult.ValidityFlags == ResultFlags.None)
                    {
                        if(_itaResultStorage.ContainsKey(itaresult.AnalyticName))
                        {
                            // A change in alert or alarm compared with the last valid result is
                            // marked as a state change.
                            if(itaresult.IsAlert != _itaResultStorage[rawresult.AnalyticName].IsAlert ||
                                itaresult.IsAlarm != _itaResultStorage[rawresult.AnalyticName].IsAlarm)
                            {
                                itaresult.IsStateChange = true;
                                changedresults.Add(itaresult.AnalyticName, itaresult);
                            }
                            _itaResultStorage[itaresult.AnalyticName] = itaresult;
                        }
                        else
                        {
                            // The first valid result for an analytic only seeds the stored state
                            // and is never reported as a change.
                            _itaResultStorage.Add(itaresult.AnalyticName, itaresult);
                        }
                    }
                    itaresults.Add(itaresult.AnalyticName, itaresult);
                }
            }
            // At the scheduled report time, all results go out, and the IsStateChange markings are
            // kept. Between report times, only changed analytics are sent, and nothing is sent if
            // none changed.
            if (CheckReportTime(t, ITAReportRate))
            {
                _itaCallback.Report(itaresults);
            }
            else if(changedresults.Count > 0)
            {
                _itaCallback.Report(changedresults);
            }
        }

        /// <summary>
        /// Makes a 1-second input data block at a specific 1-second index in the MATLAB
        /// provided input data buffer.
        /// </summary>
        /// <param name="insig">The input data buffer to extract the 1-second data block from.</param>
        /// <param name="onesecondsig">The 1-second data block to fill.</param>
        /// <param name="idx">The 1-second index.</param>
        /// <param name="dt">The timestamp of the first sample in the input data buffer (in simulation time).</param>
        /// <returns>True if the one-second input block contains all necessary samples as indicated
        /// by the index. False if there is padding needed.</returns>
        private bool MakeOneSecondBlockAtIndex(InputSignal insig, InputSignal onesecondsig, int idx, DateTime dt)
        {
            // do nothing if input block contains no data
            if (!_eng.InputSignalDefinitions.ContainsKey(insig.Name))
            {
                return true;
            }

            // determine start and end indices
            InputSignalDefinition sigdef = _eng.InputSignalDefinitions[insig.Name];
            int startidx = idx * sigdef.SampleRate;
            int endidx = startidx + sigdef.SampleRate - 1;

            // A negative index is a second inside the gap. The buffer is left unfilled and still
            // handed to the engine, so the gap is covered with padding.
            if (startidx < 0)
            {
                _log.Warn(m => m("There was a gap in the input data block. The block at {0} was filled with NaN.", dt.ToLongTimeString()));
                return true;
            }
            else if (endidx < insig.Part1.Length)
            {
                for (int jj = 0; jj < sigdef.SampleRate; ++jj)
                {
                    // A short IsInvalidData or Part2 array, or a null one, throws here. Instead of
                    // failing, each such sample is marked invalid and set to NaN.
                    try
                    {
                        onesecondsig.Part1[jj] = insig.Part1[jj + startidx];
                        onesecondsig.IsInvalidData[jj] = insig.IsInvalidData[jj + startidx];
                        // Generic signals carry no second part, so Part2 is neither read nor written
                        // for them.
                        if (sigdef.Units != InputSignalUnits.Generic)
                        {
                            onesecondsig.Part2[jj] = insig.Part2[jj + startidx];
                        }
                    }
                    catch
                    {
                        onesecondsig.Part1[jj] = double.NaN;
                        onesecondsig.IsInvalidData[jj] = true;
                        if (sigdef.Units != InputSignalUnits.Generic)
                        {
                            onesecondsig.Part2[jj] = double.NaN;
                        }
                        _log.Warn(m => m("There was an error parsing a block of input data. The block at {0} was filled with NaN.", dt.ToLongTimeString()));
                    }
                }
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Loads an input block into the MAS engine and tells the MAS engine
        /// to check if analytics should be computed. If reports are ready to go
        /// out, then reports are generated.
        /// </summary>
        /// <param name="t">The time to provide to the MAS engine.</param>
        /// <param name="sigs">The input signals to provide to the MAS engine.</param>
        private void LoadEngineAndReport(DateTime t, IEnumerable<InputSignal> sigs)
        {
            // The input is loaded into the engine before reporting, so each check reads results
            // that include second t.
            Dictionary<string, DerivedSignal> computedsigs = _eng.LoadInputSignals(t, sigs);
            if(_mmCallback != null)
            {
                CheckAndReportMM(t);        // report mode meter
            }

            if (_odCallback != null)
            {
                CheckAndReportOD(t);        // report oscillation detector
            }

            if (_efCallback != null)
            {
                CheckAndReportEF(t);        // report energy flow
            }

            if (_oslCallback != null)
            {
                CheckAndReportOSL(t);       // report oscillation source location
            }

            // ITA reporting runs only if the configuration defines an inverse-time alarm analytic,
            // as detected in the constructor.
            if (_isAlarmAnalyticPresent && _itaCallback != null)
            {
                CheckAndReportITA(t);       // report inverse time alarm
            }

            // The derived signals from every second are kept for the whole life of the instance.
            // The arrays are stored exactly as the engine returned them.
            if (_isRetrieveDerivedSigs)
            {
                foreach(KeyValuePair<string, DerivedSignal> kvp in computedsigs)
                {
                    if (!_derivedsignals.ContainsKey(kvp.Key))
                    {
                        _derivedsignals.Add(kvp.Key, new List<Tuple<double[], bool[]>>());
                    }
                    _derivedsignals[kvp.Key].Add(Tuple.Create(kvp.Value.Data, kvp.Value.IsBadData));
                }
            }
        }

        #endregion
    }
}
