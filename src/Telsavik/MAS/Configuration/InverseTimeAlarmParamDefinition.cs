using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Common.Logging;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// The full set of configuration parameters for a single inverse time alarm.
    /// </summary>
    /// <remarks>This class is made immutable after a successful build to avoid issues with cache invalidation elsewhere in the system.</remarks>
    [Serializable]
    [Obsolete("Use embedded alarm instead.", false)]
    public sealed class InverseTimeAlarmParamDefinition : AnalyticParamDefinition
    {
        /// <summary>
        /// Private so that instances only come from Builder.Build, which validates every field
        /// first; the setters are private, so values cannot change afterwards.
        /// </summary>
        private InverseTimeAlarmParamDefinition(string name, IEnumerable<string> dsnames, IEnumerable<string> anames)
            : base(name, dsnames, anames)
        {
        }

        /// <summary>Name of input signal, derived signal, or tier 2 analytic that is specified.</summary>
        public string TargetInputName { get; private set; }

        /// <summary>Specifies weather target input is an input signal, derived signal, or tier 2 analytic.</summary>
        public InverseTimeAlarmInputType TargetInputType { get; private set; }

        /// <summary>
        /// Specifies weather inverse time alarm is an Abnormal Signal alarm type or a Bad Data alarm type. Input, derived or tier 2 analytic must be Differential for Abnormal Signal to be valid. All others are Baddata.
        /// </summary>
        public InverseTimeAlarmSubType TargetInputSubType { get; private set; }

        /// <summary>Only used for bad data, this is the percentage higher than the correct value. Split evenly positive and negative.</summary>
        public double BadDataThreshold { get; private set; }

        /// <summary>Minimum usable value</summary>
        public double A0MinAlarmLevel { get; private set; }

        /// <summary>Inverse time point</summary>
        public double A1InverseTimePoint { get; private set; }

        /// <summary>Definite time alarm level</summary>
        public double A2DefiniteTimeAlarmLevel { get; private set; }

        /// <summary>Alert on delay time for detection fault inside the high/low limit</summary>
        /// <seealso cref="A0MinAlarmLevel"/>
        public double T0AlertDelayTime { get; private set; }

        /// <summary>Inverse time point</summary>
        public double T1InverseTimePoint { get; private set; }

        /// <summary>Definite time delay time</summary>
        public double T2DefiniteTimeDelayTime { get; private set; }

        /// <summary>
        /// Load an istance from the supplied Xml data.
        /// </summary>
        /// <param name="xel">The Xml element</param>
        /// <returns>An instance with the Xml data.</returns>
        public static InverseTimeAlarmParamDefinition OfXml(XElement xel)
        {
            // Any missing child element makes Element return null and the Value access throw; a
            // bad enum or number throws from Parse. None of these become
            // MASConfigurationException. double.Parse uses the invariant culture, the same as
            // ToString in ToXml.
            return new Builder()
                .WithName(xel.Element("name").Value)
                .WithTargetInputName(xel.Element("targetname").Value)
                .WithTargetInputType((InverseTimeAlarmInputType)Enum.Parse(typeof(InverseTimeAlarmInputType), xel.Element("type").Value, true))
                .WithTargetInputSubType((InverseTimeAlarmSubType)Enum.Parse(typeof(InverseTimeAlarmSubType), xel.Element("subtype").Value, true))
                .WithBadDataThreshold(double.Parse(xel.Element("baddatathreshold").Value, CultureInfo.InvariantCulture))
                .WithT0AlertDelayTime(double.Parse(xel.Element("t0").Value, CultureInfo.InvariantCulture))
                .WithT1InverseTimePoint(double.Parse(xel.Element("t1").Value, CultureInfo.InvariantCulture))
                .WithT2DefiniteTimeDelayTime(double.Parse(xel.Element("t2").Value, CultureInfo.InvariantCulture))
                .WithA0MinAlarmLevel(double.Parse(xel.Element("a0").Value, CultureInfo.InvariantCulture))
                .WithA1InverseTimePoint(double.Parse(xel.Element("a1").Value, CultureInfo.InvariantCulture))
                .WithA2DefiniteTimeAlarmLevel(double.Parse(xel.Element("a2").Value, CultureInfo.InvariantCulture))
                .Build();
        }

        /// <summary>
        /// Save this data as Xml.
        /// </summary>
        /// <returns>Element containing data in Xml form.</returns>
        public override XElement ToXml()
        {
            // Uses the same element names OfXml reads, so an instance can round-trip; child order
            // differs from OfXml but lookups are by name, so order does not matter.
            return new XElement("inversetimealarm",
                new XElement("name", Name),
                new XElement("targetname", TargetInputName),
                new XElement("type", TargetInputType.ToString()),
                new XElement("subtype", TargetInputSubType.ToString()),
                new XElement("baddatathreshold", BadDataThreshold.ToString(CultureInfo.InvariantCulture)),
                new XElement("a0", A0MinAlarmLevel.ToString(CultureInfo.InvariantCulture)),
                new XElement("a1", A1InverseTimePoint.ToString(CultureInfo.InvariantCulture)),
                new XElement("a2", A2DefiniteTimeAlarmLevel.ToString(CultureInfo.InvariantCulture)),
                new XElement("t0", T0AlertDelayTime.ToString(CultureInfo.InvariantCulture)),
                new XElement("t1", T1InverseTimePoint.ToString(CultureInfo.InvariantCulture)),
                new XElement("t2", T2DefiniteTimeDelayTime.ToString(CultureInfo.InvariantCulture))
            );
        }

        /// <summary>
        /// A class for constructing InverseTimeAlarmParamDefinition objects.
        /// </summary>
        public class Builder
        {
            private ILog _log = LogManager.GetLogger("MASConfiguration");

            private string _name;

            private string _targetname;

            private InverseTimeAlarmInputType _targettype;

            private InverseTimeAlarmSubType _targetsubtype;

            /// <summary>
            /// Defaults for the bad data threshold and T0 to T2 apply when the matching With call
            /// is skipped. The A levels default to zero, so at least A1 and A2 must be set for
            /// Build to succeed.
            /// </summary>
            private double _baddatathreshold = 35.0;

            private double _t0 = 20;

            private double _t1 = 120.0;

            private double _t2 = 40.0;

            private double _a0;

            private double _a1;

            private double _a2;

            /// <summary>
            /// Specify the name of this analytic.
            /// </summary>
            /// <param name="value">Any valid string.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithName(string value)
            {
                _name = value;
                return this;
            }

            /// <summary>
            /// Specify the name of the target input, input signal, derived signal, or tier 2 analytic, that this analytic will operate on.
            /// </summary>
            /// <param name="value">Any valid string.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithTargetInputName(string value)
            {
                _targetname = value;
                return this;
            }

            /// <summary>
            /// Specify the type of the target input, input signal, derived signal, or tier 2 analytic, that this analytic will operate on.
            /// </summary>
            /// <param name="value">Either InputSignal, DerivedSignal, or Tier2Analytic.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithTargetInputType(InverseTimeAlarmInputType value)
            {
                _targettype = value;
                return this;
            }

            /// <summary>
            /// Specify the subtype of inverse time alarm. All configured inverse time alarms are either Bad Data or Abnormal Signal alarms.
            /// </summary>
            /// <param name="value">Either AbnormalSignal or BadData</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithTargetInputSubType(InverseTimeAlarmSubType value)
            {
                _targetsubtype = value;
                return this;
            }

            /// <summary>
            /// This is the percentage higher than the correct value. Split evenly positive and negative.
            /// </summary>
            /// <param name="value">Any valid double.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithBadDataThreshold(double value)
            {
                _baddatathreshold = value;
                return this;
            }

            /// <summary>
            /// Specify the minimum usuable value for this inverse time alarm.
            /// </summary>
            /// <param name="value">Any valid double.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithA0MinAlarmLevel(double value)
            {
                _a0 = value;
                return this;
            }

            /// <summary>
            /// Specify the inverse time point for this inverse time alarm.
            /// </summary>
            /// <param name="value">Any valid double.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithA1InverseTimePoint(double value)
            {
                _a1 = value;
                return this;
            }

            /// <summary>
            /// Specify the definite time alarm level for this inverse time alarm.
            /// </summary>
            /// <param name="value">Any valid double.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithA2DefiniteTimeAlarmLevel(double value)
            {
                _a2 = value;
                return this;
            }

            /// <summary>
            /// Specify the alert delay time for this inverse time alarm.
            /// </summary>
            /// <param name="value">Any valid double.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithT0AlertDelayTime(double value)
            {
                _t0 = value;
                return this;
            }

            /// <summary>
            /// Specify the inverse time point for this inverse time alarm.
            /// </summary>
            /// <param name="value">Any valid double.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithT1InverseTimePoint(double value)
            {
                _t1 = value;
                return this;
            }

            /// <summary>
            /// Specify the definite time delay time for this inverse time alarm.
            /// </summary>
            /// <param name="value">Any valid double.</param>
            /// <returns>This builder, to allow for chained construction.</returns>
            public Builder WithT2DefiniteTimeDelayTime(double value)
            {
                _t2 = value;
                return this;
            }

            /// <summary>
            /// Create an InverseTimeAlarmParamDefinition object using the current state of this builder.
            /// </summary>
            /// <returns>InverseTimeAlarmParamDefinition object.</returns>
            /// <exception cref="MASConfigurationException">The current state is invalid.</exception>
            public InverseTimeAlarmParamDefinition Build()
            {
                if (string.IsNullOrWhiteSpace(_name))
                {
                    _log.Warn("Name is null or empty. Analytics must have a name.");
                    throw new MASConfigurationException("Name is null or empty.");
                }

                if (string.IsNullOrWhiteSpace(_targetname))
                {
                    _log.WarnFormat("TargetInputName cannot be empty. Failed to create inverse time alarm '{0}'.", _name);
                    throw new MASConfigurationException("TargetInputName is null or empty.");
                }

                if (_targettype == InverseTimeAlarmInputType.None)
                {
                    _log.WarnFormat("TargetInputType cannot be empty. Failed to create inverse time alarm '{0}'.", _name);
                    throw new MASConfigurationException("TargetInputType is unspecified.");
                }

                if (_targetsubtype == InverseTimeAlarmSubType.None)
                {
                    _log.WarnFormat("TargetInputSubType cannot be empty. Failed to create inverse time alarm '{0}'.", _name);
                    throw new MASConfigurationException("TargetInputSubType is unspecified.");
                }

                // The threshold is a percentage in the half-open range (0, 100]. Zero is rejected,
                // 100 is accepted.
                if (_baddatathreshold <= 0 || _baddatathreshold > 100)
                {
                    _log.WarnFormat("BadDataThreshold must be entered as a percent between 0 and 100. Failed to create inverse time alarm '{0}'.", _name);
                    throw new MASConfigurationException("BadDataThreshold is outside the range of 0 to 100.");
                }

                // Zero is allowed, so T0 may be an immediate alert.
                if (_t0 < 0)
                {
                    _log.WarnFormat("T0 must be greater than zero. Failed to create inverse time alarm '{0}'.", _name);
                    throw new MASConfigurationException("T0 is less than zero.");
                }

                // T2 must be strictly less than T1. Equal values are rejected, and the default
                // pair of 40 and 120 passes.
                if (_t2 >= _t1)
                {
                    _log.WarnFormat("T2 is greater than or equal to T1. Failed to create inverse time alarm '{0}'.", _name);
                    throw new MASConfigurationException("T2 is greater than or equal to T1.");
                }

                // Together with the next check, this requires strictly increasing levels A0 < A1 <
                // A2.
                if (_a0 >= _a1)
                {
                    _log.WarnFormat("A0 is greater than or equal to A1. Failed to create inverse time alarm '{0}'.", _name);
                    throw new MASConfigurationException("A0 is greater than or equal to A1.");
                }

                if (_a1 >= _a2)
                {
                    _log.WarnFormat("A1 is greater than or equal to A2. Failed to create inverse time alarm '{0}'.", _name);
                    throw new MASConfigurationException("A1 is greater than or equal to A2.");
                }

                // Checks T1(A1/A0 - 1) <= T2(A2/A0 - 1). Example: A0 = 1, A1 = 2, A2 = 4, T1 =
                // 120, T2 = 40 gives 120 <= 120, which passes because equality is allowed. With A0
                // = 0 the ratios become infinite, and a NaN result makes the comparison false, so
                // it passes.
                if (_t1 * ((_a1 / _a0) - 1) > _t2 * ((_a2 / _a0) - 1))
                {
                    _log.WarnFormat("T1(A1/A0 - 1) is greater than or equal to T2(A2/A0 - 1). Failed to create inverse time alarm '{0}'.", _name);
                    throw new MASConfigurationException("T1(A1/A0 - 1) is greater than or equal to T2(A2/A0 - 1).");
                }

                // The target name is recorded as the only target analytic name, and the derived
                // signal list is empty, whatever the target type.
                return new InverseTimeAlarmParamDefinition(_name, new List<string>(), new List<string>() { _targetname })
                {
                    TargetInputName = _targetname,
                    TargetInputType = _targettype,
                    TargetInputSubType = _targetsubtype,
                    BadDataThreshold = _baddatathreshold,
                    A0MinAlarmLevel = _a0,
                    A1InverseTimePoint = _a1,
                    A2DefiniteTimeAlarmLevel = _a2,
                    T0AlertDelayTime = _t0,
                    T1InverseTimePoint = _t1,
                    T2DefiniteTimeDelayTime = _t2
                };
            }
        }
    }
}
