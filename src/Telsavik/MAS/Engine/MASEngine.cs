/*
 * Builds all derived signals and analytics from a configuration once, then feeds them one-second
 * blocks of input data. The constructor validates the configuration and copies its definitions
 * into name-keyed dictionaries. It then fills in the derived signals and oscillation detectors
 * that each energy-flow line and source-location branch needs, and creates analytics in two rounds
 * so that the energy-flow and source-location analytics receive the finished detector list.
 * LoadInputSignals keeps the engine's clock and resets every analytic on a time gap. It then forms
 * derived signals from the block and loads the analytics, those without target analytics before
 * those that consume other analytics' results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telsavik.MAS.Configuration;
using Telsavik.MAS.OscillationDetector;

namespace Telsavik.MAS.Engine {
    // In addition to providing an API for C# to interact with the rest of the system, the Engine also automatically creates
    // extra derived signals and analytic configurations that are required by other analytics.
    // 
    // - For each line in an EnergyFlowMeter, looks for MW and AngleDerivative DerivedSignals built from the line's inputs.
    //      If found, uses them; if not, creates them as "<lineID> MW for Energy Flow" and "<lineID> AngleDerivative for Energy Flow".
    // - For each line in an EnergyFlowMeter, creates Analytics "MW OD for Energy Flow: <lineID>" and
    //      "AngleDerivative OD for Energy Flow: <lineID>".
    // - For each branch in an OscillationSourceLocation, looks for MW and AngleDerivative DerivedSignals built from the branch's inputs.
    //      If found, uses them; if not, creates them as "<branchname> MW for Energy Flow" and "<branchname> AngleDerivative for Energy Flow".
    // - For each branch in an OscillationSourceLocation, creates Analytics "MW OD for Energy Flow: <branchname>" and
    //      "AngleDerivative OD for Energy Flow: <branchname>".
    public class MASEngine {
        // Inputs to the Engine
        Dictionary<string, InputSignalDefinition> _insigdefs;
        /// <summary>
        /// Passed unchanged to the signal former on every block.
        /// </summary>
        double _anglejumpthreshold;

        Common.Logging.ILog _log = Common.Logging.LogManager.GetLogger("MASEngine");
        /// <summary>
        /// Keyed by derived-signal definition name. The constructor fills it once, and it is handed
        /// to the signal former on every block.
        /// </summary>
        Dictionary<string, DerivedSignal> _derivedsigs = new Dictionary<string, DerivedSignal>();
        Dictionary<string, Analytic> _analytics = new Dictionary<string, Analytic>();
        /// <summary>
        /// A single former is kept for the engine's lifetime and reused for every block.
        /// </summary>
        DerivedSignalFormer _sigformer = new DerivedSignalFormer();
        /// <summary>
        /// Starts as the configured definitions and gains any MW and AngleDerivative definitions
        /// that the constructor creates.
        /// </summary>
        Dictionary<string, DerivedSignalDefinition> _dsigdefs;
        /// <summary>
        /// Starts as the configured analytic definitions and gains the oscillation detectors that
        /// the constructor creates for lines and branches.
        /// </summary>
        Dictionary<string, AnalyticParamDefinition> _adefs;

        public MASEngine(IMASConfiguration cfg) {
            // Because the clock starts at tick zero, a first block with any later timestamp counts
            // as a gap and resets all analytics.
            this.CurrentTime = new DateTime(0);
            bool mustStop = false;

            if (!cfg.IsLoaded) {
                cfg.Load();
            }

            // Every message is logged before the decision to stop, so one Error does not hide the
            // others. Any Error sets mustStop.
            foreach (var msg in Validator.Validate(cfg)) {
                switch (msg.Severity) {
                    case ValidationMessage.SeverityLevel.Error:
                        _log.Error(msg.Message);
                        mustStop = true;
                        break;
                    case ValidationMessage.SeverityLevel.Warning:
                        _log.Warn(msg.Message);
                        break;
                    case ValidationMessage.SeverityLevel.Info:
                        _log.Info(msg.Message);
                        break;
                }
            }
            if (mustStop) {
                throw new MASConfigurationException("Error parsing configuration. Please see log.");
            }

            // ToDictionary throws on a repeated name, so definition names must be unique within
            // each list.
            _insigdefs = cfg.InputSignalDefinitions.ToDictionary(def => def.Name, def => def);
            _anglejumpthreshold = cfg.AngleJumpThreshold;
            _dsigdefs = cfg.DerivedSignalDefinitions.ToDictionary(def => def.Name, def => def);
            _adefs = cfg.AnalyticParamDefinitions.ToDictionary(def => def.Name, def => def);

            #region Create extra derived signals and analytics if required
            // Side effects: Adds DerivedSignals to dsigdefs list and Analytics to adefs list as needed
            Dictionary<string, Dictionary<string, EnergyFlowMeter.LineAdditionalInfo>> efmLinesAdditionalInfo = new Dictionary<string, Dictionary<string, EnergyFlowMeter.LineAdditionalInfo>>();
            // ToArray takes a snapshot of the energy-flow definitions because the loop adds to
            // _adefs, and changing a dictionary while it is being enumerated throws.
            foreach (EnergyFlowParamDefinition efdef in _adefs.Values.Where(adef => adef is EnergyFlowParamDefinition).Select(adef => (EnergyFlowParamDefinition)adef).ToArray()) {
                Dictionary<string, EnergyFlowMeter.LineAdditionalInfo> linesInfo = new Dictionary<string, EnergyFlowMeter.LineAdditionalInfo>();
                foreach (LineInfo info in efdef.Lines) {
                    // Rebuilt for each line so that it includes detectors added for earlier lines.
                    List<OscillationDetectorParamDefinition> oddefs = _adefs.Values.Where(adef => adef is OscillationDetectorParamDefinition).Select(oddef => (OscillationDetectorParamDefinition)oddef).ToList();
                    DerivedSignalDefinition mwDSigDef = HelperMethods.FindMWDSig(info.VInput, info.IInput, _dsigdefs);
                    OscillationDetectorParamDefinition mwODDef = HelperMethods.FindMWOD(oddefs);
                    DerivedSignalDefinition addSigDef = HelperMethods.FindADDSig(info.VInput, _dsigdefs);
                    OscillationDetectorParamDefinition fODDef = HelperMethods.FindFOD(oddefs);
                    // A found definition is reused, and only a missing one is created and added.
                    // So a second line with the same voltage and current inputs finds the MW
                    // signal created for the first line and shares it.
                    if (mwDSigDef == null) {
                        DerivedSignalDefinition newSigDef = HelperMethods.CreateMWDSig(info.LineID, info.VInput, info.IInput, _dsigdefs);
                        _dsigdefs.Add(newSigDef.Name, newSigDef);
                        mwDSigDef = newSigDef;
                    }
                    if (addSigDef == null) {
                        DerivedSignalDefinition newSigDef = HelperMethods.CreateADDSig(info.LineID, info.VInput, _dsigdefs);
                        _dsigdefs.Add(newSigDef.Name, newSigDef);
                        addSigDef = newSigDef;
                    }
                    // The new detector targets whichever MW signal was chosen above, whether found
                    // or created, and carries the line's MW alarms.
                    if (mwODDef == null) {
                        OscillationDetectorParamDefinition newODDef = HelperMethods.CreateMWODDef(info.LineID, mwDSigDef.Name, info.MWAlarmDefinitions, _adefs);
                        _adefs.Add(newODDef.Name, newODDef);
                        mwODDef = newODDef;
                    }
                    if (fODDef == null) {
                        OscillationDetectorParamDefinition newODDef = HelperMethods.CreateADODDef(info.LineID, addSigDef.Name, info.FAlarmDefinitions, _adefs);
                        _adefs.Add(newODDef.Name, newODDef);
                        fODDef = newODDef;
                    }
                    // The indexer overwrites, so a repeated LineID keeps the names from the last
                    // such line.
                    linesInfo[info.LineID] = new EnergyFlowMeter.LineAdditionalInfo(info.LineID);
                    linesInfo[info.LineID].MWDSigName = mwDSigDef.Name;
                    linesInfo[info.LineID].MWODName = mwODDef.Name;
                    linesInfo[info.LineID].ADDSigName = addSigDef.Name;
                    linesInfo[info.LineID].ADODName = fODDef.Name;
                }
                // Add cannot collide here, because the key is the analytic name and those names
                // come from _adefs keys.
                efmLinesAdditionalInfo.Add(efdef.Name, linesInfo);
            }

            Dictionary<string, Dictionary<string, OscillationSourceLocation.BranchAdditionalInfo>> oslBranchesAdditionalInfo = new Dictionary<string, Dictionary<string, OscillationSourceLocation.BranchAdditionalInfo>>();
            // Runs the same lookup-or-create sequence as for energy-flow lines, with names built
            // from BranchID. Signals created for a line are found and reused here when the inputs
            // match.
            foreach (OscillationSourceLocationParamDefinition oslparams in _adefs.Values.Where(adef => adef is OscillationSourceLocationParamDefinition).Select(adef => (OscillationSourceLocationParamDefinition)adef).ToArray()) {
                Dictionary<string, OscillationSourceLocation.BranchAdditionalInfo> branchesInfo = new Dictionary<string, OscillationSourceLocation.BranchAdditionalInfo>();
                foreach (BranchInfo info in oslparams.Branches) {
                    List<OscillationDetectorParamDefinition> oddefs = _adefs.Values.Where(adef => adef is OscillationDetectorParamDefinition).Select(oddef => (OscillationDetectorParamDefinition)oddef).ToList();
                    DerivedSignalDefinition mwDSigDef = HelperMethods.FindMWDSig(info.VInput, info.IInput, _dsigdefs);
                    OscillationDetectorParamDefinition mwODDef = HelperMethods.FindMWOD(oddefs);
                    DerivedSignalDefinition addSigDef = HelperMethods.FindADDSig(info.VInput, _dsigdefs);
                    OscillationDetectorParamDefinition fODDef = HelperMethods.FindFOD(oddefs);
                    if (mwDSigDef == null) {
                        DerivedSignalDefinition newSigDef = HelperMethods.CreateMWDSig(info.BranchID, info.VInput, info.IInput, _dsigdefs);
                        _dsigdefs.Add(newSigDef.Name, newSigDef);
                        mwDSigDef = newSigDef;
                    }
                    if (addSigDef == null) {
                        DerivedSignalDefinition newSigDef = HelperMethods.CreateADDSig(info.BranchID, info.VInput, _dsigdefs);
                        _dsigdefs.Add(newSigDef.Name, newSigDef);
                        addSigDef = newSigDef;
                    }
                    if (mwODDef == null) {
                        OscillationDetectorParamDefinition newODDef = HelperMethods.CreateMWODDef(info.BranchID, mwDSigDef.Name, info.MWAlarmDefinitions, _adefs);
                        _adefs.Add(newODDef.Name, newODDef);
                        mwODDef = newODDef;
                    }
                    if (fODDef == null) {
                        OscillationDetectorParamDefinition newODDef = HelperMethods.CreateADODDef(info.BranchID, addSigDef.Name, info.FAlarmDefinitions, _adefs);
                        _adefs.Add(newODDef.Name, newODDef);
                        fODDef = newODDef;
                    }
                    branchesInfo[info.BranchID] = new OscillationSourceLocation.BranchAdditionalInfo(info.BranchID);
                    branchesInfo[info.BranchID].MWDSigName = mwDSigDef.Name;
                    branchesInfo[info.BranchID].MWODName = mwODDef.Name;
                    branchesInfo[info.BranchID].ADDSigName = addSigDef.Name;
                    branchesInfo[info.BranchID].ADODName = fODDef.Name;
                }
                oslBranchesAdditionalInfo.Add(oslparams.Name, branchesInfo);
            }
            #endregion

            #region Create derived signals and analytics
            // Create derived signals
            foreach (var dsigdef in _dsigdefs) {
                // Built after the creation step so that the added MW and AngleDerivative
                // definitions also become live signals. Each signal receives the full configured
                // input-signal list.
                _derivedsigs.Add(dsigdef.Key, new DerivedSignal(dsigdef.Value, cfg.InputSignalDefinitions));
            }

            // Create analytics
            foreach (var adef in _adefs.Values) {
                // Definition types other than these three, including energy-flow and
                // source-location, are skipped in this round and handled in the second round.
                bool availableOutputs = false;

                if (adef is OscillationDetectorParamDefinition) {
                    _analytics.Add(adef.Name, new MAS.OscillationDetector.OscillationDetector(adef, _derivedsigs));
                    availableOutputs = true;
                }
                if (adef is ModeMeterParamDefinition) {
                    _analytics.Add(adef.Name, new MAS.ModeMeter.ModeMeter(adef, _derivedsigs));
                    availableOutputs = true;
                }
                if (adef is InverseTimeAlarmParamDefinition) {
                    _analytics.Add(adef.Name, new MAS.InverseTimeAlarm.InverseTimeAlarm(adef));
                    availableOutputs = true;
                }

                if (availableOutputs) {
                    foreach (string dsigname in _analytics[adef.Name].ParamDefinition.TargetDerivedSignalNames) {
                        // Marks each derived signal that an analytic reads. The indexer throws if
                        // a target name has no derived signal.
                        _derivedsigs[dsigname].IsUsedByAnyAnalytic = true;
                    }
                }
            }

            // Collected after the first round so that the energy-flow and source-location
            // analytics receive every detector, including those created above.
            Telsavik.MAS.OscillationDetector.OscillationDetector[] oscDetectors = _analytics.Where(a => a.Value is Telsavik.MAS.OscillationDetector.OscillationDetector).Select(od => (Telsavik.MAS.OscillationDetector.OscillationDetector)od.Value).ToArray();

            // Only the first source-location definition enumerated becomes an analytic, and later
            // ones are skipped.
            bool anyOSLCreated = false;
            foreach (var adef in _adefs.Values) {
                bool availableOutputs = false;

                if (adef is EnergyFlowParamDefinition) {
                    // This lookup finds an entry, because the first region added one for every
                    // energy-flow definition.
                    _analytics.Add(adef.Name, new MAS.EnergyFlowMeter.EnergyFlowMeter(adef, oscDetectors, efmLinesAdditionalInfo[adef.Name]));
                    availableOutputs = true;
                }
                else if (!anyOSLCreated && adef is OscillationSourceLocationParamDefinition) {
                    _analytics.Add(adef.Name, new MAS.OscillationSourceLocation.OscillationSourceLocation(adef, oscDetectors, oslBranchesAdditionalInfo[adef.Name]));
                    availableOutputs = true;
                    anyOSLCreated = true;
                }

                if (availableOutputs) {
                    foreach (string dsigname in _analytics[adef.Name].ParamDefinition.TargetDerivedSignalNames) {
                        _derivedsigs[dsigname].IsUsedByAnyAnalytic = true;
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Keeps a parameterless instance from being created outside the class.
        /// </summary>
        private MASEngine() { }

        /// <summary>
        /// Start time of the next expected block, which is one second after the time of the last
        /// accepted block.
        /// </summary>
        public DateTime CurrentTime { get; private set; }

        public Dictionary<string, InputSignalDefinition> InputSignalDefinitions {
            get { return _insigdefs; }
        }
        /// <summary>
        /// Includes definitions created in the constructor. Like the other two properties, it
        /// returns the engine's own dictionary, not a copy.
        /// </summary>
        public Dictionary<string, DerivedSignalDefinition> DerivedSignalDefinitions {
            get { return _dsigdefs; }
        }
        public Dictionary<string, AnalyticParamDefinition> AnalyticParamDefinitions {
            get { return _adefs; }
        }

        public Dictionary<string, DerivedSignal> LoadInputSignals(DateTime t, IEnumerable<IMASInput> insigs) {
            // Blocks are expected to follow one another at exactly one-second spacing. Example:
            // after a block at 12:00:00, CurrentTime is 12:00:01. A block at 12:00:01 gives a gap
            // of 0 and loads normally; one at 12:00:03 gives a gap of 20,000,000 ticks and resets
            // every analytic; one at 12:00:00 gives a negative gap and is dropped.
            long gap = t.Ticks - this.CurrentTime.Ticks;
            if (gap < 0) {
                _log.WarnFormat("The input data block at {0} overlapped with a previous block by {1} ticks. The data block was ignored.", t.ToString(), gap);
                // Returns before CurrentTime or any signal is touched, so a dropped block leaves
                // the engine's state as it was.
                return null;
            }
            if (gap > 0) {
                _log.WarnFormat("The input data block at {0} had a {1} tick time gap. All analytics were reset.", t.ToString(), gap);
                foreach (var analytic in _analytics.Values) {
                    // Buffers are cleared, and the new block is still processed after the reset.
                    analytic.ResetBuffers();
                }
            }
            // Advances the clock on the premise that each block covers one second.
            this.CurrentTime = t.AddSeconds(1.0);

            // Count() enumerates the sequence. With no inputs, the derived signals are not
            // re-formed, but the analytics below still load for the new time.
            if (insigs.Count() > 0) {
                _sigformer.FormDerivedSignals(_insigdefs, _anglejumpthreshold, _dsigdefs, insigs, _derivedsigs);
            }
            else {
                _log.Warn("Empty set of input signals was passed to the Engine.");
            }

            // Pass one loads analytics that depend on no other analytic, all in parallel. It must
            // finish before pass two reads their results. The time check skips any analytic
            // already loaded for this block. The energy-flow and source-location analytics read
            // the detectors' results, so they are loaded once the detectors are. A detector's
            // result is computed every second, so its embedded alarms advance whatever reads it.
            foreach (bool readsDetectors in new[] { false, true })
            Parallel.ForEach(_analytics.Values.Where(a => (a is EnergyFlowMeter.EnergyFlowMeter || a is OscillationSourceLocation.OscillationSourceLocation) == readsDetectors), a => {
                // Analytics that name target analytics are left for the ForEach that follows.
                if (a.ParamDefinition.TargetAnalyticNames == null || a.ParamDefinition.TargetAnalyticNames.Count == 0) {
                    if (this.CurrentTime > a.TimeLastLoaded) {
                        a.LoadInputs(this.CurrentTime, _derivedsigs);
                        if (a is MAS.OscillationDetector.OscillationDetector) {
                            a.GetResult();
                        }
                    }
                }
            }
            );
            // Runs after both passes above have finished. For each analytic that names target
            // analytics, any target whose result is not current for this time is asked to compute
            // it first.
            Parallel.ForEach(_analytics.Values, a => {
                if (a.ParamDefinition.TargetAnalyticNames != null && a.ParamDefinition.TargetAnalyticNames.Count > 0) {
                    foreach (string tname in a.ParamDefinition.TargetAnalyticNames) {
                        // The indexer throws KeyNotFoundException if a target name is not an
                        // analytic.
                        if (!_analytics[tname].IsResultCurrent(this.CurrentTime)) {
                            _analytics[tname].GetResult();
                        }
                    }
                    // If any target is still not current after that, the analytic is not loaded
                    // for this block.
                    if (a.ParamDefinition.TargetAnalyticNames.All(tname => _analytics[tname].IsResultCurrent(this.CurrentTime))) {
                        a.LoadInputs(this.CurrentTime, _derivedsigs, _analytics);
                    }
                }
            }
            );

            // Returns the engine's own dictionary, not a copy.
            return _derivedsigs;
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for an unknown analytic name.
        /// </summary>
        public Result GetResult(string analyticname) {
            return _analytics[analyticname].GetResult();
        }
    }
}
