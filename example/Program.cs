// Plays the part of the MATLAB host: builds a configuration, creates MASAPI, sets the five report
// callbacks, feeds synthetic phasor data second by second and prints what the callbacks receive.
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavik.MAS;
using Telsavik.MAS.Configuration;

// The optional first argument is the number of seconds to feed; int.Parse throws on non-numeric
// text.
int seconds = args.Length > 0 ? int.Parse(args[0]) : 150;
var start = new DateTime(2024, 6, 1, 12, 0, 0);

// the configuration the host hands in
var cfg = new HostConfiguration();
foreach (var line in new[] { "1", "2" })
{
    cfg.InputSignalDefinitions.Add(new InputSignalDefinition.Builder().WithName("V" + line).WithUnits(InputSignalUnits.kVLN)
        .WithCoordinates(InputSignalCoordinateSystem.PolarDegrees).WithSampleRate(30).Build());
    cfg.InputSignalDefinitions.Add(new InputSignalDefinition.Builder().WithName("I" + line).WithUnits(InputSignalUnits.A)
        .WithCoordinates(InputSignalCoordinateSystem.PolarDegrees).WithSampleRate(30).Build());
    cfg.DerivedSignalDefinitions.Add(new DerivedSignalDefinition.Builder().WithName("P" + line).WithType(DerivedSignalType.MW)
        .WithFormulaEntry("V" + line, "I" + line, 1.0).Build());
}
// Builds a definite-time alarm on band-2 RMS energy with the given pickup and a delay of 5; every
// alarm below comes from here.
Func<string, double, EmbeddedAlarmParamDefinition> alarm = (name, pickup) => new EmbeddedAlarmParamDefinition.Builder().WithName(name)
    .WithTarget(EmbeddedAlarmTarget.ODBand2RMSEnergy).WithAlgorithm(EmbeddedAlarmAlgorithmType.DefiniteTime).WithPickup(pickup).WithDefiniteTimeDelayTime(5).Build();
cfg.AnalyticParamDefinitions.Add(new OscillationDetectorParamDefinition.Builder().WithName("OD P1").WithDerivedSignalName("P1")
    .WithAlarm(alarm("P1 band 2", 2.0)).Build());
cfg.AnalyticParamDefinitions.Add(new ModeMeterParamDefinition.Builder().WithName("MM").WithDerivedSignalNamesForModeEstimation(new[] { "P1", "P2" })
    .WithLoFrequencyBound(0.1).WithHiFrequencyBound(1.0)
    .WithWindowParameters(new[] { new ModeEstimatorWindowParameters(1, 0, new ModeEstimatorAlgorithmParameters[] { new YuleWalkerParameters() }) })
    .WithShapeParameters(new ModeShapeParameters(0.5, new[] { "P1", "P2" }, new[] { "P1" })).Build());
cfg.AnalyticParamDefinitions.Add(new EnergyFlowParamDefinition.Builder().WithName("EF").WithLines(new[] { "1", "2" }.Select(l =>
    new LineInfo.Builder().WithLineID("L" + l).WithVInput("V" + l).WithIInput("I" + l).WithAlarmLogic(AlarmLogicOperators.AND)
        .WithMWAlarmDefinition(alarm("L" + l + " MW band 2", 2.0)).WithFAlarmDefinition(alarm("L" + l + " F band 2", 1.0)).Build())).Build());
// Branch B1 goes to group North and B2 to group South, so the OSL report lists two groups.
cfg.AnalyticParamDefinitions.Add(new OscillationSourceLocationParamDefinition.Builder().WithName("OSL").WithBranches(new[] { "1", "2" }.Select(l =>
    new BranchInfo.Builder().WithBranchID("B" + l).WithVInput("V" + l).WithIInput("I" + l).WithAlarmLogic(AlarmLogicOperators.AND)
        .WithMWAlarmDefinition(alarm("B" + l + " MW band 2", 2.0)).WithFAlarmDefinition(alarm("B" + l + " F band 2", 1.0))
        .WithGroupMember(l == "1" ? "North" : "South").Build())).Build());
