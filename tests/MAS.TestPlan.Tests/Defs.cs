/*
 * Shared helpers that build definitions through the library's builders with fixed defaults. They
 * use 30 sps, polar degrees, a factor of 1.0, a 5-second delay and a window that carries both
 * estimators. TestConfiguration holds plain mutable lists, so tests can add, replace or duplicate
 * entries before validating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavik.MAS.Configuration;

namespace MAS.TestPlan.Tests
{
    /// <summary>Definitions that several tests start from, built through the library's own builders.</summary>
    internal static class Defs
    {
        /// <summary>
        /// Every input built here at the default rate runs at 30 sps.
        /// </summary>
        internal static InputSignalDefinition Input(string name, InputSignalUnits units, int rate = 30,
            InputSignalCoordinateSystem coords = InputSignalCoordinateSystem.PolarDegrees)
        {
            return new InputSignalDefinition.Builder().WithName(name).WithUnits(units).WithCoordinates(coords).WithSampleRate(rate).Build();
        }

        /// <summary>
        /// The second input may be left null for one-input types. The factor is always 1.0.
        /// </summary>
        internal static DerivedSignalDefinition Derived(string name, DerivedSignalType type, string first, string second = null)
        {
            return new DerivedSignalDefinition.Builder().WithName(name).WithType(type).WithFormulaEntry(first, second, 1.0).Build();
        }

        /// <summary>
        /// A definite-time alarm where only the name, target, pickup and delay vary.
        /// </summary>
        internal static EmbeddedAlarmParamDefinition DefiniteAlarm(string name, EmbeddedAlarmTarget target, double pickup, double delay = 5)
        {
            return new EmbeddedAlarmParamDefinition.Builder().WithName(name).WithTarget(target)
                .WithAlgorithm(EmbeddedAlarmAlgorithmType.DefiniteTime).WithPickup(pickup).WithDefiniteTimeDelayTime(delay).Build();
        }

        /// <summary>
        /// Each alarm is added in the order given. With none, the detector has no embedded alarm.
        /// </summary>
        internal static OscillationDetectorParamDefinition Detector(string name, string dsname, params EmbeddedAlarmParamDefinition[] alarms)
        {
            var b = new OscillationDetectorParamDefinition.Builder().WithName(name).WithDerivedSignalName(dsname);
            foreach (var a in alarms) b.WithAlarm(a);
            return b.Build();
        }

        /// <summary>
        /// Shape parameters are set only when given, so leaving shape out keeps the builder's own
        /// default.
        /// </summary>
        internal static ModeMeterParamDefinition ModeMeter(string name, IEnumerable<string> dsnames, double flo, double fhi,
            IEnumerable<ModeEstimatorWindowParameters> windows, ModeShapeParameters shape = null)
        {
            var b = new ModeMeterParamDefinition.Builder().WithName(name).WithDerivedSignalNamesForModeEstimation(dsnames)
                .WithLoFrequencyBound(flo).WithHiFrequencyBound(fhi).WithWindowParameters(windows);
            if (shape != null) b.WithShapeParameters(shape);
            return b.Build();
        }

        /// <summary>
        /// Every window carries one YuleWalker and one LeastSquares entry, which is why a single
        /// window shows two estimator entries.
        /// </summary>
        internal static ModeEstimatorWindowParameters Window(int minutes, double trigger)
        {
            return new ModeEstimatorWindowParameters(minutes, trigger, new ModeEstimatorAlgorithmParameters[] { new YuleWalkerParameters(), new LeastSquaresParameters() });
        }
    }

    /// <summary>The configuration a host hands in: plain lists.</summary>
    internal sealed class TestConfiguration : IMASConfiguration
    {
        public string Version { get; set; } = "1";
        public bool IsLoaded { get; set; } = true;
        public List<InputSignalDefinition> InputSignalDefinitions { get; set; } = new List<InputSignalDefinition>();
        /// <summary>
        /// The default is 45. The validator test lowers it to raise a warning.
        /// </summary>
        public double AngleJumpThreshold { get; set; } = 45;
        public List<DerivedSignalDefinition> DerivedSignalDefinitions { get; set; } = new List<DerivedSignalDefinition>();
        public List<AnalyticParamDefinition> AnalyticParamDefinitions { get; set; } = new List<AnalyticParamDefinition>();
        /// <summary>
        /// Load does no loading. It only reports IsLoaded.
        /// </summary>
        public bool Load() { return IsLoaded; }
    }
}
