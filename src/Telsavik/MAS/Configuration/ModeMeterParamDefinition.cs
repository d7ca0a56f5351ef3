/*
 * Holds the checked settings for a mode meter analytic and moves them to and from XML. OfXml reads
 * each element into the nested Builder. Build then checks the collected values, fills in a default
 * window set and shape parameters when none were given, trims windows to supported sizes, and
 * throws MASConfigurationException on the first rule broken. Build also merges the estimation,
 * shape, shape reference and probe signal names into one deduplicated list for the base
 * constructor. ToXml writes the same element names OfXml reads, so a built definition can be
 * written out and read back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using Common.Logging;

namespace Telsavik.MAS.Configuration
{
    [Serializable]
    public sealed class ModeMeterParamDefinition : AnalyticParamDefinition
    {
        /// <summary>
        /// Private, so instances come only from Builder.Build. dsnames is the merged, deduplicated
        /// set of every signal name the definition refers to, not just the estimation inputs.
        /// </summary>
        private ModeMeterParamDefinition(string name, IEnumerable<string> dsnames) : base(name, dsnames) { }

        // properties

        public double BadDataThresholdLo { get; private set; }
        public double BadDataThresholdHi { get; private set; }
        /// <summary>
        /// Build assigns the builder's own list here without copying it, so two Build calls on one
        /// builder share the same list.
        /// </summary>
        public List<string> DerivedSignalNamesForModeEstimation { get; private set; }
        /// <summary>
        /// Null when OfXml found no probename element, and empty when a Builder never set it. Only
        /// a non-blank value joins the dependency list.
        /// </summary>
        public string DerivedSignalNameForProbingSignal { get; private set; }
        /// <summary>
        /// Build keeps this at or above 0.07 and below HiFrequencyBound, which itself is at most 7.
        /// </summary>
        public double LoFrequencyBound { get; private set; }
        public double HiFrequencyBound { get; private set; }
        /// <summary>
        /// Build rejects zero and negative values for both MaxDamping and MinEnergy.
        /// </summary>
        public double MaxDamping { get; private set; }
        public double MinEnergy { get; private set; }
        /// <summary>
        /// After Build this list is sorted by ascending WindowSize, with one window per size. Each
        /// size is at least 1 and at most 8 when HiFrequencyBound exceeds 1, otherwise at most 45.
        /// </summary>
        public List<ModeEstimatorWindowParameters> WindowParameters { get; private set; }
        public ModeShapeParameters ShapeParameters { get; private set; }

        // methods

        public static ModeMeterParamDefinition OfXml(XElement xel)
        {
            // Optional element: when it is missing the probe name is null, and Build leaves it out
            // of the dependencies.
            var probename = xel.Element("probename");
            // Every other element is required: a missing one throws NullReferenceException and bad
            // text throws FormatException before Build's checks run. double.Parse uses the invariant
            // culture, the same one ToXml writes with.
            var b = new ModeMeterParamDefinition.Builder()
                .WithName(xel.Element("name").Value)
                .WithBadDataThresholdLo(double.Parse(xel.Element("thresholdlo").Value, CultureInfo.InvariantCulture))
                .WithBadDataThresholdHi(double.Parse(xel.Element("thresholdhi").Value, CultureInfo.InvariantCulture))
                .WithDerivedSignalNameForProbingSignal(probename == null ? null : probename.Value)
                .WithLoFrequencyBound(double.Parse(xel.Element("flo").Value, CultureInfo.InvariantCulture))
                .WithHiFrequencyBound(double.Parse(xel.Element("fhi").Value, CultureInfo.InvariantCulture))
                .WithMaxDamping(double.Parse(xel.Element("dmax").Value, CultureInfo.InvariantCulture))
                .WithMinEnergy(double.Parse(xel.Element("emin").Value, CultureInfo.InvariantCulture));

            // Every name element under derivedsignames is read in document order, at any depth. If
            // the list comes out empty, Build throws.
            var dsnames = new List<string>();
            foreach (var itemdsname in xel.Element("derivedsignames").Descendants("name"))
            {
                dsnames.Add(itemdsname.Value);
            }
            b.WithDerivedSignalNamesForModeEstimation(dsnames);

            // A missing shapeinfo element passes null to ModeShapeParameters.OfXml, which then
            // fails on its first Element call.
            b.WithShapeParameters(ModeShapeParameters.OfXml(xel.Element("shapeinfo")));

            // Windows are read in document order. Build later keeps only the first window of each
            // size, so this order decides which duplicate survives.
            var windows = new List<ModeEstimatorWindowParameters>();
            foreach (var item in xel.Element("estimators").Descendants("window"))
            {
                windows.Add(ModeEstimatorWindowParameters.OfXml(item));
            }
            b.WithWindowParameters(windows);

            // Values that parsed can still break a rule here, and Build then throws
            // MASConfigurationException.
            return b.Build();
        }

        /// <summary>
        /// OfXml looks elements up by name, so the order they are written in here need not match
        /// the order OfXml reads them.
        /// </summary>
        public override XElement ToXml()
        {
            var top = new XElement("modemeter");
            top.Add(new XElement("name", Name));
            top.Add(new XElement("thresholdlo", BadDataThresholdLo.ToString(CultureInfo.InvariantCulture)));
            top.Add(new XElement("thresholdhi", BadDataThresholdHi.ToString(CultureInfo.InvariantCulture)));

            var namelist = new XElement("derivedsignames");
            foreach (var item in DerivedSignalNamesForModeEstimation)
            {
                var n = new XElement("name", item);
                namelist.Add(n);
            }
            top.Add(namelist);

            // A null probe name becomes an empty probename element, which OfXml reads back as an
            // empty string rather than null. Build treats both as no probe signal.
            top.Add(new XElement("probename", DerivedSignalNameForProbingSignal));
            top.Add(new XElement("flo", LoFrequencyBound.ToString(CultureInfo.InvariantCulture)));
            top.Add(new XElement("fhi", HiFrequencyBound.ToString(CultureInfo.InvariantCulture)));
            top.Add(new XElement("dmax", MaxDamping.ToString(CultureInfo.InvariantCulture)));
            top.Add(new XElement("emin", MinEnergy.ToString(CultureInfo.InvariantCulture)));

            var estimators = new XElement("estimators");
            foreach (var item in WindowParameters)
            {
                estimators.Add(item.ToXml());
            }
            top.Add(estimators);

            // Produces the shapeinfo element that OfXml hands to ModeShapeParameters.OfXml.
            top.Add(this.ShapeParameters.ToXml());

            return top;
        }

        // nested builder class

        public class Builder
        {
            /// <summary>
            /// Every rule Build breaks and every default it applies is logged as a warning here
            /// before it throws or continues.
            /// </summary>
            private ILog _log = LogManager.GetLogger("MASConfiguration");
            private string _name;
            /// <summary>
            /// Defaults apply only when a With call is skipped. OfXml always sets the thresholds,
            /// frequency bounds, damping and energy explicitly.
            /// </summary>
            private double _baddatathresholdlo = 10;
            private double _baddatathresholdhi = 35;
            private List<string> _inputsignames;
            /// <summary>
            /// Empty by default, which Build treats as no probe signal.
            /// WithDerivedSignalNameForProbingSignal may also set it to null.
            /// </summary>
            private string _probesigname = string.Empty;
            /// <summary>
            /// Both frequency bounds default to 0, so a builder that never sets them fails the 0.07
            /// lower-bound check in Build.
            /// </summary>
            private double _flo;
            private double _fhi;
            private double _dmax = 20;
            private double _emin = .001;
            /// <summary>
            /// Starts empty, and Build replaces an empty list with one default window.
            /// </summary>
            private List<ModeEstimatorWindowParameters> _windows = new List<ModeEstimatorWindowParameters>();
            /// <summary>
            /// The default shape comes from the two-argument constructor: threshold 0.25 and no
            /// shape names.
            /// </summary>
            private ModeShapeParameters _shape = new ModeShapeParameters(new List<string>(), new List<string>());

            public Builder WithName(string value)
            {
                this._name = value;
                return this;
            }

            public Builder WithBadDataThresholdLo(double value)
            {
                this._baddatathresholdlo = value;
                return this;
            }

            public Builder WithBadDataThresholdHi(double value)
            {
                this._baddatathresholdhi = value;
                return this;
            }

            public Builder WithDerivedSignalNamesForModeEstimation(IEnumerable<string> value)
            {
                // Copies the sequence, so later changes to the caller's collection do not reach
                // the builder.
                this._inputsignames = new List<string>(value);
                return this;
            }

            public Builder WithDerivedSignalNameForProbingSignal(string value)
            {
                this._probesigname = value;
                return this;
            }

            public Builder WithLoFrequencyBound(double value)
            {
                this._flo = value;
                return this;
            }

            public Builder WithHiFrequencyBound(double value)
            {
                this._fhi = value;
                return this;
            }

            public Builder WithMaxDamping(double value)
            {
                this._dmax = value;
                return this;
            }

            public Builder WithMinEnergy(double value)
            {
                this._emin = value;
                return this;
            }

            public Builder WithWindowParameters(IEnumerable<ModeEstimatorWindowParameters> value)
            {
                // Replaces any entries added earlier through WithWindowParameterEntry, which
                // appends to the current list instead.
                this._windows = new List<ModeEstimatorWindowParameters>(value);
                return this;
            }

            public Builder WithWindowParameterEntry(ModeEstimatorWindowParameters value)
            {
                // A window whose size already exists is accepted here. Build drops it later and
                // logs a warning.
                this._windows.Add(value);
                return this;
            }

            public Builder WithShapeParameters(ModeShapeParameters value)
            {
                this._shape = value;
                return this;
            }

            /// <summary>
            /// Checks run in a fixed order and stop at the first failure, which is logged and then
            /// thrown. The default window and shape are filled in before the size and estimator
            /// steps, so those steps always have something to work on. On success, the builder's
            /// own lists, the trimmed window list and the shape object become the definition's
            /// properties.
            /// </summary>
            public ModeMeterParamDefinition Build()
            {
                //
                // Invariants
                //

                //
                //      Name must not be null or empty.

                if (string.IsNullOrWhiteSpace(this._name))
                {
                    _log.Warn("Name is null or empty. Analytics must have a name.");
                    throw new MASConfigurationException("Name is null or empty.");
                }

                //
                //      DSName must not be null or empty.

                if (this._inputsignames == null || this._inputsignames.Count < 1)
                {
                    _log.WarnFormat("DerivedSignalNamesForModeEstimation cannot be empty. Failed to create mode meter '{0}'.", _name);
                    throw new MASConfigurationException("DerivedSignalNamesForModeEstimation is null or empty.");
                }

                //
                //      Flo must be greater than or equal to 0.07

                if (this._flo < .07 || double.IsNaN(this._flo))
                {
                    // Example: with no WithLoFrequencyBound call, _flo is 0, which is below 0.07,
                    // so this throws. NaN needs its own test because every comparison with NaN is
                    // false.
                    _log.WarnFormat("LoFrequencyBound is less than 0.07 or NaN. Failed to create mode meter '{0}'.", _name);
                    throw new MASConfigurationException("LoFrequencyBound is less than 0.07 Hz.");
                }

                //
                //      Fhi must be less than or equal to 7

                if (this._fhi > 7 || double.IsNaN(this._fhi))
                {
                    // A NaN bound would pass the greater-than-7 test, hence the IsNaN check. The
                    // default 0 passes here and is rejected later by the rule that the high bound
                    // must exceed the low one.
                    _log.WarnFormat("HiFrequencyBound is greater than 7.0 or NaN. Failed to create mode meter '{0}'.", _name);
                    throw new MASConfigurationException("HiFrequencyBound is more than 7 Hz.");
                }

                //
                //      Windows must exist and have at least one element in it.

                if (this._windows == null || this._windows.Count < 1)
                {
                    // The lambda form lets Common.Logging build the message only when warnings are
                    // enabled.
                    _log.Warn(m => m("WindowParameters cannot be null or empty. A set of default windows was created for mode meter '{0}'.", _name));

                    var algorithms = new List<ModeEstimatorAlgorithmParameters>()
                    {
                        new YuleWalkerParameters(),
                        new LeastSquaresParameters()
                    };

                    // The default window still goes through the size filter below, so it must fit
                    // the limit for this meter's HiFrequencyBound or Build throws.
                    var win = new ModeEstimatorWindowParameters(20, 0, algorithms);

                    this._windows = new List<ModeEstimatorWindowParameters>();
                    this._windows.Add(win);
                }

                //
                //      Shape parameters must exist.

                if (this._shape == null)
                {
                    _log.Warn(m => m("ShapeParameters cannot be null. Empty ShapeParameters list was created for mode meter '{0}'.", _name));

                    // This is the same empty shape as the field default, with threshold 0.25, so
                    // the MSCThreshold check below passes.
                    this._shape = new ModeShapeParameters(new string[] { }, new string[] { });
                }

                //
                //      Remove windows of unsupported sizes

                bool isFastModeMeter = this._fhi > 1;
                // The limit depends only on HiFrequencyBound: above 1 the meter counts as fast and
                // keeps windows up to 8, otherwise up to 45.
                int maxWinSize = this._fhi > 1 ? 8 : 45;
                // GroupBy keeps groups in first-seen order and First picks the earliest window of
                // each size, then the result is sorted ascending. Example: sizes 5, 10, 5, 0 give
                // 0, 5, 10 and a duplicate warning.
                var uniqueWindows = this._windows
                    // Pick one of each window size in case there is a duplicate
                    .GroupBy(el => el.WindowSize)
                    .Select(el => el.First())
                    .OrderBy(el => el.WindowSize)
                    .ToList();
                if (uniqueWindows.Count() < this._windows.Count())
                {
                    _log.Warn(m => m("There were one or more duplicate window sizes in mode meter '{0}'. The duplicates were ignored.", _name));
                }
                // Continuing the example, size 0 is dropped here, leaving 5 and 10.
                var positiveWindows = uniqueWindows.FindAll(el => el.WindowSize > 0);
                if (positiveWindows.Count() < uniqueWindows.Count())
                {
                    _log.Warn(m => m("Minimum window size for a mode meter is 1 minute. Windows less than 1 minute in mode meter '{0}' were ignored.", _name));
                }

                // With HiFrequencyBound 2 the limit is 8, so size 10 is dropped and only 5
                // remains. With HiFrequencyBound 0.5 both are kept.
                var supportedWindows = positiveWindows.FindAll(el => el.WindowSize <= maxWinSize);
                if (supportedWindows.Count() < positiveWindows.Count())
                {
                    _log.Warn(m => m("Maximum window size for a {0} mode meter was exceeded. Windows greater than {1} for mode meter '{2}' were ignored.", (isFastModeMeter ? "fast" : "slow"), maxWinSize, _name));
                }

                // From here on the window list is the filtered ascending list. If filtering
                // removed every window, the meter cannot be built.
                this._windows = supportedWindows;
                if (this._windows.Count < 1)
                {
                    _log.WarnFormat("WindowParameters cannot be null or empty. Failed to create mode meter '{0}'.", _name);
                    throw new MASConfigurationException("WindowParameters is null or empty.");
                }

                //
                // In case yw/ls algorithms were not in the config, add them in

                foreach (var item in this._windows)
                {
                    // Existing estimator entries are kept as given. A default YuleWalkerParameters
                    // or LeastSquaresParameters is added only when that kind is absent from the
                    // window.
                    if (!item.EstimatorParameters.Any(p => p is YuleWalkerParameters))
                    {
                        item.EstimatorParameters.Add(new YuleWalkerParameters());
                    }

                    if (!item.EstimatorParameters.Any(p => p is LeastSquaresParameters))
                    {
                        item.EstimatorParameters.Add(new LeastSquaresParameters());
                    }
                }

                //
                //      Threshold values must make sense.

                if (this._baddatathresholdhi < this._baddatathresholdlo)
                {
                    // Equal thresholds are allowed, and the defaults 10 and 35 pass.
                    _log.WarnFormat("BadDataThresholdLo is greater than BadDataThresholdHi. Failed to create mode meter '{0}'.", _name);
                    throw new MASConfigurationException("BadDataThresholdLo is greater than BadDataThresholdHi.");
                }

                //
                //      Max frequency must be greater than mix frequency

                if (this._fhi <= this._flo)
                {
                    // Equal bounds are rejected. Example: Flo 0.1 with Fhi 0.1 throws, while 0.1
                    // with 2 passes.
                    _log.WarnFormat("HiFrequencyBound is less than or equal to LoFrequencyBound. Failed to create mode meter '{0}'.", _name);
                    throw new MASConfigurationException("HiFrequencyBound is less than or equal to LoFrequencyBound.");
                }

                //
                //      MaxDamping must be greater than 0
                //

                if (this._dmax <= 0)
                {
                    // Zero is rejected as well as negatives, and the default 20 passes.
                    _log.WarnFormat("MaxDamping is less than or equal to zero. Failed to create mode meter '{0}'.", _name);
                    throw new MASConfigurationException("MaxDamping is less than or equal to zero.");
                }

                //
                //      MinEnergy must be greater than 0
                //

                if (this._emin <= 0)
                {
                    // The default 0.001 passes.
                    _log.WarnFormat("MinEnergy is less than or equal to zero. Failed to create mode meter '{0}'.", _name);
                    throw new MASConfigurationException("MinEnergy is less than or equal to zero.");
                }

                //
                //      MSCThreshold must be greater than 0 and less than 1
                //

                if (this._shape.MSCThreshold <= 0 || this._shape.MSCThreshold >= 1)
                {
                    // Both ends are excluded, and the 0.25 used when shapeinfo has no mscthreshold
                    // passes.
                    _log.WarnFormat("MSCThreshold is less than or equal to zero or greater than or equal to one. Failed to create mode meter '{0}'.", _name);
                    throw new MASConfigurationException("MSCThreshold is less than or equal to zero or greater than or equal to one.");
                }

                //
                //      For each window progressively larger window must have smaller TriggerEnergy

                double lastTriggerEnergy = Double.MaxValue;
                // Windows are walked from smallest to largest, and the first is compared only
                // against Double.MaxValue. Example: sizes 1, 5 and 10 with energies 3, 2 and 0
                // pass, but energies 3, 3 and 1 fail on the second window.
                foreach (var mew in this._windows.OrderBy(w => w.WindowSize))
                {
                    if (mew.TriggerEnergy < 0)
                    {
                        _log.WarnFormat("TriggerEnergy must be greater than or equal to zero. Failed to create mode meter '{0}'.", _name);
                        throw new MASConfigurationException("TriggerEnergy must be greater than or equal to zero.");
                    }

                    // The comparison is strict, so two windows with equal energy fail.
                    if (mew.TriggerEnergy >= lastTriggerEnergy)
                    {
                        _log.WarnFormat("TriggerEnergy must descend as window size increases. Failed to create mode meter '{0}'.", _name);
                        throw new MASConfigurationException("TriggerEnergy must descend as window size increases.");
                    }
                    lastTriggerEnergy = mew.TriggerEnergy;
                }

                //
                //      Shape References must be a subset of Shapes

                foreach (var item in this._shape.DerivedSignalNamesForShapeReference)
                {
                    // The three-argument ModeShapeParameters constructor already adds missing
                    // references to the shape names, so this mainly guards shapes made with the
                    // two-argument constructor.
                    if (!this._shape.DerivedSignalNamesForShape.Contains(item))
                    {
                        _log.WarnFormat("DerivedSignalNamesForShapeReference must be a subset of DerivedSignalNamesForShape. Failed to create mode meter '{0}'.", _name);
                        throw new MASConfigurationException("DerivedSignalNamesForShapeReference must be a subset of DerivedSignalNamesForShape.");
                    }
                }

                //
                // Combine DSNames for MAS into one list
                //
                var dsdepends = new HashSet<string>();
                // The HashSet removes names shared between estimation inputs, shapes and
                // references. Its enumeration order is unspecified, so the dependency list need
                // not follow configuration order.
                if(this._inputsignames != null)
                {
                    dsdepends.UnionWith(this._inputsignames);
                }
                if(this._shape.DerivedSignalNamesForShape != null)
                {
                    dsdepends.UnionWith(this._shape.DerivedSignalNamesForShape);
                }
                if (this._shape.DerivedSignalNamesForShapeReference != null)
                {
                    dsdepends.UnionWith(this._shape.DerivedSignalNamesForShapeReference);
                }
                // A null, empty or whitespace probe name adds nothing to the dependencies.
                if(this._probesigname != null && !string.IsNullOrWhiteSpace(this._probesigname))
                {
                    dsdepends.UnionWith(new List<string>() { this._probesigname });
                }

                //
                //      If all checks passed, construct the definition.
                //

                var r = new ModeMeterParamDefinition(this._name, dsdepends.ToList())
                {
                    BadDataThresholdLo = this._baddatathresholdlo,
                    BadDataThresholdHi = this._baddatathresholdhi,
                    DerivedSignalNamesForModeEstimation = this._inputsignames,
                    DerivedSignalNameForProbingSignal = this._probesigname,
                    LoFrequencyBound = this._flo,
                    HiFrequencyBound = this._fhi,
                    MaxDamping = this._dmax,
                    MinEnergy = this._emin,
                    WindowParameters = this._windows,
                    ShapeParameters = this._shape
                };

                //
                //      Return the definition.
                //

                return r;
            }
        }


    }


}