// This reads band 2 of the "OD P1" detector defined above, so the names must match.
cfg.AnalyticParamDefinitions.Add(new InverseTimeAlarmParamDefinition.Builder().WithName("ITA").WithTargetInputName("OD P1")
    .WithTargetInputType(InverseTimeAlarmInputType.OscillationDetector).WithTargetInputSubType(InverseTimeAlarmSubType.ODBand2)
    .WithT0AlertDelayTime(5).WithT1InverseTimePoint(20).WithT2DefiniteTimeDelayTime(10)
    .WithA0MinAlarmLevel(2).WithA1InverseTimePoint(5).WithA2DefiniteTimeAlarmLevel(20).Build());

// Every definition is added before this call.
var api = new MASAPI(cfg);
// The one Printer serves all five callbacks through its Report overloads; the mode meter gets 60
// as its first argument, while the others get 30.
var printer = new Printer();
api.SetODCallback(30, printer);
api.SetMMCallback(60, printer);
api.SetEFCallback(30, printer);
api.SetOSLCallback(30, printer);
api.SetITACallback(30, printer);

// synthetic data: a forced 0.5 Hz oscillation (line 2 swings against line 1) on an ambient 0.35 Hz mode
var rnd = new Random(1);
// These are the last two outputs of the ambient process, kept outside the loop so it runs on
// across seconds.
double a1 = 0, a2 = 0;
// Pole radius and angle of a resonator at 0.35 Hz with a 5 % damping ratio at 30 samples per
// second: r = exp(-0.05 * 2π * 0.35 / 30) ≈ 0.99634 and th ≈ 0.0733 rad.
double r = Math.Exp(-0.05 * 2 * Math.PI * 0.35 / 30), th = 2 * Math.PI * 0.35 / 30;
for (int s = 0; s < seconds; s++)
{
    var block = new List<InputSignal>();
    var parts = new Dictionary<string, Tuple<double[], double[]>>();
    // Fresh 30-sample arrays each second, with Item1 holding magnitudes and Item2 holding angles.
    foreach (var name in new[] { "V1", "I1", "V2", "I2" }) parts[name] = Tuple.Create(new double[30], new double[30]);
    for (int k = 0; k < 30; k++)
    {
        // Time in seconds from start; for example, s = 2 and k = 15 give t = 2.5.
        double t = s + k / 30.0;
        // This is a second-order recursion driven by uniform noise within ±0.0001, which gives a
        // lightly damped random 0.35 Hz swing.
        double a0 = 2 * r * Math.Cos(th) * a1 - r * r * a2 + 0.0002 * (rnd.NextDouble() - 0.5);
        a2 = a1; a1 = a0;
        double forced = Math.Sin(2 * Math.PI * 0.5 * t);
        for (int l = 1; l <= 2; l++)
        {
            double sign = l == 1 ? 1 : -1;
            parts["V" + l].Item1[k] = 230.0;
            parts["V" + l].Item2[k] = -10.0 * l + 0.06 * forced;           // degrees
            // The current is 1000 A times (1 + ambient + a 2 % 0.5 Hz cosine), so it is a quarter
            // period off the voltage-angle swing.
            parts["I" + l].Item1[k] = 1000.0 * (1 + a0 + 0.02 * sign * Math.Cos(2 * Math.PI * 0.5 * t));
            parts["I" + l].Item2[k] = -10.0 * l;
        }
    }
    // new bool[30] is all false, so no sample is flagged bad.
    foreach (var kvp in parts) block.Add(new InputSignal(kvp.Key, kvp.Value.Item1, kvp.Value.Item2, new bool[30]));
    // Block s is stamped start + s seconds.
    api.LoadSignals(start.AddSeconds(s), block);
}

// one preset of the Norberix API: MW from one voltage and one current
var norberix = MASAPI.MakeNorberixAPI(MASAPI.NorberixODInputType.MW, 30, true);
norberix.SetODCallback(60, new Printer("Norberix MW"));
for (int s = 0; s < 60; s++)
{
    // va and ia stay all zero, so both phasors are purely real.
    double[] vm = new double[30], va = new double[30], im = new double[30], ia = new double[30];
    for (int k = 0; k < 30; k++)
    {
        vm[k] = 400.0;
        // A 5 % swing at 2 Hz, which is 15 samples a cycle at 30 per second, around 500.
        im[k] = 500.0 * (1 + 0.05 * Math.Sin(2 * Math.PI * 2.0 * (s + k / 30.0)));
    }
    // rectangular coordinates: real and imaginary parts
    norberix.LoadSignals(start.AddSeconds(s), new[] { new InputSignal("vinput", vm, va, new bool[30]), new InputSignal("iinput", im, ia, new bool[30]) });
}

