using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Common.Logging;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// Represents the definition of one Telsavik.MAS.Analytics.OscillationDetector analytic.
    /// </summary>
    [Serializable]
    public sealed class OscillationDetectorParamDefinition : AnalyticParamDefinition
    {
        /// <summary>
        /// Registers the derived signal name as the single entry of the base class's second list.
        /// </summary>
        private OscillationDetectorParamDefinition(string name, string dsname)
            : base(name, new List<string>() { dsname })
        {
        }

        /// <summary>
        /// The signal name of the <see cref="!:Telsavik.MAS.Analytics.OscillationDetector"/> analytic.
        /// </summary>
        public string DerivedSignalName { get; private set; }
        /// <summary>
        /// The desired spectral resolution of the analytic.
        /// </summary>
        public Tuple<double, double, double, double> SpectralResolution { get; private set; }
        /// <summary>
        /// The list of embedded alarm parameter definitions.
        /// </summary>
        public List<EmbeddedAlarmParamDefinition> EmbeddedAlarms { get; private set; }

        #region Static Methods
        /// <summary>
        /// Create an instance of <see cref="OscillationDetectorParamDefinition"/> from the specified xml representation.
        /// </summary>
        /// <param name="xel">
        /// The xml to convert.
        /// </param>
        /// <returns>
        /// New instance of <see cref="OscillationDetectorParamDefinition"/>.
        /// </returns>
        public static OscillationDetectorParamDefinition OfXml(XElement xel)
        {
            // A missing "name", "derivedsigname" or "spectrum" element throws a
            // NullReferenceException before any validation runs.
            Builder bdr = new Builder().WithName(xel.Element("name").Value)
                                       .WithDerivedSignalName(xel.Element("derivedsigname").Value);

            // Bands start as NaN, so a band missing from the XML makes Build throw instead of
            // silently falling back to the builder default.
            double[] bands = new double[] { double.NaN, double.NaN, double.NaN, double.NaN };
            // Descendants, not Elements, so freqresolution elements nested at any depth under
            // spectrum are counted.
            foreach (XElement fsel in xel.Element("spectrum").Descendants("freqresolution"))
            {
                // The band attribute is 1-based: band="1" goes to index 0. A value outside 1..4
                // throws IndexOutOfRangeException, and a duplicate band overwrites the earlier
                // one. The resolution is read in the invariant culture.
                bands[int.Parse(fsel.Attribute("band").Value) - 1] = double.Parse(fsel.Value, CultureInfo.InvariantCulture);
            }
            bdr.WithSpectralResolution(Tuple.Create(bands[0], bands[1], bands[2], bands[3]));

            XElement alsel = xel.Element("alarms");
            if (alsel != null && !alsel.IsEmpty)
            {
                if (alsel.Elements("alarm").Count() > 0)
                {
                    foreach (XElement aelem in alsel.Elements("alarm"))
                    {
                        bdr.WithAlarm(EmbeddedAlarmParamDefinition.OfXml(aelem));
                    }
                }
            }
            return bdr.Build();
        }
        #endregion
        #region Conversions
        /// <summary>
        /// Writes all four bands in order. A disabled band's PositiveInfinity is written with the
        /// invariant culture's ToString, and double.Parse in OfXml must be able to read that text
        /// back for the round trip to work.
        /// </summary>
        public override XElement ToXml()
        {
            XElement xel = new XElement("oscdetector",
                                new XElement("name", this.Name),
                                new XElement("derivedsigname", this.DerivedSignalName),
                                new XElement("spectrum",
                                    new XElement("freqresolution",
                                        new XAttribute("band", "1"),
                                        this.SpectralResolution.Item1.ToString(CultureInfo.InvariantCulture)
                                    ),
                                    new XElement("freqresolution",
                                        new XAttribute("band", "2"),
                                        this.SpectralResolution.Item2.ToString(CultureInfo.InvariantCulture)
                                    ),
                                    new XElement("freqresolution",
                                        new XAttribute("band", "3"),
                                        this.SpectralResolution.Item3.ToString(CultureInfo.InvariantCulture)
                                    ),
                                    new XElement("freqresolution",
                                        new XAttribute("band", "4"),
                                        this.SpectralResolution.Item4.ToString(CultureInfo.InvariantCulture)
                                    )
                               )
                            );
            // The "alarms" element is left out when there are no alarms; OfXml treats a missing
            // element the same as an empty one.
            if (this.EmbeddedAlarms.Count() > 0)
            {
                XElement alarms = new XElement("alarms");
                foreach (EmbeddedAlarmParamDefinition alarm in this.EmbeddedAlarms)
                {
                    alarms.Add(alarm.ToXml());
                }
                xel.Add(alarms);
            }

            return xel;
        }
        #endregion
        /// <summary>
        /// Builder class for the <see cref="OscillationDetectorParamDefinition"/>.
        /// </summary>
        /// <example>
        /// new OscillationDetectorParamDefinition.Builder().WithName("SomeDetector")
        ///                                                 .WithTemplate(oscdef);
        /// OR
        /// new OscillationDetectorParamDefinition.Builder().WithName("SomeDetector")
        ///                                                 .WithDerivedSignalName("signalname")
        ///                                                 .WithSpectralResolution(Tuple.Create(0.005, 0.05, 0.5, 0.5));
        /// OR
        /// new OscillationDetectorParamDefinition.Builder().WithName("SomeDetector")
        ///                                                 .WithSpectralResolutionValues(0.005, 0.05, 0.5, 0.5);
        /// </example>
        public class Builder
        {
            private ILog _log = LogManager.GetLogger("MASConfiguration");
            private string _name;
            private string _derivedsignalname;
            /// <summary>
            /// The default resolutions already fall within every band's range, so Build leaves them
            /// unchanged.
            /// </summary>
            private Tuple<double, double, double, double> _freqres = Tuple.Create(0.005, 0.05, 0.5, 0.5);
            private List<EmbeddedAlarmParamDefinition> _alarms = new List<EmbeddedAlarmParamDefinition>() { };

            /// <summary>
            /// Specify the instance name.
            /// </summary>
            /// <param name="value">
            /// The name to be used for the instance of <see cref="OscillationDetectorParamDefinition"/>.
            /// </param>
            /// <returns>
            /// Builder
            /// </returns>
            public Builder WithName(string value)
            {
                this._name = value;
                return this;
            }

            /// <summary>
            /// The name of the signal to be created from this analytic.
            /// </summary>
            /// <param name="value">
            /// The name to be used for the instance of <see cref="OscillationDetectorParamDefinition"/>.
            /// </param>
            /// <returns>
            /// Builder
            /// </returns>
            public Builder WithDerivedSignalName(string value)
            {
                this._derivedsignalname = value;
                return this;
            }
            /// <summary>
            /// Specify the spectral resolution parameters as a tuple. Each component specifies the resolution
            /// of a band. Must be <b>0.00390625</b>&lt;-&gt;<b>0.25</b>for Band1, 
            /// <b>0.01953125</b>&lt;-&gt;<b>1.25</b>for Band2, <b>0.1171875</b>&lt;-&gt;<b>7.5</b>
            /// for Band3 and <b>0.1171875</b>&lt;-&gt;<b>7.5</b>
            /// for Band4. Tuple rank is 4:
            /// ResolutionTuple.Item1 = Band1, ResolutionTuple.Item2 = Band2, ResolutionTuple.Item3 = 
            /// Band3, ResolutionTuple.Item4 = Band4.
            /// </summary>
            /// <param name="value">
            /// Tuple of type <see cref="Tuple{T1, T2, T3, T4}"/>.
            /// </param>
            /// <returns>
            /// Builder
            /// </returns>
            public Builder WithSpectralResolution(Tuple<double, double, double, double> value)
            {
                this._freqres = value;
                return this;
            }
            /// <summary>
            /// Specify the spectral resolution parameters by band.
            /// </summary>
            /// <param name="b1">
            /// Must be between <b>0.00390625</b> &lt;-&gt; <b>0.25</b>.
            /// </param>
            /// <param name="b2">
            /// Must be between <b>0.01953125</b> &lt;-&gt; <b>1.25</b>
            /// </param>
            /// <param name="b3">
            /// Must be between <b>0.1171875</b> &lt;-&gt; <b>7.5</b>
            /// </param>
            /// <param name="b4">
            /// Must be between <b>0.1171875</b> &lt;-&gt; <b>7.5</b>
            /// </param>
            /// <returns>
            /// Builder
            /// </returns>
            public Builder WithSpectralResolutionValues(double b1, double b2, double b3, double b4)
            {
                this._freqres = Tuple.Create(b1, b2, b3, b4);
                return this;
            }
            /// <summary>
            /// Add an embedded alarm definition to the detector.
            /// </summary>
            /// <param name="value">
            /// Embedded alarm. It will be added by the builder; the builder has a preinitialized list of alarms.
            /// </param>
            /// <returns>
            /// Builder
            /// </returns>
            public Builder WithAlarm(EmbeddedAlarmParamDefinition value)
            {
                this._alarms.Add(value);
                return this;
            }
            /// <summary>
            /// Initialize the spectral resolution and alarm defaults to that of the 
            /// specified instance of <see cref="OscillationDetectorParamDefinition"/>.
            /// Specify all values before specifying custom values for spectrum bands.
            /// The template IS NOT added to the configuration, it will be created to match the
            /// one passed to this function.
            /// </summary>
            /// <param name="odpdef">
            /// The oscillation detector to use for reference.
            /// </param>
            /// <returns></returns>
            public Builder WithTemplate(OscillationDetectorParamDefinition odpdef)
            {
                // Order matters: later WithSpectralResolution calls or WithAlarm calls override or
                // extend the template's values. The name and derived signal name are not taken
                // from the template.
                this._freqres = odpdef.SpectralResolution;
                // Copies the template's alarm list, so WithAlarm on this builder leaves the
                // template's EmbeddedAlarms as they are.
                this._alarms = new List<EmbeddedAlarmParamDefinition>(odpdef.EmbeddedAlarms);
                return this;
            }
            /// <summary>
            /// Build an instance of <see cref="OscillationDetectorParamDefinition"/>.
            /// </summary>
            /// <returns>
            /// New instance of <see cref="OscillationDetectorParamDefinition"/>.
            /// </returns>
            /// <exception cref="!:MASConfigurationException">
            /// Failed to create because any of the required values were not specified or incorrect value.
            /// </exception>
            public OscillationDetectorParamDefinition Build()
            {
                if (String.IsNullOrWhiteSpace(this._name))
                {
                    this._log.Warn("Name is null or empty. Analytics must have a name.");
                    throw new MASConfigurationException("Name is null or empty.");
                }
                if (String.IsNullOrWhiteSpace(this._derivedsignalname))
                {
                    this._log.WarnFormat("DerivedSignalName cannot be empty. Failed to create oscillation detector '{0}'.", this._name);
                    throw new MASConfigurationException("DerivedSignalName is null or empty.");
                }
                // NaN fails every range comparison below and would pass through unchanged, so it
                // has to be rejected here first.
                if (Double.IsNaN(this._freqres.Item1))
                {
                    this._log.WarnFormat("Frequency resolution cannot be NaN. Failed to create oscillation detector '{0}'.", this._name);
                    throw new MASConfigurationException("Frequency resolution cannot be NaN.");
                }
                if (Double.IsNaN(this._freqres.Item2))
                {
                    this._log.WarnFormat("Frequency resolution cannot be NaN. Failed to create oscillation detector '{0}'.", this._name);
                    throw new MASConfigurationException("Frequency resolution cannot be NaN.");
                }
                if (Double.IsNaN(this._freqres.Item3))
                {
                    this._log.WarnFormat("Frequency resolution cannot be NaN. Failed to create oscillation detector '{0}'.", this._name);
                    throw new MASConfigurationException("Frequency resolution cannot be NaN.");
                }
                if (Double.IsNaN(this._freqres.Item4))
                {
                    this._log.WarnFormat("Frequency resolution cannot be NaN. Failed to create oscillation detector '{0}'.", this._name);
                    throw new MASConfigurationException("Frequency resolution cannot be NaN.");
                }
                // Each upper check runs before its lower check. A value above the maximum becomes
                // PositiveInfinity, which the following lower check then leaves alone. A value
                // below the minimum is raised to the minimum. For example, 0.3 becomes
                // PositiveInfinity and 0.001 becomes 0.00390625.
                if (this._freqres.Item1 > 0.25)
                {
                    this._freqres = Tuple.Create(double.PositiveInfinity, this._freqres.Item2, this._freqres.Item3, this._freqres.Item4);
                    this._log.InfoFormat("Frequency resolution for Band1 on oscillation detector '{0}' was greater than {1}. Spectrum was disabled for this band.", this._name, 0.25);
                }
                if (this._freqres.Item1 < 0.00390625)
                {
                    this._freqres = Tuple.Create(0.00390625, this._freqres.Item2, this._freqres.Item3, this._freqres.Item4);
                    this._log.InfoFormat("Frequency resolution for Band1 on oscillation detector '{0}' was set to {1}.", this._name, 0.00390625);
                }
                // Band2 range is 0.01953125 to 1.25, five times the Band1 range.
                if (this._freqres.Item2 > 1.25)
                {
                    this._freqres = Tuple.Create(this._freqres.Item1, double.PositiveInfinity, this._freqres.Item3, this._freqres.Item4);
                    this._log.InfoFormat("Frequency resolution for Band2 on oscillation detector '{0}' was greater than {1}. Spectrum was disabled for this band.", this._name, 1.25);
                }
                if (this._freqres.Item2 < 0.01953125)
                {
                    this._freqres = Tuple.Create(this._freqres.Item1, 0.01953125, this._freqres.Item3, this._freqres.Item4);
                    this._log.InfoFormat("Frequency resolution for Band2 on oscillation detector '{0}' was set to {1}.", this._name, 0.01953125);
                }
                // Band3 and Band4 share the range 0.1171875 to 7.5.
                if (this._freqres.Item3 > 7.5)
                {
                    this._freqres = Tuple.Create(this._freqres.Item1, this._freqres.Item2, double.PositiveInfinity, this._freqres.Item4);
                    this._log.InfoFormat("Frequency resolution for Band3 on oscillation detector '{0}' was greater than {1}. Spectrum was disabled for this band.", this._name, 7.5);
                }
                if (this._freqres.Item3 < 0.1171875)
                {
                    this._freqres = Tuple.Create(this._freqres.Item1, this._freqres.Item2, 0.1171875, this._freqres.Item4);
                    this._log.InfoFormat("Frequency resolution for Band3 on oscillation detector '{0}' was set to {1}.", this._name, 0.1171875);
                }
                if (this._freqres.Item4 > 7.5)
                {
                    this._freqres = Tuple.Create(this._freqres.Item1, this._freqres.Item2, this._freqres.Item3, double.PositiveInfinity);
                    this._log.InfoFormat("Frequency resolution for Band4 on oscillation detector '{0}' was greater than {1}. Spectrum was disabled for this band.", this._name, 7.5);
                }
                if (this._freqres.Item4 < 0.1171875)
                {
                    this._freqres = Tuple.Create(this._freqres.Item1, this._freqres.Item2, this._freqres.Item3, 0.1171875);
                    this._log.InfoFormat("Frequency resolution for Band4 on oscillation detector '{0}' was set to {1}.", this._name, 0.1171875);
                }
                // Build can be called again on the same builder; the clamped resolutions are saved
                // back into the builder, so the second call sees values that are already in range.
                return new OscillationDetectorParamDefinition(this._name, this._derivedsignalname)
                {
                    DerivedSignalName = this._derivedsignalname,
                    SpectralResolution = this._freqres,
                    EmbeddedAlarms = new List<EmbeddedAlarmParamDefinition>(this._alarms)
                };
            }
        }
    }
}
