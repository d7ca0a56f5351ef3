using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Common.Logging;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// Definition for how to derive a new signal from existing frame by frame signals. All derived signals use rectangular coordinates, in per unit values, and sample at the same rate as the frame data supplied to the MAS X SDK.
    /// </summary>
    /// <remarks>This class is made immutable after a successful build to avoid issues with cache invalidation elsewhere in the system.</remarks>
    [Serializable]
    public sealed class DerivedSignalDefinition : IMASConfigElement
    {
        private DerivedSignalDefinition()
        {
        }

        /// <summary>Name of the derived signal</summary>
        public string Name { get; private set; }

        /// <summary>Type of the derived signal (ex: Magnitude, Differential, MW, etc)</summary>
        public DerivedSignalType Type { get; private set; }

        /// <summary>
        /// List of formula elements for constucting derived signals from input signals. 
        /// If no signal is specfied in Item1 for an Angle, AngleDerivative or Magnitude derived signal, the signal value specified in Item2 will be used for Item1. 
        /// Input signals specified in Item2 are ignored for Angle, AngleDerivative, and Magnitude derived signals.
        /// Item1 and Item2 are required for MW and MVar derived signals.
        /// </summary>
        /// <remarks>Tuple is of form &lt;Item1,Item2,Item3&gt; where Item1 and Item2 are input signal names make up each element of an input series and Item3 is the scale factor applied to that series. For example, &lt;"va","ia", 1.0/(cos(va-ia))&gt; tells us to scale the input series formed from va and ia by 1.0/(cos(va-ia)).</remarks>
        public List<Tuple<string, string, double>> Formula { get; private set; }

        /// <summary>
        /// Create an instance from Xml.
        /// </summary>
        /// <param name="xel">The xml element containing the definition parameters.</param>
        /// <returns>A new instance.</returns>
        public static DerivedSignalDefinition OfXml(XElement xel)
        {
            // Only the first two name children of each input are read; any further ones are
            // ignored. A missing second name gives a null Item2, which Build then checks against
            // the type.
            DerivedSignalDefinition.Builder builder = new Builder();
            builder.WithName(xel.Element("name").Value);
            builder.WithType((DerivedSignalType)Enum.Parse(typeof(DerivedSignalType), xel.Element("type").Value, true));
            foreach (XElement isigxel in xel.Element("inputs").Descendants("input"))
            {
                string first = isigxel.Element("name").Value;
                var secondXEl = isigxel.Elements("name").ElementAtOrDefault(1);
                string second = secondXEl == null ? null : secondXEl.Value;
                double scale = double.Parse(isigxel.Element("scalefactor").Value, CultureInfo.InvariantCulture);
                builder.WithFormulaEntry(first, second, scale);
            }
            return builder.Build();
        }

        /// <summary>
        /// Convert the instance into Xml.
        /// </summary>
        /// <returns>The Xml element containing the instance data.</returns>
        public XElement ToXml()
        {
            XElement xfor = new XElement("inputs");
            foreach (Tuple<string, string, double> t in Formula)
            {
                XElement xinp = new XElement("input");
                xinp.Add(new XElement("name", t.Item1));
                // Item2 is written only for MW and MVar. Build nulls it for Angle, AngleDerivative
                // and Magnitude, so those types lose nothing.
                if ((Type == DerivedSignalType.MW) || (Type == DerivedSignalType.MVar))
                {
                    xinp.Add(new XElement("name", t.Item2));
                }
                xinp.Add(new XElement("scalefactor", t.Item3));
                xfor.Add(xinp);
            }
            XElement xel = new XElement("sigdef", new XElement("name", Name), new XElement("type", Type.ToString()));
            xel.Add(xfor);
            return xel;
        }

        /// <summary>
        /// A class for building instances of the DerivedSignalDefinition class.
        /// </summary>
        public class Builder
        {
            private ILog _log = LogManager.GetLogger("MASConfiguration");

            private string _name;

            private DerivedSignalType _type;

            /// <summary>
            /// Entries accumulate across WithFormula and WithFormulaEntry calls and are never
            /// cleared, so reusing a builder carries old entries into the next Build.
            /// </summary>
            private List<Tuple<string, string, double>> _formula = new List<Tuple<string, string, double>>();

            /// <summary>
            /// Specify the name of the derived signal.
            /// </summary>
            /// <param name="value">Any valid string.</param>
            /// <returns>This instance of the DerivedSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithName(string value)
            {
                _name = value;
                return this;
            }

            /// <summary>
            /// Specify the type of the derived signal. Determines valid parameter combinations.
            /// </summary>
            /// <param name="value">A value from the DerivedSignalType enum.</param>
            /// <returns>This instance of the DerivedSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithType(DerivedSignalType value)
            {
                _type = value;
                return this;
            }

            /// <summary>
            /// Define the formula for deriving this signal. This value is a list of tuples where the columns are &lt;Item1,Item2,Scale&gt;.
            /// If no signal is specfied in Item1 for an Angle, AngleDerivative or Magnitude derived signal, the signal value specified in Item2 will be used for Item 1. 
            /// Input signals specified in Item2 are ignored for Angle, AngleDerivative, and Magnitude derived signals.
            /// Item1 and Item2 are required for MW and MVar derived signals.
            /// </summary>
            /// <param name="value">An IEnumerable containing the list of &lt;Item1,Item2,Scale&gt; tuples.</param>
            /// <returns>This instance of the DerivedSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithFormula(IEnumerable<Tuple<string, string, double>> value)
            {
                foreach (Tuple<string, string, double> tup in value)
                {
                    _formula.Add(tup);
                }
                return this;
            }

            /// <summary>
            /// Define one entry of the formula for deriving this signal. Can be called repeatedly to define all entries.
            /// If no signal is specfied in Item1 for an Angle, AngleDerivative or Magnitude derived signal, the signal value specified in Item2 will be used for Item 1. 
            /// Input signals specified in Item2 are ignored for Angle, AngleDerivative, and Magnitude derived signals.
            /// Item1 and Item2 are required for MW and MVar derived signals.
            /// </summary>
            /// <param name="firstsig">The signal for Item1</param>
            /// <param name="secondsig">The signal for Item2</param>
            /// <param name="scale">The scale value (Item 3).</param>
            /// <returns>This instance of the DerivedSignalDefinition builder, to allow for chained construction.</returns>
            public Builder WithFormulaEntry(string firstsig, string secondsig, double scale)
            {
                Tuple<string, string, double> tup = Tuple.Create(firstsig, secondsig, scale);
                _formula.Add(tup);
                return this;
            }

            /// <summary>
            /// Create a derived signal definition using the state defined in this builder instance.
            /// </summary>
            /// <returns>An instance of the DerivedSignalDefinition class with the defined state.</returns>
            /// <exception cref="MASConfigurationException">The state is invalid.</exception>
            public DerivedSignalDefinition Build()
            {
                if (string.IsNullOrWhiteSpace(_name))
                {
                    _log.Warn("Name is null or empty. Derived signals must have a name.");
                    throw new MASConfigurationException("Name is null or empty.");
                }
                if (_type == DerivedSignalType.None)
                {
                    _log.WarnFormat("Derived signal type cannot be empty. Failed to create derived signal '{0}'.", _name);
                    throw new MASConfigurationException("DerivedSignalType must not be unknown.");
                }
                if (_formula.Count < 1)
                {
                    _log.WarnFormat("Derived signal formula cannot be empty. Failed to create derived signal '{0}'.", _name);
                    throw new MASConfigurationException("Derived signal formula must not be empty.");
                }
                for (int i = 0; i < _formula.Count; i++)
                {
                    Tuple<string, string, double> tup = _formula[i];
                    // NaN and infinity are rejected, but zero and negative scale factors are
                    // accepted.
                    if (double.IsNaN(tup.Item3) || double.IsInfinity(tup.Item3))
                    {
                        _log.WarnFormat("Derived signal formula scale factor cannot be NaN or infinity. Failed to create derived signal '{0}'.", _name);
                        throw new MASConfigurationException("Derived signal formula scale factor must not be NaN or infinity.");
                    }
                    if (string.IsNullOrWhiteSpace(tup.Item1))
                    {
                        if (tup.Item2 != null)
                        {
                            // For single-signal types, an empty Item1 is filled from Item2, and
                            // Item2 is then cleared.
                            if ((this._type == DerivedSignalType.Angle) || (this._type == DerivedSignalType.AngleDerivative) || (this._type == DerivedSignalType.Magnitude))
                            {
                                _log.WarnFormat("Derived signal formula Item2 must be null when forming Angle, AngleDerivative or Magnitude signal. Becasue Item1 was empty, Item1 was replaced with Item2 for derived signal '{0}'.", _name);
                                // tup is reloaded so that the checks below see the replaced entry.
                                _formula[i] = Tuple.Create(tup.Item2, (string)null, tup.Item3);
                                tup = _formula[i];
                            }
                            else
                            {
                                _log.WarnFormat("Derived signal formula Item1 cannot be empty when forming MW or MVar signal. Failed to create derived signal '{0}'.", _name);
                                throw new MASConfigurationException("Derived signal formula Item1 must not be empty for MW or MVar signal.");
                            }
                        }
                        else
                        {
                            // This is reached when both names are empty, for every type, not only
                            // MW and MVar.
                            _log.WarnFormat("Derived signal formula Item1 cannot be empty when forming MW or MVar signal. Failed to create derived signal '{0}'.", _name);
                            throw new MASConfigurationException("Derived signal formula Item1 must not be empty for MW or MVar signal.");
                        }
                    }

                    if (tup.Item2 == null)
                    {
                        if ((this._type == DerivedSignalType.MW) || (this._type == DerivedSignalType.MVar))
                        {
                            _log.WarnFormat("Derived signal formula item2 cannot be empty when forming MW or MVar signal. Failed to create derived signal '{0}'.", _name);
                            throw new MASConfigurationException("Derived signal formula item2 must not be empty for MW or MVar signal.");
                        }
                    }

                    if (tup.Item2 != null)
                    {
                        if ((this._type == DerivedSignalType.Angle) || (this._type == DerivedSignalType.AngleDerivative) || (this._type == DerivedSignalType.Magnitude))
                        {
                            _log.WarnFormat("Derived signal formula Item2 must be null when forming Angle, AngleDerivative or Magnitude signal. Item 2 was set to null for derived signal '{0}'.", _name);
                            // Entries are replaced in place within the builder's own list.
                            _formula[i] = Tuple.Create(tup.Item1, (string)null, tup.Item3);
                        }
                    }
                }
                // The built definition gets a copy of the builder's list, so further With calls on
                // this builder leave its Formula as it is.
                return new DerivedSignalDefinition()
                {
                    Name = _name,
                    Type = _type,
                    Formula = new List<Tuple<string, string, double>>(_formula)
                };
            }
        }
    }
}