/// <summary>The host's configuration: plain lists, loaded from the start.</summary>
sealed class HostConfiguration : IMASConfiguration
{
    public string Version { get { return "example"; } }
    /// <summary>
    /// Load has nothing to read: the lists are filled in code before MASAPI is created.
    /// </summary>
    public bool IsLoaded { get { return true; } }
    public List<InputSignalDefinition> InputSignalDefinitions { get; } = new List<InputSignalDefinition>();
    public double AngleJumpThreshold { get { return 0; } }
    public List<DerivedSignalDefinition> DerivedSignalDefinitions { get; } = new List<DerivedSignalDefinition>();
    public List<AnalyticParamDefinition> AnalyticParamDefinitions { get; } = new List<AnalyticParamDefinition>();
    public bool Load() { return true; }
}

/// <summary>The host's report callbacks: a few lines a report.</summary>
sealed class Printer : IODReportable, IMMReportable, IEFReportable, IOSLReportable, IITAReportable
{
    private readonly string prefix;
    /// <summary>
    /// An empty prefix adds nothing; any other prefix is followed by a space, as in "Norberix MW ".
    /// </summary>
    public Printer(string prefix = "") { this.prefix = prefix == "" ? "" : prefix + " "; }

    public void Report(IDictionary<string, OscillationDetectorResult> result)
    {
        // At most three detectors are printed each report; the bands give RMS to three decimals,
        // whole-number invalid percent, and every band's alarms as key=value.
        foreach (var r in result.Values.Take(3))
        {
            var bands = new[] { r.Band1Energy, r.Band2Energy, r.Band3Energy, r.Band4Energy };
            Console.WriteLine($"{prefix}OD  {r.TimeStamp:HH:mm:ss} {r.AnalyticName}: RMS " + string.Join(" ", bands.Select(b => b.RMSEnergy.ToString("F3")))
                + " | invalid % " + string.Join(" ", bands.Select(b => b.PercentInvalidData.ToString("F0")))
                + " | alarms " + string.Join(" ", bands.SelectMany(b => b.Alarms).Select(a => a.Key + "=" + a.Value)));
        }
        // For example, five detectors print three lines and then "... and 2 more detectors".
        if (result.Count > 3) Console.WriteLine($"{prefix}OD  ... and {result.Count - 3} more detectors");
    }

    public void Report(IDictionary<string, ModeMeterResult> result)
    {
        // GetLength(0) counts the rows of ModesInRange as the number of modes.
        foreach (var r in result.Values)
            Console.WriteLine($"MM  {r.TimeStamp:HH:mm:ss} {r.AnalyticName}: flags {r.ValidityFlags}, {r.Frequency:F3} Hz, damping {r.Damping:F1} %, "
                + $"{r.ModesInRange.GetLength(0)} modes in range; shape " + string.Join(" ", r.Shape.Select(x => $"{x.DerivedSignalName} {x.Magnitude:F2}/{x.Angle:F0} deg")));
    }

    public void Report(IDictionary<string, EnergyFlowResult> result)
    {
        foreach (var r in result.Values)
            Console.WriteLine($"EF  {r.TimeStamp:HH:mm:ss} {r.AnalyticName}: band 2 at {r.Band2EnergyFlows.Frequency:F2} Hz, flows "
                + string.Join(" ", r.Band2EnergyFlows.EnergyFlows.Select(f => $"{f.Key}={f.Value:F3}")));
    }

    public void Report(IDictionary<string, OscillationSourceLocationResult> result)
    {
        foreach (var r in result.Values)
            foreach (var (freq, groups) in r.GetOscillationFreqs(2))
                Console.WriteLine($"OSL {r.TimeStamp:HH:mm:ss} {r.AnalyticName}: band 2 at {freq:F2} Hz, groups "
                    + string.Join(" ", groups.Select(g => $"{g.GroupName}(alarm={g.IsAlarming}: " + string.Join(",", g.Branches.Select(b => $"{b.BranchID}={b.DissipatingEnergyFlow:F3}")) + ")")));
    }

    public void Report(IDictionary<string, InverseTimeAlarmResult> result)
    {
        foreach (var r in result.Values)
            Console.WriteLine($"ITA {r.TimeStamp:HH:mm:ss} {r.AnalyticName}: alert {r.IsAlert}, alarm {r.IsAlarm}, state change {r.IsStateChange}");
    }
}
