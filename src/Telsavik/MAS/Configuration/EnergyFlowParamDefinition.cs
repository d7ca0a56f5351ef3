/*
 * Converts Energy Flow analytic groups between XML and objects. OfXml reads each line element's
 * identifier, inputs, MW and F alarm lists and alarm logic, and builds a LineInfo for each with
 * LineInfo.Builder. It then hands the lines to EnergyFlowParamDefinition.Builder. That builder
 * checks each line as it is added and checks all lines again in Build, including the group name, a
 * non-empty line list and unique identifiers. ToXml writes the same element shape back, so its
 * output can be read by OfXml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Common.Logging;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// Represents the definition of one Telsavik.MAS.Analytics.EnergyFlow analytic.
    /// </summary>
    [Serializable]
    public sealed class EnergyFlowParamDefinition : AnalyticParamDefinition
    {
        /// <summary>
        /// Passes two empty lists to the base constructor. Lines stays unset until Builder.Build
        /// assigns it, so instances are only created complete through the Builder.
        /// </summary>
        private EnergyFlowParamDefinition(string name)
                   : base(name, (IEnumerable<string>)new List<string>() { }, (IEnumerable<string>)new List<string>() { })
        {
        }

        public List<LineInfo> Lines { get; private set; }

        /// <summary>
        /// Expects groupname and lines elements, and identifier, vinput and iinput in every line. A
        /// missing one makes Element return null, and reading Value from it throws
        /// NullReferenceException before any validation runs.
        /// </summary>
        public static EnergyFlowParamDefinition OfXml(XElement xel)
        {
            List<LineInfo> lines = new List<LineInfo>();

            foreach (XElement lel in xel.Element("lines").Elements("line"))
            {
                string lineid = lel.Element("identifier").Value;
                string vinput = lel.Element("vinput").Value;
                string iinput = lel.Element("iinput").Value;
                List<EmbeddedAlarmParamDefinition> mwalarms = new List<EmbeddedAlarmParamDefinition>();
                XElement mwalarmsel = lel.Element("mwalarms");
                // An absent, self-closing or alarm-less mwalarms element leaves the list empty.
                // Whether that is allowed depends on the alarm logic, which the builders check.
                if (mwalarmsel != null && !mwalarmsel.IsEmpty
                  && mwalarmsel.Elements("alarm").Count() > 0)
                {
                    foreach (XElement ael in mwalarmsel.Elements("alarm"))
                    {
                        mwalarms.Add(EmbeddedAlarmParamDefinition.OfXml(ael));
                    }
                }
                List<EmbeddedAlarmParamDefinition> falarms = new List<EmbeddedAlarmParamDefinition>();
                XElement falarmsel = lel.Element("falarms");
                if (falarmsel != null && !falarmsel.IsEmpty
                  && falarmsel.Elements("alarm").Count() > 0)
                {
                    foreach (XElement ael in falarmsel.Elements("alarm"))
                    {
                        falarms.Add(EmbeddedAlarmParamDefinition.OfXml(ael));
                    }
                }
                // MWOnly is the default when alarmlogic is absent. It matches LineInfo.Builder's
                // default, and it means a line without that element needs at least one MW alarm.
                AlarmLogicOperators logic = AlarmLogicOperators.MWOnly;
                XElement alel = lel.Element("alarmlogic");
                if (alel != null)
                {
                    // TryParse ignores case, which matches ToXml writing the value in lower case.
                    // Text that names no operator is a configuration error.
                    if (!Enum.TryParse(alel.Value, true, out logic))
                    {
                        throw new MASConfigurationException(string.Format("Alarm logic '{0}' of line '{1}' is not AND, MWOnly or ADOnly.", alel.Value, lineid));
                    }
                }
                // The alarm lists are copied into the LineInfo builder with AddRange.
                // LineInfo.Builder.Build does no checks of its own; its values are first checked
                // when the line reaches WithLines below.
                LineInfo line = new LineInfo.Builder()
                                            .WithLineID(lineid)
                                            .WithVInput(vinput)
                                            .WithIInput(iinput)
                                            .WithMWAlarmDefinitions(mwalarms)
                                            .WithFAlarmDefinitions(falarms)
                                            .WithAlarmLogic(logic)
                                            .Build();
                lines.Add(line);
            }

            // WithName is called before WithLines, so the log and exception paths in
            // WithLineInfoEntry already have the group name. A line that fails a check stops the
            // whole group with MASConfigurationException.
            return new EnergyFlowParamDefinition.Builder()
                                                .WithName(xel.Element("groupname").Value)
                                                .WithLines(lines)
                                                .Build();
        }
        /// <summary>
        /// Always writes both mwalarms and falarms, even when they are empty, and writes alarmlogic
        /// in lower case. OfXml skips empty alarm lists and parses the logic without regard to
        /// case, so a definition survives a round trip.
        /// </summary>
        public override XElement ToXml()
        {
            XElement xel = new XElement("efgroup",
                             new XElement("groupname", this.Name)
                           );

            XElement lines = new XElement("lines");
            foreach (LineInfo l in this.Lines)
            {
                XElement mwalarms = new XElement("mwalarms");
                foreach(EmbeddedAlarmParamDefinition mwa in l.MWAlarmDefinitions)
                {
                    mwalarms.Add(mwa.ToXml());
                }
                XElement falarms = new XElement("falarms");
                foreach(EmbeddedAlarmParamDefinition fa in l.FAlarmDefinitions)
                {
                    falarms.Add(fa.ToXml());
                }
                XElement line = new XElement("line",
                               new XElement("identifier", l.LineID),
                               new XElement("vinput", l.VInput),
                               new XElement("iinput", l.IInput),
                               mwalarms,
                               falarms,
                               new XElement("alarmlogic",
                                            l.AlarmLogic.ToString().ToLower()
                               )
                             );
                lines.Add(line);
            }
            xel.Add(lines);

            return xel;
        }

        /// <summary>
        /// Collects a name and lines. It checks each line when it is added and checks every line
        /// again in Build, so lines reach the result only after passing both checks.
        /// </summary>
        public class Builder
        {
            private string _name;


            public Builder WithName(string value)
            {
                this._name = value;
                return this;
            }
            public Builder WithLines(IEnumerable<LineInfo> value)
            {
                foreach (LineInfo li in value)
                {
                    this.WithLineInfoEntry(li);
                }
                return this;
            }
            /// <summary>
            /// Runs the per-line checks before adding, so a rejected line is never stored. The
            /// instance x is created only to reach its _logger, and it is then discarded.
            /// </summary>
            public Builder WithLineInfoEntry(LineInfo value)
            {
                LineInfo l = value;
                EnergyFlowParamDefinition x = new EnergyFlowParamDefinition(this._name);
                if (string.IsNullOrWhiteSpace(l.LineID))
                {
                    x._logger.LogWarning("LineID is null or empty. Analytics must have a name.");
                    throw new MASConfigurationException("LineID is null or empty.");
                }
                if (string.IsNullOrWhiteSpace(l.VInput))
                {
                    x._logger.LogWarning("VInput is null or empty. The name of the voltage phasor input must be present.");
                    throw new MASConfigurationException("VInput is null or empty.");
                }
                if (string.IsNullOrWhiteSpace(l.IInput))
                {
                    x._logger.LogWarning("IInput is null or empty. The name of the current phasor input must be present.");
                    throw new MASConfigurationException("IInput is null or empty.");
                }

                // Which alarm lists may be empty depends on the logic. AND needs both lists
                // filled, MWOnly needs MW alarms and ADOnly needs F alarms. Example: ADOnly with
                // zero MW alarms and one F alarm passes both checks. The same line with AND throws
                // at the MW check.
                if (l.MWAlarmDefinitions == null || l.MWAlarmDefinitions.Count() < 1)
                {
                    if (l.AlarmLogic == AlarmLogicOperators.AND || l.AlarmLogic == AlarmLogicOperators.MWOnly)
                    {
                        x._logger.LogWarning("MWAlarmDefinitions is null, empty. At least one valid MW alarm definition must be present.");
                        throw new MASConfigurationException("MWAlarmDefinitions is null or empty.");
                    }
                }
                if (l.FAlarmDefinitions == null || l.FAlarmDefinitions.Count() < 1)
                {
                    if (l.AlarmLogic == AlarmLogicOperators.AND || l.AlarmLogic == AlarmLogicOperators.ADOnly)
                    {
                        x._logger.LogWarning("FAlarmDefinitions is null, empty. At least one valid F alarm definition must be present.");
                        throw new MASConfigurationException("FAlarmDefinitions is null or empty.");
                    }
                }
                // Stores the caller's LineInfo reference itself, not a copy.
                this._lines.Add(value);
                return this;
            }

            /// <summary>
            /// Holds every accepted line across calls. Duplicate identifiers are allowed here and
            /// are only caught in Build.
            /// </summary>
            private List<LineInfo> _lines = new List<LineInfo>() { };

            /// <summary>
            /// Checks the name first, then that there is at least one line. It then repeats the
            /// per-line checks in list order, so the first failing line decides which exception is
            /// thrown.
            /// </summary>
            public EnergyFlowParamDefinition Build()
            {
                EnergyFlowParamDefinition x = new EnergyFlowParamDefinition(this._name);

                if(string.IsNullOrWhiteSpace(this._name))
                {
                    x._logger.LogWarning("Name is null or empty. Analytics must have a name.");
                    throw new MASConfigurationException("Name is null or empty.");
                }
                if (this._lines.Count < 1)
                {
                    x._logger.LogWarning("There are no Lines defined. Energy Flow analytic must have at least one line.");
                    throw new MASConfigurationException("There are no Lines defined.");
                }
                // Uses the default string comparer, which is ordinal and case-sensitive. Example:
                // lines "L1", "L2", "L1" fail on the third line because Add returns false, while
                // "L1" and "l1" are both accepted.
                HashSet<string> lineNames = new HashSet<string>();
                foreach (LineInfo l in this._lines)
                {
                    if (string.IsNullOrWhiteSpace(l.LineID))
                    {
                        string msg = string.Format("LineID is null or empty in group '{0}'. Lines must have an identifier.", this._name);
                        x._logger.LogWarning(msg);
                        throw new MASConfigurationException("Name is null or empty.");
                    }
                    if (string.IsNullOrWhiteSpace(l.VInput))
                    {
                        string msg = string.Format("VInput is null or empty in group '{0}'. Lines must have a valid VInput.", this._name);
                        x._logger.LogWarning(msg);
                        throw new MASConfigurationException("VInput is null or empty.");
                    }
                    if (string.IsNullOrWhiteSpace(l.IInput))
                    {
                        string msg = string.Format("IInput is null or empty in group '{0}'. Lines must have a valid IInput.", this._name);
                        x._logger.LogWarning(msg);
                        throw new MASConfigurationException("IInput is null or empty.");
                    }
                    if (!lineNames.Add(l.LineID))
                    {
                        string msg = string.Format("Duplicate LineID '{0}' in group '{1}' of Energy Flow analytic. Line identifiers must be unique.", l.LineID, this._name);
                        x._logger.LogWarning(msg);
                        throw new MASConfigurationException("Name is not unique.");
                    }
                    if (l.MWAlarmDefinitions == null || l.MWAlarmDefinitions.Count() < 1)
                    {
                        if (l.AlarmLogic == AlarmLogicOperators.AND || l.AlarmLogic == AlarmLogicOperators.MWOnly)
                        {
                            string msg = string.Format("MWAlarmDefinitions is null or empty for LineID '{0}' in group '{1}' of Energy Flow analytic. Lines must have at least one valid MW alarm.", l.LineID, this._name);
                            x._logger.LogWarning(msg);
                            throw new MASConfigurationException("MWAlarmDefinitions is missing or empty.");
                        }
                    }
                    if (l.FAlarmDefinitions == null || l.FAlarmDefinitions.Count() < 1)
                    {
                        if (l.AlarmLogic == AlarmLogicOperators.AND || l.AlarmLogic == AlarmLogicOperators.ADOnly)
                        {
                            string msg = string.Format("FAlarmDefinitions is null or empty for LineID '{0}' in group '{1}' of Energy Flow analytic. Lines must have at least one valid F alarm.", l.LineID, this._name);
                            x._logger.LogWarning(msg);
                            throw new MASConfigurationException("FAlarmDefinitions is missing or empty.");
                        }
                    }
                }
                // Hands the builder's own _lines list to the result. Calling WithLineInfoEntry on
                // this builder afterwards would append to the Lines of the definition it already
                // returned.
                return new EnergyFlowParamDefinition(this._name) { Lines = this._lines };
            }
        }
    }
    /// <summary>
    /// Represents one entry in the Lines table for an Energy Flow analytic 
    /// </summary>
    [Serializable]
    public sealed class LineInfo
    {
        /// <summary>
        /// Each property has a private setter and is set only by LineInfo.Builder.Build, so a
        /// LineInfo does not change after it is built.
        /// </summary>
        public string LineID { get; private set; }
        public string VInput { get; private set; }
        public string IInput { get; private set; }
        /// <summary>
        /// Holds the builder's list object itself, because Build assigns _mwalarms directly. Adding
        /// alarms through the same builder after Build also changes this LineInfo.
        /// </summary>
        public IEnumerable<EmbeddedAlarmParamDefinition> MWAlarmDefinitions { get; private set; }
        public IEnumerable<EmbeddedAlarmParamDefinition> FAlarmDefinitions { get; private set; }
        public AlarmLogicOperators AlarmLogic { get; private set; }
        /// <summary>
        /// Represents one entry in the Lines table for an Energy Flow analytic 
        /// </summary>
        public LineInfo() : base() { }
        /// <summary>
        /// Builder class for LineInfo
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// Identifier and input names start as null. Nothing here requires them to be set;
            /// EnergyFlowParamDefinition.Builder rejects null or blank values.
            /// </summary>
            private string _lineid;
            private string _vinput;
            private string _iinput;
            private List<EmbeddedAlarmParamDefinition> _mwalarms = new List<EmbeddedAlarmParamDefinition>() { };
            private List<EmbeddedAlarmParamDefinition> _falarms= new List<EmbeddedAlarmParamDefinition>() { };
            /// <summary>
            /// MWOnly is the default logic, so a line built without WithAlarmLogic needs at least
            /// one MW alarm to be accepted into a group.
            /// </summary>
            private AlarmLogicOperators _logic = AlarmLogicOperators.MWOnly;
            public Builder WithLineID(string value)
            {
                this._lineid = value;
                return this;
            }
            public Builder WithVInput(string value)
            {
                this._vinput = value;
                return this;
            }
            public Builder WithIInput(string value)
            {
                this._iinput = value;
                return this;
            }
            /// <summary>
            /// Appends to the list and can be mixed with WithMWAlarmDefinitions; both calls add to
            /// the same list in call order.
            /// </summary>
            public Builder WithMWAlarmDefinition(EmbeddedAlarmParamDefinition value)
            {
                this._mwalarms.Add(value);
                return this;
            }
            public Builder WithMWAlarmDefinitions(IEnumerable<EmbeddedAlarmParamDefinition> values)
            {
                // AddRange throws ArgumentNullException for a null sequence. An empty sequence
                // adds nothing.
                this._mwalarms.AddRange(values);
                return this;
            }
            public Builder WithFAlarmDefinition(EmbeddedAlarmParamDefinition value)
            {
                this._falarms.Add(value);
                return this;
            }
            public Builder WithFAlarmDefinitions(IEnumerable<EmbeddedAlarmParamDefinition> values)
            {
                this._falarms.AddRange(values);
                return this;
            }
            public Builder WithAlarmLogic(AlarmLogicOperators value)
            {
                this._logic = value;
                return this;
            }
            /// <summary>
            /// Copies the current builder state without checks, so a LineInfo with missing inputs
            /// or alarms can be built. It fails only when added to an
            /// EnergyFlowParamDefinition.Builder.
            /// </summary>
            public LineInfo Build()
            {
                return new LineInfo()
                {
                    LineID = this._lineid,
                    VInput = this._vinput,
                    IInput = this._iinput,
                    MWAlarmDefinitions = this._mwalarms,
                    FAlarmDefinitions = this._falarms,
                    AlarmLogic = this._logic
                };
            }
        }
    }
}
