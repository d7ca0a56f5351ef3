using System;
using System.Globalization;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// Analytic alarm parameter definition for alarms embedded in analytic functions. These names are required in 
    /// analytic definitions that use embedded alarms.
    /// </summary>
    [Serializable]
    public sealed class EmbeddedAlarmParamDefinition : AnalyticParamDefinition
    {
        //===================================================================================================
        // PROPERTIES                                                                                           
        //===================================================================================================

        /// <summary>
        /// Target input measurement.
        /// Required. Must be a defined EmbeddedAlarmTarget member.
        /// </summary>
        public EmbeddedAlarmTarget Target { get; private set; }

        /// <summary>
        /// Algorithm to be used for this alarm. Required. Must be a defined algorithm type.
        /// </summary>
        public EmbeddedAlarmAlgorithmType Algorithm { get; private set; }

        /// <summary>
        /// Bad data threshold by which to mask pickups.
        /// If unspecified, this setting is 35%. Must be a percent greater than 0 and at most 100.
        /// </summary>
        public double BadDataThreshold { get; private set; }

        /// <summary>
        /// Pickup level of the input.
        /// Required. Must be greater than zero.
        /// </summary>
        public double Pickup { get; private set; }

        /// <summary>
        /// Time-to-trip as a definite delay.
        /// Required. Must be at least 1 second, and greater than 2 seconds for IEEECurve.
        /// </summary>
        public double DefiniteTimeDelayTime { get; private set; }

        /// <summary>
        /// Used with curve algorithm types. Inverse-time component A1 point on the curve.
        /// Required by PointDefined type alarm. Ignored by DefiniteTime.
        /// </summary>
        public double A1InverseTimePoint { get; private set; }

        /// <summary>
        /// Used with curve algorithm types. Inverse-time component T1 point on the curve.
        /// Required by PointDefined type alarm. Ignored by DefiniteTime.
        /// </summary>
        public double T1InverseTimePoint { get; private set; }

        /// <summary>
        /// Used with the IEEECurve algorithm type. Inverse-time curve characteristic of the alarm.
        /// </summary>
        public IEEECurveCharacteristic IEEECharacteristic { get; private set; }

        /// <summary>
        /// Used with the IEEECurve algorithm type. Maximum delay factor of the alarm.
        /// </summary>
        public double MaximumDelayFactor { get; private set; }

        //===================================================================================================
        // PRIVATE STUFF                                                                          
        //===================================================================================================

        /// <summary>
        /// Private constructor for builder use only.
        /// </summary>
        private EmbeddedAlarmParamDefinition(string name)
            : base(name, new List<string>())
        {
        }

        //===================================================================================================
        // PUBLIC STATIC FUNCTIONS                                                                             
        //===================================================================================================

        /// <summary>
        /// Returns parameters from an alarm serialized to XML
        /// </summary>
        /// <param name="xel">The Analytic XML element</param>
        /// <returns>A reference to a populated parameter definition instance</returns>
        public static EmbeddedAlarmParamDefinition OfXml(XElement xel)
        {
            // type is required and must name a defined algorithm, ignoring case. Enum.Parse throws
            // for unknown text, and a missing attribute throws NullReferenceException.
            var algorithmType = (EmbeddedAlarmAlgorithmType)Enum.Parse(typeof(EmbeddedAlarmAlgorithmType), xel.Attribute("type").Value, true);

            // The TryParse result is ignored. Unrecognised text leaves target at its default,
            // which Build rejects only if that default is not a defined member.
            Enum.TryParse<EmbeddedAlarmTarget>(xel.Element("input").Value, true, out EmbeddedAlarmTarget target);

            var builder = new EmbeddedAlarmParamDefinition.Builder()
                .WithName(xel.Element("name").Value)
                .WithTarget(target)
                .WithAlgorithm(algorithmType);
            // baddatathreshold is optional: without it the builder's 35% stands.
            if (xel.Element("baddatathreshold") != null)
                builder.WithBadDataThreshold(double.Parse(xel.Element("baddatathreshold").Value, CultureInfo.InvariantCulture));

            // Only the elements for the chosen algorithm are read; extras are ignored. An
            // algorithm not listed here gets pickup 0 and fails in Build.
            switch (algorithmType)
            {
                case EmbeddedAlarmAlgorithmType.DefiniteTime:
                    builder.WithPickup(double.Parse(xel.Element("pickup").Value, CultureInfo.InvariantCulture))
                        .WithDefiniteTimeDelayTime(double.Parse(xel.Element("definitetimedelay").Value, CultureInfo.InvariantCulture));
                    break;

                case EmbeddedAlarmAlgorithmType.IEEECurve:
                    builder.WithPickup(double.Parse(xel.Element("pickup").Value, CultureInfo.InvariantCulture))
                        .WithDefiniteTimeDelayTime(double.Parse(xel.Element("definitetimedelay").Value, CultureInfo.InvariantCulture));
                    // Unparseable text becomes None rather than the builder's Moderately default.
                    // A missing element throws, because .Value is read without a null check.
                    if (!Enum.TryParse<IEEECurveCharacteristic>(xel.Element("characteristic").Value, true, out IEEECurveCharacteristic characteristic))
                    {
                        characteristic = IEEECurveCharacteristic.None;
                    }
                    builder.WithIEEECharacteristic(characteristic);
                    // maxdelay is required to be present for IEEECurve; unparseable text becomes
                    // +Infinity, which means no maximum.
                    if (!double.TryParse(xel.Element("maxdelay").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double maxdelay))
                    {
                        maxdelay = double.PositiveInfinity;
                    }
                    builder.WithMaximumDelayFactor(maxdelay);
                    break;

                case EmbeddedAlarmAlgorithmType.PointDefined:
                    builder.WithPickup(double.Parse(xel.Element("pickup").Value, CultureInfo.InvariantCulture))
                        .WithDefiniteTimeDelayTime(double.Parse(xel.Element("definitetimedelay").Value, CultureInfo.InvariantCulture))
                        .WithA1InverseTimePoint(double.Parse(xel.Element("a1").Value, CultureInfo.InvariantCulture))
                        .WithT1InverseTimePoint(double.Parse(xel.Element("t1").Value, CultureInfo.InvariantCulture));
                    // For PointDefined the maxdelay element is optional thanks to ?.Value, because
                    // TryParse(null) fails and falls back to +Infinity.
                    if (!double.TryParse(xel.Element("maxdelay")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double pdxmaxdelay))
                    {
                        pdxmaxdelay = double.PositiveInfinity;
                    }
                    builder.WithMaximumDelayFactor(pdxmaxdelay);
                    break;
            }

            return builder.Build();
        }


        //===================================================================================================
        // PUBLIC FUNCTIONS                                                                             
        //===================================================================================================

        /// <summary>
        /// Serializes this analytic parameter definition to an XML element
        /// </summary>
        /// <returns>Populated serializted XML element for this defintion</returns>
        public override XElement ToXml()
        {
            // BadDataThreshold and the numbers below are written in the invariant culture, as
            // OfXml reads them, so the file reads back under any culture.
            XElement xel = new XElement("alarm",
            new XAttribute("type", this.Algorithm.ToString()),
            new XElement("name", this.Name),
            new XElement("input", this.Target.ToString()),
            new XElement("baddatathreshold", this.BadDataThreshold.ToString(CultureInfo.InvariantCulture))
            );

            switch (this.Algorithm)
            {
                case EmbeddedAlarmAlgorithmType.DefiniteTime:
                    xel.Add(new XElement("pickup", this.Pickup.ToString(CultureInfo.InvariantCulture)));
                    xel.Add(new XElement("definitetimedelay", this.DefiniteTimeDelayTime.ToString(CultureInfo.InvariantCulture)));
                    break;

                case EmbeddedAlarmAlgorithmType.IEEECurve:
                    xel.Add(new XElement("pickup", this.Pickup.ToString(CultureInfo.InvariantCulture)));
                    xel.Add(new XElement("definitetimedelay", this.DefiniteTimeDelayTime.ToString(CultureInfo.InvariantCulture)));
                    xel.Add(new XElement("characteristic", this.IEEECharacteristic.ToString()));
                    xel.Add(new XElement("maxdelay", this.MaximumDelayFactor.ToString(CultureInfo.InvariantCulture)));
                    break;

                case EmbeddedAlarmAlgorithmType.PointDefined:
                    xel.Add(new XElement("pickup", this.Pickup.ToString(CultureInfo.InvariantCulture)));
                    xel.Add(new XElement("definitetimedelay", this.DefiniteTimeDelayTime.ToString(CultureInfo.InvariantCulture)));
                    xel.Add(new XElement("a1", this.A1InverseTimePoint.ToString(CultureInfo.InvariantCulture)));
                    xel.Add(new XElement("t1", this.T1InverseTimePoint.ToString(CultureInfo.InvariantCulture)));
                    xel.Add(new XElement("maxdelay", this.MaximumDelayFactor.ToString(CultureInfo.InvariantCulture)));
                    break;
            }

            return xel;
        }

        //===================================================================================================
        // INNER CLASSES                                                                             
        //===================================================================================================

        /// <summary>
        /// Builder class for embedded alarm parameter definition.
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// Private fields.
            /// </summary>
            private string _name;
            private EmbeddedAlarmTarget _target;
            private EmbeddedAlarmAlgorithmType _algorithm;
            /// <summary>
            /// Percent, not fraction: 35 means 35%. Valid range is (0, 100].
            /// </summary>
            private double _baddatathreshold = 35;
            private double _pickup;
            /// <summary>
            /// _t0 holds the definite time delay, in seconds.
            /// </summary>
            private double _t0;
            private double _a1;
            private double _t1;
            private IEEECurveCharacteristic _ieeechar = IEEECurveCharacteristic.Moderately;
            /// <summary>
            /// +Infinity means no cap, and it passes the &gt;= 1 check in Build.
            /// </summary>
            private double _maxdelay = double.PositiveInfinity;

            /// <summary>
            /// Builder method for Name property.
            /// </summary>
            /// <param name="value">Name of the analytic.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithName(string value)
            {
                _name = value;
                return this;
            }

            /// <summary>
            /// Builder method for Target property.
            /// </summary>
            /// <param name="value">Measurement input for the alarm algorithm. MW, F, etc.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithTarget(EmbeddedAlarmTarget value)
            {
                _target = value;
                return this;
            }

            /// <summary>
            /// Builder method for Algorithm property.
            /// </summary>
            /// <param name="value">Algorithm type.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithAlgorithm(EmbeddedAlarmAlgorithmType value)
            {
                _algorithm = value;
                return this;
            }

            /// <summary>
            /// Builder method for BadDataThreshold property.
            /// </summary>
            /// <param name="value">Bad Data Threshold.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithBadDataThreshold(double value)
            {
                _baddatathreshold = value;
                return this;
            }

            /// <summary>
            /// Builder method for Pickup property.
            /// </summary>
            /// <param name="value">Pickup threshold for the alarm.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithPickup(double value)
            {
                _pickup = value;
                return this;
            }

            /// <summary>
            /// Builder method for Definite Time	 property.
            /// </summary>
            /// <param name="value">Value of the Definite Time	 algorithm parameter.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithDefiniteTimeDelayTime(double value)
            {
                _t0 = value;
                return this;
            }

            /// <summary>
            /// Builder method for Definite A1	 property.
            /// </summary>
            /// <param name="value">Value of the A1	 algorithm parameter.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithA1InverseTimePoint(double value)
            {
                _a1 = value;
                return this;
            }

            /// <summary>
            /// Builder method for Definite T1	 property.
            /// </summary>
            /// <param name="value">Value of the T1	 algorithm parameter.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithT1InverseTimePoint(double value)
            {
                _t1 = value;
                return this;
            }

            /// <summary>
            /// Builder method for IEEE standard curve characteristic property.
            /// </summary>
            /// <param name="value">IEEE curve characteristic member.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithIEEECharacteristic(IEEECurveCharacteristic value)
            {
                _ieeechar = value;
                return this;
            }

            /// <summary>
            /// Builder method for maximum delay factor property.
            /// </summary>
            /// <param name="value">Max delay  in S/PU.</param>
            /// <returns>A reference to the builder</returns>
            public EmbeddedAlarmParamDefinition.Builder WithMaximumDelayFactor(double value)
            {
                _maxdelay = value;
                return this;
            }

            /// <summary>
            /// Returns a new alarm defintion from the builder.
            /// </summary>
            /// <returns>A new alarm defintion as specified.</returns>
            public EmbeddedAlarmParamDefinition Build()
            {
                // This instance exists only for logging; the name is null-checked afterwards, so
                // param.Name may be null in the warnings.
                var param = new EmbeddedAlarmParamDefinition(_name);
                if (string.IsNullOrWhiteSpace(_name))
                {
                    param._logger.LogWarning("Name is null or empty. Analytics must have a name.");
                    throw new MASConfigurationException("Name is null or empty.");
                }

                // Guards against casts of undefined integers, which compile but are not members of
                // the enum.
                if (!Enum.IsDefined(typeof(EmbeddedAlarmTarget), _target))
                {
                    param._logger.LogWarning("Target is unknown. Alarms must have a valid target signal.");
                    throw new MASConfigurationException("Target is unknown or unspecified.");
                }

                if (!Enum.IsDefined(typeof(EmbeddedAlarmAlgorithmType), _algorithm))
                {
                    param._logger.LogWarnFormat("AlgorithmType is unknown. Failed to create alarm '{0}'.", param.Name);
                    throw new MASConfigurationException("Algorithm type is unspecified.");
                }
                // The lower bound is exclusive and the upper inclusive: 0 fails, 0.5 passes, 100
                // passes, 100.1 fails. NaN passes, because both comparisons are false.
                if (_baddatathreshold <= 0 || _baddatathreshold > 100)
                {
                    param._logger.LogWarnFormat("BadDataThreshold was '{0}'. Must be entered as a percent between 0 and 100. Failed to create alarm '{1}'.", _baddatathreshold, param.Name);
                    throw new MASConfigurationException("BadDataThreshold is outside the range of 0 to 100.");
                }

                // Zero is rejected as well as negatives. NaN passes, because NaN <= 0 is false.
                if (_pickup <= 0)
                {
                    param._logger.LogWarnFormat("Pickup was '{0}'. Must be greater than zero. Failed to create alarm '{1}'.", _pickup, param.Name);
                    throw new MASConfigurationException("Pickup is undefined or less than zero.");
                }

                // Exactly 1 second is accepted, although the message says "greater than".
                if (_t0 < 1)
                {
                    param._logger.LogWarnFormat("DefiniteTimeDelayTime was '{0}'. Must be greater than 1 second. Failed to create alarm '{1}'.", _t0, param.Name);
                    throw new MASConfigurationException("DefiniteTimeDelayTime is missing or less than 1 second.");
                }

                // Checked for every algorithm, though only IEEECurve and PointDefined read it from
                // XML. The default of +Infinity always passes.
                if (_maxdelay < 1)
                {
                    param._logger.LogWarnFormat("MaximumDelay was '{0}'. Delay must be >= 1.0. Failed to create alarm '{1}'.", _maxdelay, param.Name);
                    throw new MASConfigurationException("MaximumDelay was < 1.0.");
                }

                if (_algorithm == EmbeddedAlarmAlgorithmType.IEEECurve)
                {
                    // IEEECurve needs a delay strictly above 2 seconds: 2.0 fails, 2.01 passes.
                    if (_t0 <= 2)
                    {
                        param._logger.LogWarnFormat("DefiniteTimeDelayTime was '{0}'. Delay must be > 2.0. Failed to create alarm '{1}'.", _t0, param.Name);
                        throw new MASConfigurationException("DefiniteTimeDelayTime was <= 2.0 for IEEECurve.");
                    }
                }

                if (_algorithm == EmbeddedAlarmAlgorithmType.PointDefined)
                {
                    // Curve points must increase: t1 must exceed the definite delay, and a1 must
                    // exceed pickup. For example, pickup 50, a1 80, delay 5, t1 10 passes.
                    if (_t0 >= _t1)
                    {
                        param._logger.LogWarnFormat("TD0 is greater than or equal to TD1. Failed to create pointdefined alarm '{0}'.", param.Name);
                        throw new MASConfigurationException("TD0 is greater than or equal to TD1.");
                    }

                    if (_pickup >= _a1)
                    {
                        param._logger.LogWarnFormat("Pickup is greater than or equal to A1. Failed to create pointdefined alarm '{0}'.", param.Name);
                        throw new MASConfigurationException("Pickup is greater than or equal to A1.");
                    }
                }

                return new EmbeddedAlarmParamDefinition(_name)
                {
                    Target = _target,
                    Algorithm = _algorithm,
                    BadDataThreshold = _baddatathreshold,
                    Pickup = _pickup,
                    DefiniteTimeDelayTime = _t0,
                    A1InverseTimePoint = _a1,
                    T1InverseTimePoint = _t1,
                    IEEECharacteristic = _ieeechar,
                    MaximumDelayFactor = _maxdelay
                };


            }
        }
    }
}
