/*
 * Tests the configuration layer of the Telsavik MAS library. The builder tests follow one pattern.
 * Each builds a valid definition and checks the values or defaults the builder fills in. It then
 * feeds variants through Rejects, which expects a MASConfigurationException. Builder factories
 * such as good return a fresh builder on every call, so one variant's With calls never reach the
 * next. The XML test writes each definition under one culture and reads it back under another. The
 * validator test copies GoodConfig, adds a single fault and checks the messages that come back.
 * The last test checks that the SHA-256 hash follows changes to the configuration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Telsavik.MAS.Configuration;
using Xunit;
using static MAS.TestPlan.Tests.Defs;

namespace MAS.TestPlan.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Taking Func&lt;object&gt; lets a case hand in either a Build() result or the builder
        /// returned by a With...Entry call, so a case can show a fault refused at entry time.
        /// Assert.Throws requires that exact exception type, so a subclass or any other exception
        /// fails the case.
        /// </summary>
        private static void Rejects(Func<object> build)
        {
            Assert.Throws<MASConfigurationException>(build);
        }

        [Fact]
        public void InputSignal_BuildsGoodAndRejectsBad()
        {
            // Input passes PolarDegrees by default. The next assertions show the builder keeps it
            // for kVLN but gives Rectangular for Generic units.
            var sig = Input("V1", InputSignalUnits.kVLN, 60);
            Assert.Equal(60, sig.SampleRate);
            Assert.Equal(InputSignalCoordinateSystem.PolarDegrees, sig.CoordinateSystem);
            Assert.Equal(InputSignalCoordinateSystem.Rectangular, Input("G", InputSignalUnits.Generic).CoordinateSystem);
            // Each variant leaves out or breaks one thing: no name, no units, a rate of 40 (30 and
            // 60 are accepted above), and a low bound of 5 above a high bound of 1.
            Rejects(() => new InputSignalDefinition.Builder().WithUnits(InputSignalUnits.A).WithSampleRate(30).Build());
            Rejects(() => new InputSignalDefinition.Builder().WithName("x").WithSampleRate(30).Build());
            Rejects(() => new InputSignalDefinition.Builder().WithName("x").WithUnits(InputSignalUnits.A).WithSampleRate(40).Build());
            Rejects(() => new InputSignalDefinition.Builder().WithName("x").WithUnits(InputSignalUnits.A).WithSampleRate(30).WithLoBound(5).WithHiBound(1).Build());
        }

        [Fact]
        public void DerivedSignal_BuildsGoodAndRejectsBad()
        {
            // An Angle signal is built from one input, so the second input given here is dropped
            // and Item2 reads null.
            var ang = new DerivedSignalDefinition.Builder().WithName("a").WithType(DerivedSignalType.Angle).WithFormulaEntry("V", "I", 1).Build();
            Assert.Null(ang.Formula[0].Item2);
            // When the first input is empty and the second is set, the builder moves "V" into
            // Item1 for a one-input type.
            var moved = new DerivedSignalDefinition.Builder().WithName("m").WithType(DerivedSignalType.Magnitude).WithFormulaEntry("", "V", 1).Build();
            Assert.Equal("V", moved.Formula[0].Item1);
            // The refused cases in order are: no name, no type, no formula entry, a NaN factor, an
            // MW entry with no second input, an MVar entry with an empty first input, and an Angle
            // entry with no input at all.
            Rejects(() => new DerivedSignalDefinition.Builder().WithType(DerivedSignalType.MW).WithFormulaEntry("V", "I", 1).Build());
            Rejects(() => new DerivedSignalDefinition.Builder().WithName("p").WithFormulaEntry("V", "I", 1).Build());
            Rejects(() => new DerivedSignalDefinition.Builder().WithName("p").WithType(DerivedSignalType.MW).Build());
            Rejects(() => new DerivedSignalDefinition.Builder().WithName("p").WithType(DerivedSignalType.MW).WithFormulaEntry("V", "I", double.NaN).Build());
            Rejects(() => new DerivedSignalDefinition.Builder().WithName("p").WithType(DerivedSignalType.MW).WithFormulaEntry("V", null, 1).Build());
            Rejects(() => new DerivedSignalDefinition.Builder().WithName("p").WithType(DerivedSignalType.MVar).WithFormulaEntry("", "I", 1).Build());
            Rejects(() => new DerivedSignalDefinition.Builder().WithName("p").WithType(DerivedSignalType.Angle).WithFormulaEntry("", null, 1).Build());
        }

        [Fact]
        public void EmbeddedAlarm_BuildsGoodAndRejectsBad()
        {
            // This is a definite-time alarm on band 2 with pickup 1 and delay 5, which builds.
            // Every case below changes one setting.
            Func<EmbeddedAlarmParamDefinition.Builder> good = () => new EmbeddedAlarmParamDefinition.Builder().WithName("al")
                .WithTarget(EmbeddedAlarmTarget.ODBand2RMSEnergy).WithAlgorithm(EmbeddedAlarmAlgorithmType.DefiniteTime).WithPickup(1).WithDefiniteTimeDelayTime(5);
            // No IEEE characteristic is set, so this reads the builder's default.
            Assert.Equal(IEEECurveCharacteristic.Moderately, good().Build().IEEECharacteristic);
            Rejects(() => good().WithName(" ").Build());
            // Casting 0 gives a target and an algorithm that none of the named values used here
            // stand for, and both are refused.
            Rejects(() => good().WithTarget((EmbeddedAlarmTarget)0).Build());
            Rejects(() => good().WithAlgorithm((EmbeddedAlarmAlgorithmType)0).Build());
            // A bad-data threshold of 0 and one of 100.1 are both refused, while the 35 default
            // read in the XML test builds.
            Rejects(() => good().WithBadDataThreshold(0).Build());
            Rejects(() => good().WithBadDataThreshold(100.1).Build());
            Rejects(() => good().WithPickup(0).Build());
            Rejects(() => good().WithDefiniteTimeDelayTime(0.5).Build());
            Rejects(() => good().WithMaximumDelayFactor(0.5).Build());
            // Under IEEECurve these two lines pin the delay boundary: 2 is refused and 2.01
            // builds, with everything else as in good.
            Rejects(() => good().WithAlgorithm(EmbeddedAlarmAlgorithmType.IEEECurve).WithDefiniteTimeDelayTime(2).Build());
            good().WithAlgorithm(EmbeddedAlarmAlgorithmType.IEEECurve).WithDefiniteTimeDelayTime(2.01).Build();
            // Pickup is 1 and delay is 5 here. A1 = 2 with T1 = 5 is refused, and so is A1 = 1
            // with T1 = 10. The point-defined alarm in the XML test builds with A1 3 over pickup 2
            // and T1 8 over delay 4.
            Rejects(() => good().WithAlgorithm(EmbeddedAlarmAlgorithmType.PointDefined).WithA1InverseTimePoint(2).WithT1InverseTimePoint(5).Build());
            Rejects(() => good().WithAlgorithm(EmbeddedAlarmAlgorithmType.PointDefined).WithA1InverseTimePoint(1).WithT1InverseTimePoint(10).Build());
        }

        [Fact]
        public void OscillationDetector_BuildsGoodClampsAndRejectsBad()
        {
            // The resolution values read back are not the ones passed in. The test fixes what the
            // builder makes of them.
            var od = new OscillationDetectorParamDefinition.Builder().WithName("od").WithDerivedSignalName("P")
                .WithSpectralResolutionValues(0.3, 0.001, 0.5, 0.5).Build();
            Assert.Equal(double.PositiveInfinity, od.SpectralResolution.Item1);
            Assert.Equal(0.01953125, od.SpectralResolution.Item2);
            // The one derived-signal name given becomes a one-entry target list.
            Assert.Equal(new List<string> { "P" }, od.TargetDerivedSignalNames);
            // These cases are refused: no name, no derived signal, and a NaN among the resolution
            // values.
            Rejects(() => new OscillationDetectorParamDefinition.Builder().WithDerivedSignalName("P").Build());
            Rejects(() => new OscillationDetectorParamDefinition.Builder().WithName("od").Build());
            Rejects(() => new OscillationDetectorParamDefinition.Builder().WithName("od").WithDerivedSignalName("P").WithSpectralResolutionValues(0.01, 0.1, double.NaN, 1).Build());
            // an alarm added to a detector made from a template, or after a build, stays out of the others
            var template = Detector("t", "P", DefiniteAlarm("a", EmbeddedAlarmTarget.ODBand1RMSEnergy, 1));
            // The template gives its alarm "a", and then name and signal are set over it. The same
            // builder is used again after its first Build.
            var builder = new OscillationDetectorParamDefinition.Builder().WithTemplate(template).WithName("u").WithDerivedSignalName("P");
            var first = builder.Build();
            var second = builder.WithAlarm(DefiniteAlarm("b", EmbeddedAlarmTarget.ODBand2RMSEnergy, 1)).Build();
            // Alarm "b" was added after first was built. The counts come out as 1 for the
            // template, 1 for first and 2 for second (a and b).
            Assert.Single(template.EmbeddedAlarms);
            Assert.Single(first.EmbeddedAlarms);
            Assert.Equal(2, second.EmbeddedAlarms.Count);
        }

        [Fact]
        public void ModeMeter_BuildsGoodAndRejectsBad()
        {
            // This mode meter uses signal P, bounds 0.1 to 1.0 and one 10-minute window with
            // trigger 0. It builds as is.
            Func<ModeMeterParamDefinition.Builder> good = () => new ModeMeterParamDefinition.Builder().WithName("mm")
                .WithDerivedSignalNamesForModeEstimation(new[] { "P" }).WithLoFrequencyBound(0.1).WithHiFrequencyBound(1.0)
                .WithWindowParameters(new[] { Window(10, 0) });
            // Three windows go in and one comes out. It holds two estimator entries, the two that
            // a single Window carries, not four from the duplicated 10-minute window.
            var mm = good().WithWindowParameters(new[] { Window(50, 0), Window(10, 0), Window(10, 0) }).Build();
            Assert.Single(mm.WindowParameters);
            Assert.Equal(2, mm.WindowParameters[0].EstimatorParameters.Count);
            // An empty window list is not refused. The build gives a single window of size 20.
            Assert.Equal(20, good().WithWindowParameters(new ModeEstimatorWindowParameters[0]).Build().WindowParameters[0].WindowSize);
            Rejects(() => good().WithName("").Build());
            Rejects(() => good().WithDerivedSignalNamesForModeEstimation(new string[0]).Build());
            // Bounds of 0.05 and 7.5 are refused on their own. A high bound of 2.0 is refused
            // together with a 10-minute window, though 1.0 with that window builds.
            Rejects(() => good().WithLoFrequencyBound(0.05).Build());
            Rejects(() => good().WithHiFrequencyBound(7.5).Build());
            Rejects(() => good().WithHiFrequencyBound(2.0).WithWindowParameters(new[] { Window(10, 0) }).Build());
            // Both pairs are refused when the low value is above the high one: bad-data 50 over
            // 20, and frequency 0.9 over 0.8.
            Rejects(() => good().WithBadDataThresholdLo(50).WithBadDataThresholdHi(20).Build());
            Rejects(() => good().WithLoFrequencyBound(0.9).WithHiFrequencyBound(0.8).Build());
            Rejects(() => good().WithMaxDamping(0).Build());
            Rejects(() => good().WithMinEnergy(0).Build());
            // A shape with first value 1.0 is refused. The XML test builds the same lists with
            // 0.3.
            Rejects(() => good().WithShapeParameters(new ModeShapeParameters(1.0, new[] { "P" }, new[] { "P" })).Build());
            // A trigger of -1 is refused.
            Rejects(() => good().WithWindowParameters(new[] { Window(10, -1) }).Build());
            // Windows 5/1 and 10/2 are refused, while the XML test's 5/2.5 and 10/1 build.
            Rejects(() => good().WithWindowParameters(new[] { Window(5, 1), Window(10, 2) }).Build());
            // This shape names Q, which is not in good's estimation list, and it is refused.
            Rejects(() => good().WithShapeParameters(new ModeShapeParameters(new[] { "P" }, new[] { "Q" })).Build());
        }

        /// <summary>
        /// Both alarms are on by default. Clearing mw or f shows which alarm each logic operator
        /// needs.
        /// </summary>
        private static LineInfo Line(string id, AlarmLogicOperators logic, bool mw = true, bool f = true)
        {
            var b = new LineInfo.Builder().WithLineID(id).WithVInput("V").WithIInput("I").WithAlarmLogic(logic);
            if (mw) b.WithMWAlarmDefinition(DefiniteAlarm("mw", EmbeddedAlarmTarget.ODBand2RMSEnergy, 1));
            if (f) b.WithFAlarmDefinition(DefiniteAlarm("f", EmbeddedAlarmTarget.ODBand2RMSEnergy, 1));
            return b.Build();
        }

        [Fact]
        public void EnergyFlow_BuildsGoodAndRejectsBad()
        {
            // An MWOnly line without an F alarm and an ADOnly line without an MW alarm are both
            // accepted.
            var ef = new EnergyFlowParamDefinition.Builder().WithName("ef").WithLines(new[] { Line("L1", AlarmLogicOperators.MWOnly, f: false), Line("L2", AlarmLogicOperators.ADOnly, mw: false) }).Build();
            Assert.Equal(2, ef.Lines.Count);
            // The refused builds are: no name, no lines, and the line ID L1 used twice.
            Rejects(() => new EnergyFlowParamDefinition.Builder().WithLines(new[] { Line("L1", AlarmLogicOperators.AND) }).Build());
            Rejects(() => new EnergyFlowParamDefinition.Builder().WithName("ef").Build());
            Rejects(() => new EnergyFlowParamDefinition.Builder().WithName("ef").WithLines(new[] { Line("L1", AlarmLogicOperators.AND), Line("L1", AlarmLogicOperators.AND) }).Build());
            // No Build is called in these cases, so the refusal must come from WithLineInfoEntry
            // itself. AND needs both alarms and MWOnly needs the MW alarm.
            Rejects(() => new EnergyFlowParamDefinition.Builder().WithName("ef").WithLineInfoEntry(Line("L1", AlarmLogicOperators.AND, f: false)));
            Rejects(() => new EnergyFlowParamDefinition.Builder().WithName("ef").WithLineInfoEntry(Line("L1", AlarmLogicOperators.MWOnly, mw: false)));
            // This line has no V input, alarm logic or alarms. The lambda covers both building the
            // line and entering it, so either step may throw.
            Rejects(() => new EnergyFlowParamDefinition.Builder().WithName("ef").WithLineInfoEntry(new LineInfo.Builder().WithLineID("L").WithIInput("I").Build()));
        }

        /// <summary>
        /// Every branch gets only an MW alarm. With AND logic that is too little, as the
        /// BranchInfoEntry case below shows.
        /// </summary>
        private static BranchInfo Branch(string id, AlarmLogicOperators logic, params string[] groups)
        {
            return new BranchInfo.Builder().WithBranchID(id).WithVInput("V").WithIInput("I").WithAlarmLogic(logic)
                .WithMWAlarmDefinition(DefiniteAlarm("mw", EmbeddedAlarmTarget.ODBand2RMSEnergy, 1)).WithGroupMembers(groups).Build();
        }

        [Fact]
        public void OscillationSourceLocation_BuildsGoodAndRejectsBad()
        {
            // B1 lists North. B2 lists South and "default" in lower case.
            var osl = new OscillationSourceLocationParamDefinition.Builder().WithName("osl")
                .WithBranches(new[] { Branch("B1", AlarmLogicOperators.MWOnly, "North"), Branch("B2", AlarmLogicOperators.MWOnly, "South", "default") }).Build();
            // The group set holds "Default" once with a capital D. It appears even though only B2
            // named it, and only in lower case.
            Assert.Equal(new[] { "Default", "North", "South" }, osl.Groups.OrderBy(g => g));
            // B1 never named Default, yet its membership includes it.
            Assert.Contains("Default", osl.Branches[0].GroupMembership);
            // The refused cases are: no name, no branches, the ID B1 used twice, AND with only an
            // MW alarm (refused at entry), and an empty branch ID.
            Rejects(() => new OscillationSourceLocationParamDefinition.Builder().WithBranches(new[] { Branch("B1", AlarmLogicOperators.MWOnly) }).Build());
            Rejects(() => new OscillationSourceLocationParamDefinition.Builder().WithName("osl").Build());
            Rejects(() => new OscillationSourceLocationParamDefinition.Builder().WithName("osl").WithBranches(new[] { Branch("B1", AlarmLogicOperators.MWOnly), Branch("B1", AlarmLogicOperators.MWOnly) }).Build());
            Rejects(() => new OscillationSourceLocationParamDefinition.Builder().WithName("osl").WithBranchInfoEntry(Branch("B1", AlarmLogicOperators.AND)));
            Rejects(() => new OscillationSourceLocationParamDefinition.Builder().WithName("osl").WithBranchInfoEntry(Branch("", AlarmLogicOperators.MWOnly)));
        }

        [Fact]
        public void InverseTimeAlarm_BuildsGoodAndRejectsBad()
        {
            // This inverse-time alarm targets od, band 2, with A0 1, A1 2 and A2 4, and it builds.
            Func<InverseTimeAlarmParamDefinition.Builder> good = () => new InverseTimeAlarmParamDefinition.Builder().WithName("ita")
                .WithTargetInputName("od").WithTargetInputType(InverseTimeAlarmInputType.OscillationDetector).WithTargetInputSubType(InverseTimeAlarmSubType.ODBand2)
                .WithA0MinAlarmLevel(1).WithA1InverseTimePoint(2).WithA2DefiniteTimeAlarmLevel(4);
            // The target input name is carried into the list of target analytics.
            Assert.Equal(new List<string> { "od" }, good().Build().TargetAnalyticNames);
            // A NaN A1 builds.
            good().WithA1InverseTimePoint(double.NaN).Build();
            Rejects(() => good().WithName(null).Build());
            Rejects(() => good().WithTargetInputName("").Build());
            Rejects(() => good().WithTargetInputType(InverseTimeAlarmInputType.None).Build());
            Rejects(() => good().WithTargetInputSubType(InverseTimeAlarmSubType.None).Build());
            // Each case changes one setting from good: a bad-data threshold of 0, a T0 of -1, a T2
            // of 120, A0 raised to A1's 2, A2 lowered to A1's 2, and A1 moved to 3 with A0 1 and
            // A2 4 kept.
            Rejects(() => good().WithBadDataThreshold(0).Build());
            Rejects(() => good().WithT0AlertDelayTime(-1).Build());
            Rejects(() => good().WithT2DefiniteTimeDelayTime(120).Build());
            Rejects(() => good().WithA0MinAlarmLevel(2).Build());
            Rejects(() => good().WithA2DefiniteTimeAlarmLevel(2).Build());
            Rejects(() => good().WithA1InverseTimePoint(3).Build());
        }

        [Fact]
        public void EveryDefinition_RoundTripsThroughXml()
        {
            // These two alarms use the IEEECurve and PointDefined settings that the definite-time
            // helper never writes, so those fields are round-tripped as well.
            var ieee = new EmbeddedAlarmParamDefinition.Builder().WithName("ie").WithTarget(EmbeddedAlarmTarget.ODBand3RMSEnergy)
                .WithAlgorithm(EmbeddedAlarmAlgorithmType.IEEECurve).WithPickup(2).WithDefiniteTimeDelayTime(4)
                .WithIEEECharacteristic(IEEECurveCharacteristic.Extremely).WithMaximumDelayFactor(3).Build();
            var pd = new EmbeddedAlarmParamDefinition.Builder().WithName("pd").WithTarget(EmbeddedAlarmTarget.ODBand1RMSEnergy)
                .WithAlgorithm(EmbeddedAlarmAlgorithmType.PointDefined).WithPickup(2).WithDefiniteTimeDelayTime(4)
                .WithA1InverseTimePoint(3).WithT1InverseTimePoint(8).WithMaximumDelayFactor(6).Build();
            var mm = ModeMeter("mm", new[] { "P1", "P2" }, 0.1, 1.0, new[] { Window(5, 2.5), Window(10, 1) },
                new ModeShapeParameters(0.3, new[] { "P1" }, new[] { "P1" }));
            // Each entry pairs a definition with the OfXml reader of its own type. The order
            // matters, because Skip(7).Take(2) below picks the energy-flow and source-location
            // entries.
            var cases = new List<Tuple<IMASConfigElement, Func<XElement, IMASConfigElement>>>
            {
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(new InputSignalDefinition.Builder().WithName("V").WithUnits(InputSignalUnits.kVLL)
                    .WithCoordinates(InputSignalCoordinateSystem.PolarDegrees).WithSampleRate(50).WithLoBound(0.5).WithHiBound(999.5).Build(), InputSignalDefinition.OfXml),
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(new DerivedSignalDefinition.Builder().WithName("P").WithType(DerivedSignalType.MW).WithFormulaEntry("V", "I", 0.5).Build(), DerivedSignalDefinition.OfXml),
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(Derived("F", DerivedSignalType.AngleDerivative, "V"), DerivedSignalDefinition.OfXml),
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(ieee, EmbeddedAlarmParamDefinition.OfXml),
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(pd, EmbeddedAlarmParamDefinition.OfXml),
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(Detector("od", "P", DefiniteAlarm("a", EmbeddedAlarmTarget.ODBand4RMSEnergy, 3)), OscillationDetectorParamDefinition.OfXml),
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(mm, ModeMeterParamDefinition.OfXml),
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(new EnergyFlowParamDefinition.Builder().WithName("ef").WithLines(new[] { Line("L1", AlarmLogicOperators.AND) }).Build(), EnergyFlowParamDefinition.OfXml),
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(new OscillationSourceLocationParamDefinition.Builder().WithName("osl").WithBranches(new[] { Branch("B1", AlarmLogicOperators.MWOnly, "N") }).Build(), OscillationSourceLocationParamDefinition.OfXml),
                Tuple.Create<IMASConfigElement, Func<XElement, IMASConfigElement>>(new InverseTimeAlarmParamDefinition.Builder().WithName("ita").WithTargetInputName("od")
                    .WithTargetInputType(InverseTimeAlarmInputType.OscillationDetector).WithTargetInputSubType(InverseTimeAlarmSubType.ODBand4)
                    .WithA0MinAlarmLevel(1.5).WithA1InverseTimePoint(2).WithA2DefiniteTimeAlarmLevel(4).Build(), InverseTimeAlarmParamDefinition.OfXml),
            };
            // written where the decimal separator is a comma, read where it is a point, and the other way
            var culture = CultureInfo.CurrentCulture;
            // CurrentCulture belongs to the running thread. The finally puts it back even if an
            // assertion fails, so no later test on this thread runs under de-DE.
            try
            {
                // Each case runs in both directions, de-DE then en-US and en-US then de-DE.
                foreach (var c in cases)
                foreach (var cultures in new[] { new[] { "de-DE", "en-US" }, new[] { "en-US", "de-DE" } })
                {
                    CultureInfo.CurrentCulture = new CultureInfo(cultures[0]);
                    // The XML is written under cultures[0] and read under cultures[1].
                    var xml = c.Item1.ToXml();
                    CultureInfo.CurrentCulture = new CultureInfo(cultures[1]);
                    var back = c.Item2(xml);
                    Assert.Equal(c.Item1.Name, back.Name);
                    // The XML is compared as text. If numbers followed the current culture, 0.5
                    // would be written "0,5" under de-DE and "0.5" under en-US, and this
                    // comparison would fail.
                    Assert.Equal(xml.ToString(), back.ToXml().ToString());
                }
            }
            finally { CultureInfo.CurrentCulture = culture; }
            // The point-defined alarm's factor of 6 survives reading.
            Assert.Equal(6, ((EmbeddedAlarmParamDefinition)EmbeddedAlarmParamDefinition.OfXml(pd.ToXml())).MaximumDelayFactor);
            // no bad data threshold: the 35 % default; an alarm logic that names no operator: refused
            var nothreshold = pd.ToXml();
            nothreshold.Element("baddatathreshold").Remove();
            Assert.Equal(35, EmbeddedAlarmParamDefinition.OfXml(nothreshold).BadDataThreshold);
            // These are the energy-flow and source-location entries, the only two with an
            // alarmlogic element.
            foreach (var c in cases.Skip(7).Take(2))
            {
                var misspelt = c.Item1.ToXml();
                // Single() also requires exactly one alarmlogic element, which holds because each
                // definition has one line or branch.
                misspelt.Descendants("alarmlogic").Single().Value = "andd";
                Rejects(() => c.Item2(misspelt));
            }
        }

        private static TestConfiguration GoodConfig()
        {
            var cfg = new TestConfiguration();
            cfg.InputSignalDefinitions.AddRange(new[] { Input("V", InputSignalUnits.kVLN), Input("I", InputSignalUnits.A) });
            cfg.DerivedSignalDefinitions.Add(Derived("P", DerivedSignalType.MW, "V", "I"));
            cfg.AnalyticParamDefinitions.Add(Detector("od", "P"));
            return cfg;
        }

        [Fact]
        public void Validator_ReportsEachKindOfFault()
        {
            // The baseline has to be clean. Otherwise the Single() calls below would count a
            // message that is always there.
            Assert.Empty(Validator.Validate(GoodConfig()));

            var dupin = GoodConfig();
            // Adding one fault gives exactly one message, which names the repeated input.
            dupin.InputSignalDefinitions.Add(Input("V", InputSignalUnits.kVLN));
            Assert.Contains("duplicate name 'V'", Validator.Validate(dupin).Single().Message);

            var dupana = GoodConfig();
            dupana.AnalyticParamDefinitions.Add(Detector("od", "P"));
            Assert.Contains("duplicate name 'od'", Validator.Validate(dupana).Single().Message);

            var unknown = GoodConfig();
            // Q reads from X, which is neither an input nor a derived signal.
            unknown.DerivedSignalDefinitions.Add(Derived("Q", DerivedSignalType.Magnitude, "X"));
            Assert.Contains("'X'", Validator.Validate(unknown).Single().Message);

            var swapped = GoodConfig();
            swapped.DerivedSignalDefinitions[0] = Derived("P", DerivedSignalType.MW, "I", "V");
            Assert.Equal(2, Validator.Validate(swapped).Count(m => m.Severity == ValidationMessage.SeverityLevel.Error));

            var mixed = GoodConfig();
            mixed.InputSignalDefinitions[1] = Input("I", InputSignalUnits.A, 50);
            Assert.Contains(Validator.Validate(mixed), m => m.Message.Contains("must also be"));

            var nods = GoodConfig();
            // A detector on an undefined signal gives exactly one message naming it.
            nods.AnalyticParamDefinitions.Add(Detector("od2", "missing"));
            Assert.Contains("'missing'", Validator.Validate(nods).Single().Message);

            var noprobe = GoodConfig();
            // A null probing signal is allowed and gives no message.
            noprobe.AnalyticParamDefinitions.Add(new ModeMeterParamDefinition.Builder().WithName("mm").WithDerivedSignalNamesForModeEstimation(new[] { "P" })
                .WithLoFrequencyBound(0.2).WithHiFrequencyBound(1.0).WithDerivedSignalNameForProbingSignal(null).Build());
            Assert.Empty(Validator.Validate(noprobe));

            // a warning stops neither the later derived signals' checks nor the analytics'
            var warned = GoodConfig();
            // The threshold moves from TestConfiguration's 45 to 0.5.
            warned.AngleJumpThreshold = 0.5;
            warned.AnalyticParamDefinitions.Add(Detector("od2", "missing"));
            Assert.Contains(Validator.Validate(warned), m => m.Message.Contains("'missing'"));
            // Q is added after the warning case and is still checked.
            warned.DerivedSignalDefinitions.Add(Derived("Q", DerivedSignalType.MW, "I", "V"));
            Assert.Contains(Validator.Validate(warned), m => m.Message.Contains("improper input signal 'I'"));
        }

        [Fact]
        public void Hash_ChangesWithTheDefinition()
        {
            // A SHA-256 digest written as hexadecimal is 64 characters long.
            var a = Validator.GetHashSha256(GoodConfig());
            Assert.Equal(64, a.Length);
            // Two configurations built apart with equal content hash the same.
            Assert.Equal(a, Validator.GetHashSha256(GoodConfig()));
            var changed = GoodConfig();
            // Only V's sample rate changes, from 30 to 60, and that alone changes the hash.
            changed.InputSignalDefinitions[0] = Input("V", InputSignalUnits.kVLN, 60);
            Assert.NotEqual(a, Validator.GetHashSha256(changed));
        }
    }
}
