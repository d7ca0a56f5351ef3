/*
 * Looks up or builds the derived-signal and oscillation-detector definitions that the engine's
 * constructor wires up for each energy-flow line and source-location branch. The Find methods
 * search the supplied definitions and return null when nothing fits, and the engine then calls the
 * matching Create method and adds the result to its own dictionaries. Each Create method starts
 * from a name built from the branch identifier. When that name is already a key in the dictionary
 * it is given, the method uses a fresh GUID string instead, so a new definition does not reuse a
 * name in that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.Engine
{
    internal static class HelperMethods
    {
        // Order of precedence of DerivedSignal choice:
        // (1) choose an existing DerivedSignal that matches the specified voltage and current inputs
        // (2) if not found, create a DerivedSignal using a name corresponding to a specified format

        internal static DerivedSignalDefinition FindMWDSig(string vinput, string iinput, Dictionary<string,DerivedSignalDefinition> dsigdefs)
        {
            // Stays null when no definition matches, which tells the caller to create one.
            DerivedSignalDefinition ret = null;
            try {
                // A match needs type MW and exactly one formula entry whose first item equals the
                // voltage input and whose second item equals the current input. List.Find returns
                // the first such definition in the dictionary's enumeration order.
                ret = dsigdefs.Values.ToList().Find(def => def.Type == DerivedSignalType.MW && def.Formula.Count == 1 && def.Formula.First().Item1 == vinput && def.Formula.First().Item2 == iinput);
            } catch { }
            return ret;
        }

        internal static DerivedSignalDefinition FindADDSig(string vinput, Dictionary<string, DerivedSignalDefinition> dsigdefs)
        {
            DerivedSignalDefinition ret = null;
            try {
                // Only the voltage input is compared, because CreateADDSig builds an
                // AngleDerivative entry with a null second item. The definition must still have
                // exactly one formula entry.
                ret = dsigdefs.Values.ToList().Find(def => def.Type == DerivedSignalType.AngleDerivative && def.Formula.Count == 1 && def.Formula.First().Item1 == vinput);
            } catch { }
            return ret;
        }

        internal static OscillationDetectorParamDefinition FindMWOD(List<OscillationDetectorParamDefinition> oddefs)
        {
            return null;
        }

        internal static OscillationDetectorParamDefinition FindFOD(List<OscillationDetectorParamDefinition> oddefs)
        {
            return null;
        }

        /// <summary>
        /// Builds an MW definition with one formula entry pairing the voltage and current names,
        /// with 1.0 as its third value. The dictionary is only read here, and the caller adds the
        /// result. Example: branch "L1" gives "L1 MW for Energy Flow", or a GUID string if that key
        /// already exists.
        /// </summary>
        internal static DerivedSignalDefinition CreateMWDSig(string branchname, string vname, string iname, Dictionary<string, DerivedSignalDefinition> dsigdefs)
        {
            string provname = branchname + " MW for Energy Flow";
            if (dsigdefs.ContainsKey(provname))
            {
                // The GUID replaces the whole name, so the branch identifier no longer appears in
                // it. The new name is not checked against the dictionary again.
                provname = Guid.NewGuid().ToString();
            }
            return new DerivedSignalDefinition.Builder()
                .WithName(provname)
                .WithType(DerivedSignalType.MW)
                .WithFormulaEntry(vname, iname, 1.0)
                .Build();
        }

        /// <summary>
        /// Follows the same naming scheme as CreateMWDSig. Its single formula entry holds only the
        /// voltage name and a null second item, which is the shape FindADDSig matches.
        /// </summary>
        internal static DerivedSignalDefinition CreateADDSig(string branchname, string vname, Dictionary<string, DerivedSignalDefinition> dsigdefs)
        {
            string provname = branchname + " AngleDerivative for Energy Flow";
            if (dsigdefs.ContainsKey(provname))
            {
                provname = Guid.NewGuid().ToString();
            }
            return new DerivedSignalDefinition.Builder()
                .WithName(provname)
                .WithType(DerivedSignalType.AngleDerivative)
                .WithFormulaEntry(vname, null, 1.0)
                .Build();
        }

        /// <summary>
        /// Builds a detector on the named derived signal and adds each supplied alarm in sequence
        /// order; an empty alarm sequence gives a detector with no alarms. The name is checked
        /// against the analytic definitions, because the engine stores detectors in its analytic
        /// dictionary.
        /// </summary>
        internal static OscillationDetectorParamDefinition CreateMWODDef(string branchname, string dsigname, IEnumerable<EmbeddedAlarmParamDefinition> mwalarms, Dictionary<string, AnalyticParamDefinition> adefs)
        {
            string provname = "MW OD for Energy Flow: " + branchname;
            if (adefs.ContainsKey(provname))
            {
                provname = Guid.NewGuid().ToString();
            }
            OscillationDetectorParamDefinition.Builder mwodbuilder = new OscillationDetectorParamDefinition.Builder()
                .WithName(provname)
                .WithDerivedSignalName(dsigname)
                .WithSpectralResolution(new Tuple<double, double, double, double>(0.005, 0.05, 0.5, 0.5));
            foreach (EmbeddedAlarmParamDefinition mwalarm in mwalarms)
            {
                mwodbuilder.WithAlarm(mwalarm);
            }
            return mwodbuilder.Build();
        }

        /// <summary>
        /// Matches CreateMWODDef except for the name prefix and the alarm set, and it uses the same
        /// four spectral-resolution values.
        /// </summary>
        internal static OscillationDetectorParamDefinition CreateADODDef(string branchname, string dsigname, IEnumerable<EmbeddedAlarmParamDefinition> falarms, Dictionary<string, AnalyticParamDefinition> adefs)
        {
            string provname = "AngleDerivative OD for Energy Flow: " + branchname;
            if (adefs.ContainsKey(provname))
            {
                provname = Guid.NewGuid().ToString();
            }
            OscillationDetectorParamDefinition.Builder fodbuilder = new OscillationDetectorParamDefinition.Builder()
                .WithName(provname)
                .WithDerivedSignalName(dsigname)
                .WithSpectralResolution(new Tuple<double, double, double, double>(0.005, 0.05, 0.5, 0.5));
            foreach (EmbeddedAlarmParamDefinition falarm in falarms)
            {
                fodbuilder.WithAlarm(falarm);
            }
            return fodbuilder.Build();
        }
    }
}
