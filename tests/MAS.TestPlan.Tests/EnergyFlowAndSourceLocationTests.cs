/*
 * Drives the energy-flow meter, ODStore and source location with synthetic signals. LinesRig keeps
 * a shared dictionary of derived signals, and each one gets an oscillation detector. Feed writes
 * 30 samples per signal for each second, loads every detector and takes its result, then loads the
 * analytic under test. Each line has an MW end and an F end. Naming follows "id end", "id end OD"
 * and "id end alarm", so the tests can build their name tables to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Telsavik.MAS;
using Telsavik.MAS.Configuration;
using Telsavik.MAS.EnergyFlowMeter;
using Telsavik.MAS.OscillationDetector;
using Telsavik.MAS.OscillationSourceLocation;
using Xunit;
using static MAS.TestPlan.Tests.Defs;

namespace MAS.TestPlan.Tests
{
    /// <summary>Several 30 sps derived signals, each with a detector, loaded second by second as the engine does.</summary>
    internal sealed class LinesRig
    {
        /// <summary>
        /// This one dictionary is handed to every detector and analytic. Feed overwrites its sample
        /// arrays in place.
        /// </summary>
        internal readonly Dictionary<string, DerivedSignal> Signals = new Dictionary<string, DerivedSignal>();
        internal readonly Dictionary<string, Func<double, double>> Fns = new Dictionary<string, Func<double, double>>();
        internal readonly List<OscillationDetector> Detectors = new List<OscillationDetector>();
        /// <summary>
        /// This counts the seconds fed so far. Sample times and time stamps continue from it across
        /// Feed calls.
        /// </summary>
        internal int Second;
        private static readonly InputSignalDefinition[] Inputs = { Input("V", InputSignalUnits.kVLN), Input("I", InputSignalUnits.A) };

        /// <summary>A line's MW and angle-derivative signals with a detector each, alarming in band 2 above 0.3.</summary>
        internal void AddLine(string id, Func<double, double> mw, Func<double, double> f)
        {
            foreach (var end in new[] { Tuple.Create("MW", mw), Tuple.Create("F", f) })
            {
                string sig = id + " " + end.Item1;
                // Both ends are declared as MW of V and I. Feed writes Data and IsBadData
                // directly.
                Signals[sig] = new DerivedSignal(Derived(sig, DerivedSignalType.MW, "V", "I"), Inputs);
                Fns[sig] = end.Item2;
                // The detector is named "id end OD", which the Names tables in the tests look up.
                Detectors.Add(new OscillationDetector(Detector(sig + " OD", sig, Alarms(id, end.Item1)), Signals));
            }
        }

        internal static EmbeddedAlarmParamDefinition[] Alarms(string id, string end)
        {
            // One definite-time alarm on band 2 with pickup 0.3 and a 1-second delay.
            return new[] { DefiniteAlarm(id + " " + end + " alarm", EmbeddedAlarmTarget.ODBand2RMSEnergy, 0.3, 1) };
        }

        /// <summary>
        /// Each loop pass is one second. Signals are filled first, then every detector is loaded
        /// and queried, and only then each analytic. Each analytic is therefore loaded after all
        /// detectors have produced their results for that second.
        /// </summary>
        internal void Feed(int seconds, params Analytic[] after)
        {
            for (int s = 0; s < seconds; s++, Second++)
            {
                foreach (var kvp in Signals)
                    for (int k = 0; k < 30; k++)
                    {
                        // Sample k of second s is taken at s + k/30. For example, Second 2 and k
                        // 15 give t = 2.5.
                        kvp.Value.Data[k] = Fns[kvp.Key](Second + k / 30.0);
                        kvp.Value.IsBadData[k] = false;
                    }
                var t = DetectorRig.Start.AddSeconds(Second);
                foreach (var od in Detectors) od.LoadInputs(t, Signals);
                foreach (var od in Detectors) od.GetResult();
                foreach (var a in after) a.LoadInputs(t, Signals);
            }
        }

        /// <summary>
        /// The seed is fixed, so runs repeat. The Random lives in the closure, so the noise depends
        /// on how many calls came before, not on t. Values lie within ±amplitude/2 of plus(t).
        /// </summary>
        internal static Func<double, double> Noise(int seed, double amplitude, Func<double, double> plus = null)
        {
            var rnd = new Random(seed);
            return t => amplitude * (rnd.NextDouble() - 0.5) + (plus == null ? 0 : plus(t));
        }
    }

    public class EnergyFlowTests
    {
        private static LineInfo Line(string id, AlarmLogicOperators logic = AlarmLogicOperators.MWOnly)
        {
            return new LineInfo.Builder().WithLineID(id).WithVInput("V").WithIInput("I").WithAlarmLogic(logic)
                .WithMWAlarmDefinitions(LinesRig.Alarms(id, "MW")).WithFAlarmDefinitions(LinesRig.Alarms(id, "F")).Build();
        }

        private static Dictionary<string, LineAdditionalInfo> Names(params string[] ids)
        {
            // These names follow the rig's pattern, such as "L1 MW" and "L1 MW OD", so the meter
            // finds each line's signals and detectors.
            return ids.ToDictionary(id => id, id => new LineAdditionalInfo(id) { MWDSigName = id + " MW", MWODName = id + " MW OD", ADDSigName = id + " F", ADODName = id + " F OD" });
        }

        [Fact]
        public void OscillationInBand2_GivesSignedFlowsOnAlarmedLinesAndNaNElsewhere()
        {
            var rig = new LinesRig();
            rig.AddLine("L1", DetectorRig.Sine(2.0, 0.5), DetectorRig.Sine(1.0, 0.5));
            // L2's F end is written out as the negative of a 0.5 Hz sine.
            rig.AddLine("L2", DetectorRig.Sine(2.0, 0.5), t => -Math.Sin(2 * Math.PI * 0.5 * t));
            rig.AddLine("L3", LinesRig.Noise(1, 0.1), LinesRig.Noise(2, 0.1));
            var def = new EnergyFlowParamDefinition.Builder().WithName("ef").WithLines(new[] { Line("L1"), Line("L2"), Line("L3") }).Build();
            var ef = new EnergyFlowMeter(def, rig.Detectors.ToArray(), Names("L1", "L2", "L3"));
            // The meter runs for 90 seconds, loaded after the detectors each second.
            rig.Feed(90, ef);
            var r = (EFResult)ef.GetResult();

            // Band 2 is reported at 0.5 Hz. The bands with no alarm give NaN.
            Assert.Equal(0.5, r.Band2F, 9);
            Assert.True(double.IsNaN(r.Band1F) && double.IsNaN(r.Band3F) && double.IsNaN(r.Band4F));
            var l1 = r.EFLineResults["L1"].Band2Flow;
            var l2 = r.EFLineResults["L2"].Band2Flow;
            Assert.True(l1.Alarm && l2.Alarm);
            // 0.1 x (2 / sqrt 2) x (1 / sqrt 2) x cos(angle difference)
            Assert.InRange(l1.EnergyFlow, 0.09, 0.11);
            Assert.InRange(l2.EnergyFlow, -0.11, -0.09);
            foreach (var line in new[] { "L1", "L2" })
            {
                var flows = r.EFLineResults[line];
                // Single() picks the one spectrum point at 0.5 Hz from each end. The flow is then
                // computed again from its magnitudes and angles to nine places.
                var s = flows.Signal_S.Band2Energy.Spectrum.Single(b => Math.Abs(b.Frequency - 0.5) < 1e-9);
                var f = flows.Signal_R.Band2Energy.Spectrum.Single(b => Math.Abs(b.Frequency - 0.5) < 1e-9);
                Assert.Equal(0.1 * s.MagnitudeOfOscillationEnergy * f.MagnitudeOfOscillationEnergy * Math.Cos(f.AngleOfOscillationEnergy - s.AngleOfOscillationEnergy), flows.Band2Flow.EnergyFlow, 9);
            }
            // The noise-only line does not alarm, and its flow is NaN rather than 0. Band 1 is NaN
            // even on an alarming line.
            Assert.False(r.EFLineResults["L3"].Band2Flow.Alarm);
            Assert.True(double.IsNaN(r.EFLineResults["L3"].Band2Flow.EnergyFlow));
            Assert.True(double.IsNaN(r.EFLineResults["L1"].Band1Flow.EnergyFlow));
        }

        [Fact]
        public void ODStore_JoinsTheTwoAlarmsByItsLogic()
        {
            var rig = new LinesRig();
            // Only the MW end carries the oscillation. The F end is noise.
            rig.AddLine("L", DetectorRig.Sine(2.0, 0.5), LinesRig.Noise(3, 0.1));
            rig.Feed(90);
            // Array slots 0 to 3 stand for bands 1 to 4. Only band 2 names an alarm, and BandAlarm
            // gives false for a null slot.
            var names = new[] { null, FSharpOption<string>.Some("L MW alarm"), null, null };
            var fnames = new[] { null, FSharpOption<string>.Some("L F alarm"), null, null };
            Func<AlarmLogicOperators, ODStore> store = logic => new ODStore("L", rig.Detectors[0], names, rig.Detectors[1], fnames, logic);
            // The MW alarm is set and the F alarm is not. So MWOnly gives true while ADOnly and
            // AND give false.
            Assert.True(store(AlarmLogicOperators.MWOnly).GetAlarm(2));
            Assert.False(store(AlarmLogicOperators.ADOnly).GetAlarm(2));
            Assert.False(store(AlarmLogicOperators.AND).GetAlarm(2));
            Assert.False(store(AlarmLogicOperators.MWOnly).GetAlarm(1));   // no alarm named for band 1
            // both ends alarm: AND holds
            var both = new ODStore("L", rig.Detectors[0], names, rig.Detectors[0], names, AlarmLogicOperators.AND);
            Assert.True(both.GetAlarm(2));
            // GetResults hands back the detector's result object itself.
            Assert.Same(rig.Detectors[0].GetResult(), store(AlarmLogicOperators.AND).GetResults().Item1);
        }
    }

    public class SourceLocationTests
    {
        private static BranchInfo Branch(string id, string group)
        {
            return new BranchInfo.Builder().WithBranchID(id).WithVInput("V").WithIInput("I")
                .WithMWAlarmDefinitions(LinesRig.Alarms(id, "MW")).WithFAlarmDefinitions(LinesRig.Alarms(id, "F")).WithGroupMember(group).Build();
        }

        /// <summary>
        /// B1 (North) carries a 0.5 Hz mode under noise on both ends. B2 (South) gets the signals
        /// passed in. Both branches alarm through the rig's band-2 definitions.
        /// </summary>
        private static OSLResult Run(Func<double, double> southMW, Func<double, double> southF)
        {
            var rig = new LinesRig();
            rig.AddLine("B1", LinesRig.Noise(4, 0.1, DetectorRig.Sine(2.0, 0.5)), LinesRig.Noise(5, 0.1, DetectorRig.Sine(1.0, 0.5)));
            rig.AddLine("B2", southMW, southF);
            var def = new OscillationSourceLocationParamDefinition.Builder().WithName("osl").WithBranches(new[] { Branch("B1", "North"), Branch("B2", "South") }).Build();
            var names = new[] { "B1", "B2" }.ToDictionary(id => id, id => new BranchAdditionalInfo(id) { MWODName = id + " MW OD", ADODName = id + " F OD" });
            var osl = new OscillationSourceLocation(def, rig.Detectors.ToArray(), names);
            rig.Feed(90, osl);
            var r = (OSLResult)osl.GetResult();
            // With 90 seconds at 0.5 Hz, only band 2 has entries. Bands 1 and 3 are empty.
            Assert.Equal(new[] { "B1", "B2" }, r.OscillationDetectors.Keys.OrderBy(k => k));
            Assert.Empty(r.Band1Results);
            Assert.Empty(r.Band3Results);
            return r;
        }

        [Fact]
        public void AlarmingGroupIsReportedAtTheSourceFrequency_OtherGroupParticipatesOnlyWithAPeak()
        {
            // South carries the same mode at 15 % of the amplitude: a peak, but below the alarm pickup
            var r = Run(LinesRig.Noise(6, 0.1, DetectorRig.Sine(0.3, 0.5)), LinesRig.Noise(7, 0.1, DetectorRig.Sine(-0.15, 0.5)));
            // There is one band-2 entry, keyed by frequency.
            var entry = Assert.Single(r.Band2Results);
            Assert.Equal(0.5, entry.Item1, 9);
            var north = entry.Item2.Single(g => g.GroupName == "North");
            Assert.True(north.IsAlarm && north.IsParticipant);
            Assert.True(north.BranchFlows.Single().EnergyFlow > 0.05);
            var south = entry.Item2.Single(g => g.GroupName == "South");
            Assert.False(south.IsAlarm);
            Assert.True(south.IsParticipant);
            Assert.Equal("B2", south.BranchFlows.Single().BranchID);
            Assert.True(south.BranchFlows.Single().EnergyFlow < 0);
            // Default holds both branches, because each branch is placed in it, and it counts as
            // alarming.
            var dflt = entry.Item2.Single(g => g.GroupName == "Default");
            Assert.True(dflt.IsAlarm);
            Assert.Equal(2, dflt.BranchFlows.Count);

            // South carries noise alone: not a participant, and its flows are zero
            r = Run(LinesRig.Noise(6, 0.1), LinesRig.Noise(7, 0.1));
            // With noise alone, South neither alarms nor takes part. Its flow is exactly 0.0,
            // unlike the NaN the energy-flow meter gives.
            south = Assert.Single(r.Band2Results).Item2.Single(g => g.GroupName == "South");
            Assert.False(south.IsParticipant || south.IsAlarm);
            Assert.Equal(0.0, south.BranchFlows.Single().EnergyFlow);
        }
    }
}
