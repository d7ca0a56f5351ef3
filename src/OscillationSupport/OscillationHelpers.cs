/*
 * Builds one detector store per branch and wraps the source-location computation as F# function
 * values. GetAlarmParamNames sorts alarm parameter names into four slots by target. OdStoreBuilder
 * runs once per BranchInfo: it reads the branch's two detector names from a shared dictionary,
 * finds the detectors with those AnalyticNames, and writes an ODStore into a second shared
 * dictionary keyed by BranchID. OscillationSourceLocationCompute holds a reference to that store
 * dictionary, so each call sees its contents at that moment.
 */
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
        internal static FSharpOption<string>[] GetAlarmParamNames(IEnumerable<EmbeddedAlarmParamDefinition> defs)
        {
            // Each null slot is read by F# as None. A definition with Target 1 to 4 fills slot
            // Target minus 1, and later definitions with the same target overwrite earlier ones.
            // For example, Target 2 "x" and Target 4 "y" give [None, Some "x", None, Some "y"].
            FSharpOption<string>[] names = new FSharpOption<string>[]{null, null, null, null};
            // The collector changes this same array in place, one definition at a time in sequence
            // order, so the caller gets the filled array back.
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
                // Targets outside 1 to 4 are skipped and leave every slot unchanged.
                switch ((int)def.Target)
                {
                    case 1:
                        names[0] = FSharpOption<string>.Some(def.Name);
                        // Null is the F# unit value, so returning null just ends the action.
                        return null;
                    case 2:
                        names[1] = FSharpOption<string>.Some(def.Name);
                        return null;
                    case 3:
                        names[2] = FSharpOption<string>.Some(def.Name);
                        return null;
                    case 4:
                        names[3] = FSharpOption<string>.Some(def.Name);
                        return null;
                    default:
                        return null;
                }
            }
        }
        [Serializable]
        internal sealed class MWODNameMatcher : FSharpFunc<OscillationDetector, bool>
        {
            public Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict;

            public BranchInfo line;

            [System.Diagnostics.DebuggerNonUserCode]
            internal MWODNameMatcher(Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict, BranchInfo line)
            {
                this.lineaddtlinfodict = lineaddtlinfodict;
                this.line = line;
            }
            /// <summary>
            /// The dictionary indexer throws KeyNotFoundException when the branch's BranchID has no
            /// entry.
            /// </summary>
            public override bool Invoke(OscillationDetector od)
            {
                // Names are compared ordinally and case-sensitively.
                return string.Equals(od.AnalyticName, lineaddtlinfodict[line.BranchID].mwodName);
            }
        }
        [Serializable]
        internal sealed class ADODNameMatcher : FSharpFunc<OscillationDetector, bool>
        {
            public Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict;

            public BranchInfo line;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ADODNameMatcher(Dictionary<string, BranchAdditionalInfo> lineaddtlinfodict, BranchInfo line)
            {
                this.lineaddtlinfodict = lineaddtlinfodict;
                this.line = line;
            }
            public override bool Invoke(OscillationDetector od)
            {
                // This matches the MWODNameMatcher comparison, but against adodName instead of
                // mwodName.
                return string.Equals(od.AnalyticName, lineaddtlinfodict[line.BranchID].adodName);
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
                // Find returns the first detector that matches. It throws KeyNotFoundException
                // when none matches, so every branch needs both of its named detectors in allods.
                var mwod = SeqModule.Find(new MWODNameMatcher(lineaddtlinfodict, line), allods);
                // This detector is stored next to the names from FAlarmDefinitions, while the mwod
                // detector goes with MWAlarmDefinitions.
                var fod = SeqModule.Find(new ADODNameMatcher(lineaddtlinfodict, line), allods);
                // Assigning through the indexer replaces any store already held for this BranchID,
                // so a repeated branch keeps only its last store.
                ods[line.BranchID] = new ODStore(line.BranchID, mwod, GetAlarmParamNames(line.MWAlarmDefinitions), fod, GetAlarmParamNames(line.FAlarmDefinitions), line.AlarmLogic);
                return null;
            }
        }
        [Serializable]
        internal sealed class OscillationSourceLocationCompute : FSharpFunc<DateTime, Telsavik.MAS.Result>
        {
            public OscillationSourceLocationParamDefinition paramOSL;

            /// <summary>
            /// This attribute hides the dictionary from debugger variable windows.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Dictionary<string, ODStore> ods;

            [System.Diagnostics.DebuggerNonUserCode]
            internal OscillationSourceLocationCompute(OscillationSourceLocationParamDefinition paramOSL, Dictionary<string, ODStore> ods)
            {
                this.paramOSL = paramOSL;
                this.ods = ods;
            }
            public override Telsavik.MAS.Result Invoke(DateTime t)
            {
                // The time t is the only per-call input. The parameters and stores are fixed by
                // the constructor.
                return Implementation.oslAlgorithmCompute(paramOSL, ods, t);
            }
        }
    }
}
