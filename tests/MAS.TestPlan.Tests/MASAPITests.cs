/*
 * Drives the monitoring engine end to end through MASAPI. Each test builds a configuration with
 * the Defs helpers, constructs the API and registers a Host for one or more report kinds. It then
 * feeds synthetic phasors, one second at a time through Host.Feed or as longer blocks through
 * Host.Block and LoadSignals. Host keeps every report it is handed in a list per kind, so the
 * tests assert on how many reports arrived, their timestamps and the contents of chosen ones.
 * Every phasor is a closed-form function of time in seconds, so each run sees the same samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavik.MAS;
using Telsavik.MAS.Configuration;
using Xunit;
using static MAS.TestPlan.Tests.Defs;

namespace MAS.TestPlan.Tests
{
    /// <summary>The host's side: report callbacks that keep what they receive.</summary>
    internal sealed class Host : IODReportable, IMMReportable, IEFReportable, IOSLReportable, IITAReportable
    {
        /// <summary>
        /// One list per report kind. Each callback appends the dictionary it is given, keyed by
        /// analytic name, so index i is the (i+1)-th report of that kind and Last() is the newest.
        /// </summary>
        internal readonly List<IDictionary<string, OscillationDetectorResult>> OD = new List<IDictionary<string, OscillationDetectorResult>>();
        internal readonly List<IDictionary<string, ModeMeterResult>> MM = new List<IDictionary<string, ModeMeterResult>>();
        internal readonly List<IDictionary<string, EnergyFlowResult>> EF = new List<IDictionary<string, EnergyFlowResult>>();
        internal readonly List<IDictionary<string, OscillationSourceLocationResult>> OSL = new List<IDictionary<string, OscillationSourceLocationResult>>();
        internal readonly List<IDictionary<string, InverseTimeAlarmResult>> ITA = new List<IDictionary<string, InverseTimeAlarmResult>>();
        public void Report(IDictionary<string, OscillationDetectorResult> result) { OD.Add(result); }
        public void Report(IDictionary<string, ModeMeterResult> result) { MM.Add(result); }
        public void Report(IDictionary<string, EnergyFlowResult> result) { EF.Add(result); }
        public void Report(IDictionary<string, OscillationSourceLocationResult> result) { OSL.Add(result); }
        public void Report(IDictionary<string, InverseTimeAlarmResult> result) { ITA.Add(result); }

        /// <summary>
        /// Registers this host for all five report kinds at the same rate, so one instance collects
        /// every kind into its own list.
        /// </summary>
        internal void SetAll(MASAPI api, int rate)
        {
            api.SetODCallback(rate, this);
            api.SetMMCallback(rate, this);
            api.SetEFCallback(rate, this);
            api.SetOSLCallback(rate, this);
            api.SetITACallback(rate, this);
        }

        /// <summary>Seconds [from, from + n) of polar phasors (magnitude, degrees) at 30 sps as one block.</summary>
        internal static List<InputSignal> Block(int from, int n, Dictionary<string, Func<double, Tuple<double, double>>> phasors)
        {
            // Builds one InputSignal per dictionary entry with 30 samples per second and every
            // invalid flag false. Sample k is taken at time from + k/30, so Block(7, 2, …) gives
            // 60 samples spanning 7 s to just under 9 s. The tuple's two items become the signal's
            // two parts, so the same helper serves polar or rectangular inputs.
            var block = new List<InputSignal>();
            foreach (var kvp in phasors)
            {
                double[] p1 = new double[30 * n], p2 = new double[30 * n];
                for (int k = 0; k < p1.Length; k++)
                {
                    var v = kvp.Value(from + k / 30.0);
                    p1[k] = v.Item1;
                    p2[k] = v.Item2;
                }
                block.Add(new InputSignal(kvp.Key, p1, p2, new bool[p1.Length]));
            }
            return block;
        }

        /// <summary>
        /// Makes one LoadSignals call per second, stamped DetectorRig.Start plus s. Feeding 0 to 79
        /// s therefore makes 80 calls, each with a one-second block.
        /// </summary>
        internal static void Feed(MASAPI api, int from, int seconds, Dictionary<string, Func<double, Tuple<double, double>>> phasors)
        {
            for (int s = from; s < from + seconds; s++) api.LoadSignals(DetectorRig.Start.AddSeconds(s), Block(s, 1, phasors));
        }
    }

    /// <summary>
    /// Each test builds its own MASAPI and Host, so no state is shared between tests.
    /// </summary>
    public class MASAPITests
    {
        /// <summary>
        /// Builds a (magnitude, degrees) pair; the preset test reuses it for (real, imaginary)
        /// pairs.
        /// </summary>
        private static Tuple<double, double> P(double mag, double deg) { return Tuple.Create(mag, deg); }

        /// <summary>
        /// Unit sine at freq Hz, 0.5 by default, evaluated at t seconds.
        /// </summary>
        private static double Swing(double t, double freq = 0.5) { return Math.Sin(2 * Math.PI * freq * t); }

        /// <summary>Two lines at 30 sps swinging at 0.5 Hz, the second line's power against its angle derivative.</summary>
        private static Dictionary<string, Func<double, Tuple<double, double>>> TwoLines()
        {
            // Both voltages carry the same 0.06 degree swing at 0.5 Hz. The current magnitudes
            // swing by ±2 % as cos(πt), also 0.5 Hz, with opposite signs on the two lines. The
            // energy-flow test expects this to show as L1 positive and L2 negative.
            return new Dictionary<string, Func<double, Tuple<double, double>>>
            {
                { "V1", t => P(230, -10 + 0.06 * Swing(t)) },
                { "I1", t => P(1000 * (1 + 0.02 * Math.Cos(Math.PI * t)), -10) },
                { "V2", t => P(230, -20 + 0.06 * Swing(t)) },
                { "I2", t => P(1000 * (1 - 0.02 * Math.Cos(Math.PI * t)), -20) },
            };
        }

        /// <summary>
        /// Definite-time alarm on band-2 RMS energy with the given pickup; the last argument is 5
        /// for every alarm built here.
        /// </summary>
        private static EmbeddedAlarmParamDefinition Alarm(string name, double pickup)
        {
            return DefiniteAlarm(name, EmbeddedAlarmTarget.ODBand2RMSEnergy, pickup, 5);
        }

        private static TestConfiguration TwoLineConfig(bool withDerived)
        {
            var cfg = new TestConfiguration { AngleJumpThreshold = 0 };
            // V1, I1, V2 and I2 are added in both variants, because energy flow and source
            // location read them directly.
            foreach (var l in new[] { "1", "2" })
            {
                cfg.InputSignalDefinitions.Add(Input("V" + l, InputSignalUnits.kVLN));
                cfg.InputSignalDefinitions.Add(Input("I" + l, InputSignalUnits.A));
            }
            // Only this variant adds the MW signals, the band-2 detector on P1, the mode meter
            // over P1 and P2, and the inverse-time alarm. The alarm reads band 2 of "OD P1" by
            // name, so it depends on that detector being present. Without this branch the
            // configuration holds only EF and OSL.
            if (withDerived)
            {
                cfg.DerivedSignalDefinitions.Add(Derived("P1", DerivedSignalType.MW, "V1", "I1"));
                cfg.DerivedSignalDefinitions.Add(Derived("P2", DerivedSignalType.MW, "V2", "I2"));
                cfg.AnalyticParamDefinitions.Add(Detector("OD P1", "P1", Alarm("P1 band 2", 2.0)));
                cfg.AnalyticParamDefinitions.Add(ModeMeter("MM", new[] { "P1", "P2" }, 0.1, 1.0, new[] { Window(1, 0) }));
                cfg.AnalyticParamDefinitions.Add(new InverseTimeAlarmParamDefinition.Builder().WithName("ITA").WithTargetInputName("OD P1")
                    .WithTargetInputType(InverseTimeAlarmInputType.OscillationDetector).WithTargetInputSubType(InverseTimeAlarmSubType.ODBand2)
                    .WithT0AlertDelayTime(5).WithT1InverseTimePoint(20).WithT2DefiniteTimeDelayTime(10)
                    .WithA0MinAlarmLevel(2).WithA1InverseTimePoint(5).WithA2DefiniteTimeAlarmLevel(20).Build());
            }
            // Energy flow over lines L1 and L2, each using AND logic over its MW and F alarms. The
            // first test expects the constructor to add, for each line, its own MW and
            // AngleDerivative signals and a detector on each.
            cfg.AnalyticParamDefinitions.Add(new EnergyFlowParamDefinition.Builder().WithName("EF").WithLines(new[] { "1", "2" }.Select(l =>
                new LineInfo.Builder().WithLineID("L" + l).WithVInput("V" + l).WithIInput("I" + l).WithAlarmLogic(AlarmLogicOperators.AND)
                    .WithMWAlarmDefinition(Alarm("L" + l + " MW", 2.0)).WithFAlarmDefinition(Alarm("L" + l + " F", 1.0)).Build())).Build());
            // Source location over the same inputs as branches B1 and B2, placed in the groups
            // North and South so a test can pick each branch out by group name.
            cfg.AnalyticParamDefinitions.Add(new OscillationSourceLocationParamDefinition.Builder().WithName("OSL").WithBranches(new[] { "1", "2" }.Select(l =>
                new BranchInfo.Builder().WithBranchID("B" + l).WithVInput("V" + l).WithIInput("I" + l).WithAlarmLogic(AlarmLogicOperators.AND)
                    .WithMWAlarmDefinition(Alarm("B" + l + " MW", 2.0)).WithFAlarmDefinition(Alarm("B" + l + " F", 1.0))
                    .WithGroupMember(l == "1" ? "North" : "South").Build())).Build());
            return cfg;
        }

        [Fact]
        public void EnergyFlowAndSourceLocation_RunThroughTheEngineWithSignedFlows()
        {
            var api = new MASAPI(TwoLineConfig(false));
            foreach (var l in new[] { "L1", "L2" })
            {
                Assert.True(api.DerivedSignalDefinitions.ContainsKey(l + " MW for Energy Flow"));
                Assert.True(api.DerivedSignalDefinitions.ContainsKey(l + " AngleDerivative for Energy Flow"));
                Assert.True(api.AnalyticParamDefinitions.ContainsKey("MW OD for Energy Flow: " + l));
                Assert.True(api.AnalyticParamDefinitions.ContainsKey("AngleDerivative OD for Energy Flow: " + l));
            }
            var host = new Host();
            api.SetEFCallback(1, host);
            api.SetOSLCallback(1, host);
            // 80 loads at rate 1, so both lists gain one report per second and Last() reflects the
            // whole history.
            Host.Feed(api, 0, 80, TwoLines());

            var ef = host.EF.Last()["EF"];
            Assert.Equal(0.5, ef.Band2EnergyFlows.Frequency, 9);
            Assert.True(ef.Band2EnergyFlows.EnergyFlows["L1"] > 1.0);
            Assert.True(ef.Band2EnergyFlows.EnergyFlows["L2"] < -1.0);
            var osl = host.OSL.Last()["OSL"];
            // Assert.Single fails unless band 2 holds exactly one frequency, then deconstructs it
            // into that frequency and its groups.
            var (freq, groups) = Assert.Single(osl.GetOscillationFreqs(2));
            Assert.Equal(0.5, freq, 9);
            Assert.True(groups.Single(g => g.GroupName == "North").Branches.Single().DissipatingEnergyFlow > 1.0);
            Assert.True(groups.Single(g => g.GroupName == "South").Branches.Single().DissipatingEnergyFlow < -1.0);
            // Queried by the "Default" name at that frequency, the result must hold exactly two
            // entries.
            Assert.Equal(2, osl.GetOscillationEnergyFlows(2, freq, "Default").Count);
        }

        /// <summary>
        /// At rate 10, each kind must be reported once per 10 s, and after its Reset method no
        /// further periodic reports may arrive.
        /// </summary>
        [Fact]
        public void EachCallback_GetsItsResultsAtItsRate_UntilReset()
        {
            var api = new MASAPI(TwoLineConfig(true));
            var host = new Host();
            host.SetAll(api, 10);
            Host.Feed(api, 0, 70, TwoLines());
            // reports fall on the seconds ending each 10 s period: 9, 19, ..., 69
            Assert.Equal(7, host.OD.Count);
            // results carry the end of their second
            Assert.Equal(DetectorRig.Start.AddSeconds(70), host.OD.Last()["OD P1"].TimeStamp);
            Assert.Equal(9, host.OD.Last().Count);   // OD P1 and the engine's eight line detectors
            Assert.Equal(7, host.MM.Count);
            // ResultFlags.None means no validity flag was raised, and the frequency must sit
            // within 0.05 Hz of the 0.5 Hz swing.
            Assert.Equal(ResultFlags.None, host.MM.Last()["MM"].ValidityFlags);
            Assert.InRange(host.MM.Last()["MM"].Frequency, 0.45, 0.55);
            Assert.Equal(7, host.EF.Count);
            Assert.Equal(7, host.OSL.Count);
            // At least the seven periodic ITA reports are required, with more allowed; the newest
            // must show the alarm raised.
            Assert.True(host.ITA.Count >= 7);
            Assert.True(host.ITA.Last()["ITA"].IsAlarm);

            api.ResetODCallback();
            api.ResetMMCallback();
            api.ResetEFCallback();
            api.ResetOSLCallback();
            api.ResetITACallback();
            Host.Feed(api, 70, 20, TwoLines());
            Assert.Equal(7, host.OD.Count);
            Assert.Equal(7, host.MM.Count);
            Assert.Equal(7, host.EF.Count);
            Assert.Equal(7, host.OSL.Count);
            // After the resets, 20 more seconds must add no OD, MM, EF or OSL report. ITA is only
            // required to stay under 20 reports in total, not to stay unchanged.
            Assert.True(host.ITA.Count < 20);
        }

        /// <summary>
        /// The 600 s rate exceeds the 80 s fed, so no periodic report time is reached and every ITA
        /// report received must be a state change. At least one must be an alert, and the newest
        /// must be an alarm.
        /// </summary>
        [Fact]
        public void InverseTimeAlarm_ReportsAStateChangeBetweenReportTimes()
        {
            var api = new MASAPI(TwoLineConfig(true));
            var host = new Host();
            api.SetITACallback(600, host);
            Host.Feed(api, 0, 80, TwoLines());
            Assert.NotEmpty(host.ITA);
            Assert.All(host.ITA, r => Assert.True(r["ITA"].IsStateChange));
            Assert.Contains(host.ITA, r => r["ITA"].IsAlert);
            Assert.True(host.ITA.Last()["ITA"].IsAlarm);
        }

        /// <summary>
        /// One detector whose band-2 alarm must keep counting time above pickup every second, even
        /// though the detector is read only every 10 s.
        /// </summary>
        [Fact]
        public void EmbeddedAlarm_AdvancesEverySecond_WhenOnlyASlowReportReadsTheDetector()
        {
            var cfg = new TestConfiguration();
            cfg.InputSignalDefinitions.AddRange(new[] { Input("V", InputSignalUnits.kVLN), Input("I", InputSignalUnits.A) });
            cfg.DerivedSignalDefinitions.Add(Derived("P", DerivedSignalType.MW, "V", "I"));
            cfg.AnalyticParamDefinitions.Add(Detector("od", "P", DefiniteAlarm("b2", EmbeddedAlarmTarget.ODBand2RMSEnergy, 2.0, 15)));
            var api = new MASAPI(cfg);
            var host = new Host();
            api.SetODCallback(10, host);
            // 300 MW, from 60 s on swinging by 6 MW at 0.5 Hz: band 2 then reads about 4.2
            Host.Feed(api, 0, 120, new Dictionary<string, Func<double, Tuple<double, double>>> { { "V", t => P(100, 0) }, { "I", t => P(1000 * (1 + (t < 60 ? 0 : 0.02 * Swing(t))), 0) } });
            // 120 s at rate 10 give 12 entries, with index i stamped 10(i+1) s.
            var band2 = host.OD.Select(r => r["od"].Band2Energy).ToList();
            // reports end seconds 10, 20, ...: the band is primed and quiet in the sixth, the last before the swing
            Assert.True(band2[5].RMSEnergy < 2.0 && band2[5].PercentInvalidData == 0);
            // The search starts at index 6, the first report holding swinging samples. The first
            // entry above pickup must leave at least two later reports to check.
            int above = band2.FindIndex(6, b => b.RMSEnergy > 2.0);
            Assert.InRange(above, 6, band2.Count - 3);
            // at most 10 s above pickup: not yet; 20 s and more: tripped
            Assert.False(band2[above].Alarms["b2"]);
            // From two reports after the first one above pickup, which is 20 s or more later,
            // every entry must show the alarm set.
            Assert.All(band2.Skip(above + 2), b => Assert.True(b.Alarms["b2"]));
        }

        /// <summary>
        /// LoadSignals must cut a long block into one-second steps and fill a gap before a late
        /// block with data marked invalid. Calls it rejects must change neither the reports nor
        /// CurrentTime.
        /// </summary>
        [Fact]
        public void LoadSignals_SplitsBlocksFillsGapsAndIgnoresBadBlocks()
        {
            var cfg = new TestConfiguration();
            cfg.InputSignalDefinitions.AddRange(new[] { Input("V", InputSignalUnits.kVLN), Input("I", InputSignalUnits.A) });
            cfg.DerivedSignalDefinitions.Add(Derived("P", DerivedSignalType.MW, "V", "I"));
            cfg.AnalyticParamDefinitions.Add(Detector("od", "P"));
            var api = new MASAPI(cfg);
            var host = new Host();
            api.SetODCallback(1, host);
            var phasors = new Dictionary<string, Func<double, Tuple<double, double>>> { { "V", t => P(100, 0) }, { "I", t => P(1000, 10 * Swing(t, 10)) } };

            // One 5 s block of 150 samples must give five reports, stamped 1 to 5 s, and move
            // CurrentTime to 5 s. The current's angle swings 10 degrees at 10 Hz throughout.
            api.LoadSignals(DetectorRig.Start, Host.Block(0, 5, phasors));
            Assert.Equal(Enumerable.Range(1, 5).Select(s => DetectorRig.Start.AddSeconds(s)), host.OD.Select(r => r["od"].TimeStamp));
            Assert.Equal(DetectorRig.Start.AddSeconds(5), api.CurrentTime);
            Assert.Equal(0.0, host.OD.Last()["od"].Band4Energy.PercentInvalidData);

            // a block that starts 2 s late: the gap is filled and shows as invalid data
            api.LoadSignals(DetectorRig.Start.AddSeconds(7), Host.Block(7, 2, phasors));
            // Seconds 5 and 6 are filled and seconds 7 and 8 loaded, so four more reports stamped
            // 6 to 9 s arrive.
            Assert.Equal(Enumerable.Range(1, 9).Select(s => DetectorRig.Start.AddSeconds(s)), host.OD.Select(r => r["od"].TimeStamp));
            // band 4 looks back 91 samples: the two filled seconds are 60 of them
            Assert.Equal(100.0 * 60 / 91, host.OD[6]["od"].Band4Energy.PercentInvalidData, 6);
            // At 9 s the 91-sample look-back still reaches into filled second 6, so the share must
            // stay above zero.
            Assert.True(host.OD[8]["od"].Band4Energy.PercentInvalidData > 0);

            // ignored: an overlap, milliseconds, a null enumeration, less than one second
            api.LoadSignals(DetectorRig.Start.AddSeconds(6), Host.Block(6, 2, phasors));
            // Start + 9.5 s does not fall on a whole second.
            api.LoadSignals(DetectorRig.Start.AddSeconds(9).AddMilliseconds(500), Host.Block(9, 1, phasors));
            api.LoadSignals(DetectorRig.Start.AddSeconds(9), null);
            var part = Host.Block(9, 1, phasors);
            // Load swaps in 20-sample arrays, fewer than the 30 one second needs.
            foreach (var sig in part) sig.Load(sig.Part1.Take(20).ToArray(), sig.Part2.Take(20).ToArray(), new bool[20]);
            api.LoadSignals(DetectorRig.Start.AddSeconds(9), part);
            // None of the four calls may add a report or move CurrentTime off 9 s.
            Assert.Equal(9, host.OD.Count);
            Assert.Equal(DetectorRig.Start.AddSeconds(9), api.CurrentTime);

            // an empty enumeration 2 s late hands over the gap and its own second, then returns
            Assert.True(System.Threading.Tasks.Task.Run(() => api.LoadSignals(DetectorRig.Start.AddSeconds(11), new List<InputSignal>())).Wait(20000));
            Assert.Equal(DetectorRig.Start.AddSeconds(12), api.CurrentTime);
            // a block of two seconds stamped more than an hour before the engine is ignored
            int reports = host.OD.Count;
            api.LoadSignals(DetectorRig.Start.AddSeconds(12 - 3700), Host.Block(0, 2, phasors));
            Assert.Equal(reports, host.OD.Count);
            Assert.Equal(DetectorRig.Start.AddSeconds(12), api.CurrentTime);
        }

        /// <summary>
        /// Derived MW must match across voltage and current units, and the angle derivative must
        /// follow a steady offset. Magnitude must read a rectangular generic input, including one
        /// with an empty second part, and flagged current samples must not pull MW away.
        /// </summary>
        [Fact]
        public void DerivedSignals_GiveMWAndAngleDerivative()
        {
            var cfg = new TestConfiguration { AngleJumpThreshold = 0 };
            cfg.InputSignalDefinitions.AddRange(new[] { Input("V", InputSignalUnits.kVLN), Input("I", InputSignalUnits.A), Input("W", InputSignalUnits.VLL), Input("U", InputSignalUnits.VLN), Input("K", InputSignalUnits.kA) });
            cfg.InputSignalDefinitions.Add(Input("G", InputSignalUnits.Generic, 30, InputSignalCoordinateSystem.Rectangular));
            cfg.DerivedSignalDefinitions.Add(Derived("P", DerivedSignalType.MW, "V", "I"));
            cfg.DerivedSignalDefinitions.Add(Derived("F", DerivedSignalType.AngleDerivative, "V"));
            cfg.DerivedSignalDefinitions.Add(Derived("P volts kA", DerivedSignalType.MW, "W", "K"));
            cfg.DerivedSignalDefinitions.Add(Derived("P LN volts kA", DerivedSignalType.MW, "U", "K"));
            cfg.DerivedSignalDefinitions.Add(Derived("M", DerivedSignalType.Magnitude, "G"));
            foreach (var name in new[] { "P", "F", "P volts kA", "P LN volts kA", "M" })
                cfg.AnalyticParamDefinitions.Add(Detector("od " + name, name));
            var api = new MASAPI(cfg);
            // 100 kV line to neutral (173.2 kV line to line), 1000 A in phase; the voltage turns 0.01 Hz off nominal
            var phasors = new Dictionary<string, Func<double, Tuple<double, double>>> { { "V", t => P(100, 360 * 0.01 * t - 180) }, { "I", t => P(1000, 360 * 0.01 * t - 180) },
                { "W", t => P(1E5 * Math.Sqrt(3), 0) }, { "U", t => P(1E5, 0) }, { "K", t => P(1, 0) }, { "G", t => P(5, 0) } };
            // The expected 300 MW is three times 100 kV × 1000 A, with voltage and current in
            // phase.
            Host.Feed(api, 0, 3, phasors);
            Assert.Equal(3, api.DerivedSignals["P"].Count);
            Assert.All(api.DerivedSignals["P"].SelectMany(s => s.Item1), v => Assert.Equal(300.0, v, 6));
            Assert.All(api.DerivedSignals["F"].Skip(1).SelectMany(s => s.Item1), v => Assert.Equal(100.0, v, 6));
            // W is 1E5 × √3 V line to line, that is 100 kV line to neutral, and U is 1E5 V line to
            // neutral. With K at 1 kA, both must also give 300 MW.
            Assert.All(api.DerivedSignals["P volts kA"].Concat(api.DerivedSignals["P LN volts kA"]).SelectMany(s => s.Item1), v => Assert.Equal(300.0, v, 6));

            // the current bad from its second sample to the end of the second: the last good value holds;
            // a generic signal with an empty second part is read as real
            var block = Host.Block(3, 1, phasors);
            for (int k = 1; k < 30; k++) block.Single(sig => sig.Name == "I").IsInvalidData[k] = true;
            block[block.FindIndex(sig => sig.Name == "G")] = new InputSignal("G", Enumerable.Repeat(5.0, 30).ToArray(), new double[0], new bool[30]);
            api.LoadSignals(DetectorRig.Start.AddSeconds(3), block);
            // With 29 of its 30 current samples flagged, every P value in that second must stay
            // between 299 and 300.
            Assert.All(api.DerivedSignals["P"].Last().Item1, v => Assert.InRange(v, 299.0, 300.0));
            Assert.All(api.DerivedSignals["M"].SelectMany(s => s.Item1), v => Assert.Equal(5.0, v, 6));
        }

        /// <summary>
        /// For each of the four preset input types, a 2.5 Hz swing in the watched quantity must put
        /// band-3 energy above ten times band 4, with the spectrum peak at 2.5 Hz.
        /// </summary>
        [Fact]
        public void Norberix_PresetsShowAnOscillationInTheReportedBand()
        {
            // a 2.5 Hz swing (band 3) in the quantity each preset watches; rectangular coordinates
            var swing = new Dictionary<MASAPI.NorberixODInputType, Func<double, Tuple<Tuple<double, double>, Tuple<double, double>>>>
            {
                { MASAPI.NorberixODInputType.MW, t => Tuple.Create(P(400, 0), P(500 * (1 + 0.05 * Swing(t, 2.5)), 0)) },
                { MASAPI.NorberixODInputType.MVAR, t => Tuple.Create(P(400, 0), P(0, -500 * (1 + 0.05 * Swing(t, 2.5)))) },
                { MASAPI.NorberixODInputType.Vmag, t => Tuple.Create(P(400 * (1 + 0.05 * Swing(t, 2.5)), 0), P(0, 0)) },
                { MASAPI.NorberixODInputType.F, t => Tuple.Create(P(400 * Math.Cos(0.05 * Swing(t, 2.5)), 400 * Math.Sin(0.05 * Swing(t, 2.5))), P(0, 0)) },
            };
            // Pairs are (real, imaginary). MW swings the real current by 5 %, and MVAR swings the
            // negative imaginary current. Vmag swings the real voltage, and F rotates a
            // 400-magnitude voltage by 0.05 × the sine, in radians.
            foreach (var kvp in swing)
            {
                // A fresh API and Host per input type keep reports from one type out of the next;
                // its inputs are named vinput and iinput.
                var api = MASAPI.MakeNorberixAPI(kvp.Key, 30, true);
                var host = new Host();
                api.SetODCallback(1, host);
                Host.Feed(api, 0, 20, new Dictionary<string, Func<double, Tuple<double, double>>>
                    { { "vinput", t => kvp.Value(t).Item1 }, { "iinput", t => kvp.Value(t).Item2 } });
                var r = host.OD.Last()["od"];
                // The key's text in each message names the input type that failed.
                Assert.True(r.Band3Energy.RMSEnergy > 10 * r.Band4Energy.RMSEnergy, kvp.Key.ToString());
                Assert.True(r.Band3Energy.RMSEnergy > 0, kvp.Key.ToString());
                // The strongest spectrum entry must sit at 2.5 Hz to six decimal places.
                Assert.Equal(2.5, r.Band3Energy.Spectrum.OrderByDescending(b => b.MagnitudeOfOscillationEnergy).First().Frequency, 6);
            }
        }

        [Fact]
        public void AConfigurationThatFailsValidation_MakesTheConstructorThrow()
        {
            var cfg = TwoLineConfig(false);
            // V1 is already an input, so adding it again must make the constructor throw
            // MASConfigurationException.
            cfg.InputSignalDefinitions.Add(Input("V1", InputSignalUnits.kVLN));
            Assert.Throws<MASConfigurationException>(() => new MASAPI(cfg));
        }
    }
}
