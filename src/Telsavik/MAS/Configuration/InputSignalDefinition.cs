using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Common.Logging;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// The set of inputs required to define an input signal to analytics within the MAS X SDK. An input signal is essentially a 1D time series that is updated with data from each frame of IFrameData supplied to the MAS X SDK.
    /// </summary>
    /// <remarks>This class is made immutable after a successful build to avoid issues with cache invalidation elsewhere in the system.</remarks>
    [Serializable]
    public sealed class InputSignalDefinition : IMASConfigElement
    {
        private InputSignalDefinition()
        {
        }

        /// <summary>Name of the input signal</summary>
        public string Name { get; private set; }

        /// <summary>Engineering units of the measurement (ex: V, kV, VLL, VLN, kVLL, kVLN, A, kA)</summary>
        /// <remarks>Used to choose between notch filter values of 60 or 50 Hz when generating differential signals.</remarks>
        public InputSignalUnits Units { get; private set; }

        /// <summary>Coordinate system of the measurement (ex: rectangular, polardegree, polarradian)</summary>
        public InputSignalCoordinateSystem CoordinateSystem { get; private set; }

        /// <summary>Sample rate of the input data (ex: 10, 25, 30, 50, 60, 100, 120)</summary>
        public int SampleRate { get; private set; }

        /// <summary>The low value bound. Values read from this signal below this value are considered bad reads.</summary>
        /// <remarks>Values specified as floats are upcast to doubles so the lo bound is specified as a double. No conversion of units occurs.</remarks>
        public double LoBound { get; private set; }

        /// <summary>The high value bound. Values read from this signal above this value are considered bad reads.</summary>
        /// <remarks>Values specified as floats are upcast to doubles so the hi bound is specified as a double. No conversion of units occurs.</remarks>
        public double HiBound { get; private set; }

        /// <summary>
        /// Create an instance from Xml.
        /// </summary>
        /// <param name="xel">The xml element containing the definition parameters.</param>
        /// <returns>A new instance.</returns>
        public static InputSignalDefinition OfXml(XElement xel)
        {            
            return new InputSignalDefinition.Builder()
                .WithName(xel.Element("name").Value)
                .WithUnits((InputSignalUnits)Enum.Parse(typeof(InputSignalUnits), xel.Element("units").Value, true))
                .WithCoordinates((InputSignalCoordinateSystem)Enum.Parse(typeof(InputSignalCoordinateSystem), xel.Element("coordinates").Value, true))
                .WithSampleRate(int.Parse(xel.Element("samplerate").Value))
                .WithLoBound(double.Parse(xel.Element("lobound").Value, CultureInfo.InvariantCulture))
                .WithHiBound(double.Parse(xel.Element("hibound").Value, CultureInfo.InvariantCulture))
                .Build();
        }

        /// <summary>
        /// Convert the instance into Xml.
        /// </summary>
        /// <returns>The Xml element containing the instance data.</returns>
        public XElement ToXml()
        {
            return new XElement("sigdef", 
                new XElement("name", Name),
                new XElement("units", Units.ToString()),
                new XElement("coordinates", CoordinateSystem.ToString()),
                new XElement("samplerate", SampleRate.ToString()),
                new XElement("lobound", LoBound.ToString(CultureInfo.InvariantCulture)),
                new XElement("hibound", HiBound.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// A class for building instances of the InputSignalDefinition class.
        /// </summary>
        public class Builder
        {
            private ILog _log = LogManager.GetLogger("MASConfiguration");

            private string _name;

            private InputSignalUnits _units;

            private InputSignalCoordinateSystem _coordSys = InputSignalCoordinateSystem.PolarDegrees;

            private int _samplerate;

            /// <summary>
            /// NaN defaults make the bound check pass, because comparisons with NaN are false, so
            /// unset bounds are accepted and stored as NaN.
            /// </summary>
            private double _lobound = double.NaN;

            private double _hibound = double.NaN;

            /// <summary>
            /// Specify the name of the input signal.
            /// </summary>
            /// <param name="value">Any valid string.</param>
            /// <returns>This instance of the InputSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithName(string value)
            {
                _name = value;
                return this;
            }

            /// <summary>
            /// Specify the engineering units of the input signal.
            /// </summary>
            /// <param name="value">A value from the InputSignalUnits enum.</param>
            /// <returns>This instance of the InputSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithUnits(InputSignalUnits value)
            {
                _units = value;
                return this;
            }

            /// <summary>
            /// Specify the coordinate system of the input signal.
            /// </summary>
            /// <param name="value">A value from the InputSignalCoordinateSystem enum.</param>
            /// <returns>This instance of the InputSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithCoordinates(InputSignalCoordinateSystem value)
            {
                _coordSys = value;
                return this;
            }

            /// <summary>
            /// Specify the sample rate of the input signal.
            /// </summary>
            /// <param name="value">Any valid int.</param>
            /// <returns>This instance of the InputSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithSampleRate(int value)
            {
                _samplerate = value;
                return this;
            }

            /// <summary>
            /// Specify the low value bound for this signal.
            /// </summary>
            /// <param name="value">Any valid double.</param>
            /// <returns>This instance of the InputSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithLoBound(double value)
            {
                _lobound = value;
                return this;
            }

            /// <summary>
            /// Specify the high value bound for this signal.
            /// </summary>
            /// <param name="value">Any valid double.</param>
            /// <returns>This instance of the InputSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithHiBound(double value)
            {
                _hibound = value;
                return this;
            }

            /// <summary>
            /// Initialize the parameters of this builder using an already existing input signal definition.
            /// </summary>
            /// <param name="sigdef">An instance of the InputSignalDefinition class.</param>
            /// <returns>This instance of the InputSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithTemplate(InputSignalDefinition sigdef)
            {
                // The name is deliberately not copied; it must still be set with WithName before
                // Build.
                _units = sigdef.Units;
                _coordSys = sigdef.CoordinateSystem;
                _samplerate = sigdef.SampleRate;
                _lobound = sigdef.LoBound;
                _hibound = sigdef.HiBound;
                return this;
            }

            /// <summary>
            /// Create an input signal definition using the state defined in this builder instance.
            /// </summary>
            /// <returns>An instance of the InputSignalDefinition class with the defined state.</returns>
            /// <exception cref="MASConfigurationException">The state is invalid.</exception>
            public InputSignalDefinition Build()
            {
                if (string.IsNullOrWhiteSpace(_name))
                {
                    _log.Warn("Name is null or empty. Input signals must have a name.");
                    throw new MASConfigurationException("Name is null or empty.");
                }

                if (_units == InputSignalUnits.None)
                {
                    _log.WarnFormat("Units cannot be empty. Failed to create input signal '{0}'.", _name);
                    throw new MASConfigurationException("Units must not be unknown.");
                }

                // Any coordinate system other than Unknown is forced to Rectangular for Generic
                // units. Unknown is left unchanged.
                if ((_units == InputSignalUnits.Generic) && (_coordSys != InputSignalCoordinateSystem.Unknown))
                {
                    _log.WarnFormat("Input signals with Generic units must use rectangular coordinates. Coordinates for input signal '{0}' was set to rectangular.", _name);
                    _coordSys = InputSignalCoordinateSystem.Rectangular;
                }

                var sigrates = new HashSet<int>(new[] { 10, 25, 30, 50, 60, 100, 120 });
                if (!sigrates.Contains(_samplerate))
                {
                    _log.WarnFormat("Invalid sample rate. Rate must be 10, 25, 30, 50, 60, 100 or 120. Failed to create input signal '{0}'.", _name);
                    throw new MASConfigurationException("Invalid sample rate. Must be 10, 25, 30, 50, 60, 100 or 120.");
                }

                // Equal bounds are accepted. A NaN on either side skips the check.
                if (_hibound < _lobound)
                {
                    _log.WarnFormat("HiBound must be greater than LoBound. Failed to create input signal '{0}'.", _name);
                    throw new MASConfigurationException("HiBound must be greater than LoBound.");
                }

                // The lambda form means the message is only formatted when debug logging is
                // enabled.
                _log.Debug(m => m("Creating new InputSignalDefinition {0}...", _name));
                
                return new InputSignalDefinition()
                {
                    Name = _name,
                    Units = _units,
                    CoordinateSystem = _coordSys,
                    SampleRate = _samplerate,
                    LoBound = _lobound,
                    HiBound = _hibound
                };
            }
        }
    }
}
