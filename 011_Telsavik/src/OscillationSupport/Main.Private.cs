using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Telsavik.MAS;
using Telsavik.MAS.Configuration;
using Telsavik.MAS.OscillationDetector;
using Telsavik.MAS.OscillationSourceLocation;

namespace OscillationSupport
{
    static class OscillationHelpers
    {
        /// <summary>
        /// Returns four slots indexed by alarm target 1 to 4; a slot stays null, which F# reads as
        /// None, when no definition has that target.
        /// </summary>
        internal static FSharpOption<string>[] GetAlarmParamNames(IEnumerable<EmbeddedAlarmParamDefinition> defs)
        {
            // The array is shared with the collector, which fills it in place, so it must be
            // created here with exactly four entries.
            FSharpOption<string>[] names = new FSharpOption<string>[]{null, null, null, null};
            SeqModule.Iterate(new AlarmParamNameCollector(names), defs);
            return names;
        }
        [Serializable]
        internal sealed class AlarmParamNameCollector : FSharpFunc<EmbeddedAlarmParamDefinition, Microsoft.FSharp.Core.Unit>
        {
            public FSharpOption<string>[] names;

            [System.Diagnostics.DebuggerNonUserCode]
            internal AlarmParamNameCollector(FSharpOption<string>[] names)
            {
                this.names = names;
            }
            public override Microsoft.FSharp.Core.Unit Invoke(EmbeddedAlarmParamDefinition def)
            {
                // Targets outside 1 to 4 are ignored; a repeated target overwrites its slot, so
                // the last matching definition wins.
                switch ((int)def.Target)
                {
                    case 1:
                        // Every definition with a target of 1 to 4 must be an
                        // AnalyticParamDefinition, or this cast throws InvalidCastException.
                        var paramDefinition = (AnalyticParamDefinition)def;
                        string str = paramDefinition.Name;
                        names[0] = FSharpOption<string>.Some(str);
                        // Unit is represented as null in compiled F#, so returning null is the
                        // normal result.
                        return null;
                    case 2:
                        var paramDefinition2 = (AnalyticParamDefinition)def;
                        string str2 = paramDefinition2.Name;
                        names[1] = FSharpOption<string>.Some(str2);
                        return null;
                    case 3:
                        var paramDefinition3 = (AnalyticParamDefinition)def;
                        string str3 = paramDefinition3.Name;
                        names[2] = FSharpOption<string>.Some(str3);
                        return null;
                    case 4:
                        var paramDefinition4 = (AnalyticParamDefinition)def;
                        string str4 = paramDefinition4.Name;
                        names[3] = FSharpOption<string>.Some(str4);
                        return null;
                    default:
                        return null;
                }
            }
        }
        [Serializable]
        internal sealed class AnalyticNameMatcher : FSharpFunc<OscillationDetector, bool>
        {
            public Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict;

            public BranchInfo line;

            [System.Diagnostics.DebuggerNonUserCode]
            internal AnalyticNameMatcher(Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict, BranchInfo line)
            {
                this.lineaddtlinfodict = lineaddtlinfodict;
                this.line = line;
            }
            /// <summary>
            /// Used as a Find predicate; the dictionary lookup throws if the branch has no entry in
            /// lineaddtlinfodict.
            /// </summary>
            public override bool Invoke(OscillationDetector od)
            {
                // Every detector passed in must be an Analytic, or the cast throws; names are
                // compared ordinally and case-sensitively.
                return string.Equals(((Analytic)od).AnalyticName, lineaddtlinfodict[line.BranchID].mwodName);
            }
        }
        [Serializable]
        internal sealed class AlternateAnalyticNameMatcher : FSharpFunc<OscillationDetector, bool>
        {
            public Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict;

            public BranchInfo line;

            [System.Diagnostics.DebuggerNonUserCode]
            internal AlternateAnalyticNameMatcher(Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict, BranchInfo line)
            {
                this.lineaddtlinfodict = lineaddtlinfodict;
                this.line = line;
            }
            public override bool Invoke(OscillationDetector od)
            {
                // Same as the main matcher, but it matches on adodName instead of mwodName.
                return string.Equals(((Analytic)od).AnalyticName, lineaddtlinfodict[line.BranchID].adodName);
            }
        }
        [Serializable]
        internal sealed class OdStoreBuilder : FSharpFunc<BranchInfo, Microsoft.FSharp.Core.Unit>
        {
            public IEnumerable<OscillationDetector> allods;

            public Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict;

            public Dictionary<string, ODStore> ods;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OdStoreBuilder(IEnumerable<OscillationDetector> allods, Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict, Dictionary<string, ODStore> ods)
            {
                this.allods = allods;
                this.lineaddtlinfodict = lineaddtlinfodict;
                this.ods = ods;
            }
            public override Microsoft.FSharp.Core.Unit Invoke(BranchInfo line)
            {
                // SeqModule.Find throws KeyNotFoundException when no detector matches, so every
                // branch must have both detectors present in allods.
                var namemw = SeqModule.Find(new AnalyticNameMatcher(lineaddtlinfodict, line), allods);
                var namef = SeqModule.Find(new AlternateAnalyticNameMatcher(lineaddtlinfodict, line), allods);
                ods[line.BranchID] = new ODStore(line.BranchID, namemw, GetAlarmParamNames(line.MWAlarmDefinitions), namef, GetAlarmParamNames(line.FAlarmDefinitions), line.AlarmLogic);
                return null;
            }
        }
        [Serializable]
        internal sealed class OscillationSourceLocationCompute : FSharpFunc<DateTime, Telsavik.MAS.Result>
        {
            public OscillationSourceLocationParamDefinition paramOSL;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Dictionary<string, ODStore> ods;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OscillationSourceLocationCompute(OscillationSourceLocationParamDefinition paramOSL, Dictionary<string, ODStore> ods)
            {
                this.paramOSL = paramOSL;
                this.ods = ods;
            }
            /// <summary>
            /// Wraps the location algorithm as a function of time; the parameters and ODStore map
            /// are fixed when the closure is built, and each call passes only the time.
            /// </summary>
            public override Telsavik.MAS.Result Invoke(DateTime t)
            {
                return Implementation.oslAlgorithmCompute(paramOSL, ods, t);
            }
        }
    }
}
