/*
 * Reads and writes the configuration of an oscillation source location analytic: a name plus a
 * list of branches, each with a voltage input, a current input, MW and F alarm lists, a rule for
 * combining them, and group memberships. OfXml walks each branch element, parses its alarms
 * through EmbeddedAlarmParamDefinition.OfXml, assembles a BranchInfo through its builder, then
 * hands the list to this type's Builder. ToXml writes the same element names back, so its output
 * can be read again by OfXml. The Builder checks each branch as it is added and again in Build,
 * logging a warning and throwing MASConfigurationException at the first broken rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// Analytic configuration parameter definition for the Oscillation Source Location analytic instance.
    /// </summary>
    [Serializable]
    public sealed class OscillationSourceLocationParamDefinition : AnalyticParamDefinition
    {
        //===================================================================================================
        // PROPERTIES                                                                                           
        //===================================================================================================

        /// <summary>
        /// Branches to be processed.
        /// </summary>
        public List<BranchInfo> Branches { get; private set; }

        /// <summary>
        /// Groups for filtering Branches to be processed.
        /// </summary>
        public List<string> Groups { get; private set; }


        //===================================================================================================
        // PRIVATE STUFF                                                                          
        //===================================================================================================

        /// <summary>
        /// Private constructor for builder use only.
        /// </summary>
        private OscillationSourceLocationParamDefinition(string name)
            : base(name, new List<string>(), new List<string>())
        {
        }


        //===================================================================================================
        // PUBLIC STATIC FUNCTIONS                                                                             
        //===================================================================================================
        
        /// <summary>
        /// Returns parameters from an analytic serialized to XML
        /// </summary>
        /// <param name="xel">The Analytic XML element</param>
        /// <returns>A reference to a populated parameter definition instance</returns>
        public static OscillationSourceLocationParamDefinition OfXml(XElement xel)
        {
            // The root element's own name is not checked; only its name and branches children are
            // read.
            var builder = new OscillationSourceLocationParamDefinition.Builder()
                .WithName(xel.Element("name").Value);

            var branches = new List<BranchInfo>();
            var groupsLocal = new HashSet<string>()
            {
                "Default"
            };

            // Branches are read in document order, and that order is kept through the builder into
            // Branches.
            var branchesElements = xel.Element("branches").Elements("branch");
            foreach (var xline in branchesElements)
            {
                // Element returns null when the child is absent, so a branch lacking identifier,
                // vinput or iinput fails here with a NullReferenceException; an empty element
                // gives an empty string, which the builder rejects later.
                string identifier = xline.Element("identifier").Value;

                string vinput = xline.Element("vinput").Value;
                string iinput = xline.Element("iinput").Value;

                // An absent mwalarms element, a content-free one, or one with no alarm children
                // all leave the list empty; whether that is allowed depends on the alarm logic and
                // is decided by the builder, not here. Any malformed alarm throws from
                // EmbeddedAlarmParamDefinition.OfXml and stops the whole load.
                var alarmnames= xline.Element("mwalarms");
                var mwalarms = new List<EmbeddedAlarmParamDefinition>();
                if (!(alarmnames is null || alarmnames.IsEmpty) && alarmnames.Elements("alarm").Count() > 0)
                {
                    foreach(var xalarm in alarmnames.Elements("alarm"))
                    {
                        mwalarms.Add(EmbeddedAlarmParamDefinition.OfXml(xalarm));
                    }
                }

                // Same rules as the MW list, reusing the variable for the falarms element.
                alarmnames = xline.Element("falarms");
                var falarms = new List<EmbeddedAlarmParamDefinition>();
                if (!(alarmnames is null || alarmnames.IsEmpty) && alarmnames.Elements("alarm").Count() > 0)
                {
                    foreach (var xalarm in alarmnames.Elements("alarm"))
                    {
                        falarms.Add(EmbeddedAlarmParamDefinition.OfXml(xalarm));
                    }
                }

                // Without an alarmlogic element the branch uses MWOnly, so it needs at least one
                // MW alarm and may have no F alarms. Matching ignores case, which is what lets
                // ToXml's lowercase output, such as "mwonly", read back.
                var logic = AlarmLogicOperators.MWOnly;
                var xlogic = xline.Element("alarmlogic");
                if (xlogic is object)
                {
                    // An unrecognised value is a configuration error.
                    if (!Enum.TryParse<AlarmLogicOperators>(xlogic.Value, true, out logic))
                    {
                        // Throwing here keeps a misspelt logic value from passing silently into
                        // the branch.
                        throw new MASConfigurationException(string.Format("Alarm logic '{0}' of branch '{1}' is not AND, MWOnly or ADOnly.", xlogic.Value, identifier));
                    }
                }

                // Group text is taken as written, case and all; the builder later keeps any entry
                // equal to "Default" in any letter case out of the analytic's group list.
                var groups = new List<string>();
                var groupelements = xline.Element("groupmemberships");
                if (!(groupelements is null || groupelements.IsEmpty) && groupelements.Elements("group").Count() > 0)
                {
                    foreach(var xgroup in groupelements.Elements("group"))
                    {
                        groups.Add(xgroup.Value);
                        groupsLocal.Add(xgroup.Value);
                    }
                }

                // BranchInfo.Builder copies these lists into new collections, so the local lists
                // are not shared with the branch.
                var linfo = new BranchInfo.Builder()
                    .WithBranchID(identifier)
                    .WithVInput(vinput).WithIInput(iinput).WithMWAlarmDefinitions(mwalarms).WithFAlarmDefinitions(falarms)
                    .WithAlarmLogic(logic)
                    .WithGroupMembers(groups)
                    .Build();

                branches.Add(linfo);
            }

            // WithBranches validates each branch as it is added, so a broken branch throws here
            // before Build runs its own checks.
            return builder.WithBranches(branches).Build();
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
            // Element names and nesting mirror what OfXml reads.
            XElement xel = new XElement("oscsourcelocation",
                    new XElement("name", this.Name));

            var xlines = new XElement("branches");
            foreach (var line in this.Branches)
            {
                // A branch with no alarms of a kind still gets an empty mwalarms or falarms
                // element; OfXml reads such an element back as an empty list.
                var xmwalarms = new XElement("mwalarms");
                foreach(var xalarm in line.MWAlarmDefinitions)
                {
                    xmwalarms.Add(xalarm.ToXml());
                }

                var xfalarms = new XElement("falarms");
                foreach (var xalarm in line.FAlarmDefinitions)
                {
                    xfalarms.Add(xalarm.ToXml());
                }

                // Branches that went through the builder carry "Default" in their set, so it is
                // written out with the other groups and comes back in on the next load without
                // being duplicated, since the set ignores repeats.
                var xgroups = new XElement("groupmemberships");
                foreach(var group in line.GroupMembership)
                {
                    xgroups.Add(new XElement("group", group));
                }

                // alarmlogic is lowercased, e.g. AND becomes "and"; OfXml parses it ignoring case.
                var xline = new XElement("branch",
                    new XElement("identifier", line.BranchID),
                    new XElement("vinput", line.VInput),
                    new XElement("iinput", line.IInput),
                    xmwalarms,
                    xfalarms,
                    new XElement("alarmlogic", line.AlarmLogic.ToString().ToLower()),
                    xgroups);

                xlines.Add(xline);
            }
            xel.Add(xlines);

            return xel;
        }

        //===================================================================================================
        // INNER CLASSES                                                                             
        //===================================================================================================

        /// <summary>
        /// Builder class for OSL analytic param definition.
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// Private fields.
            /// </summary>
            private string _name;
            /// <summary>
            /// Seeded with "Default" and never shrunk, so Groups always contains it, even when no
            /// branch names any group.
            /// </summary>
            private HashSet<string> _groups = new HashSet<string>() {"Default"};
            private List<BranchInfo> _lines = new List<BranchInfo>();

            /// <summary>
            /// Builder method for Name property.
            /// </summary>
            /// <param name="value">Name of the analytic.</param>
            /// <returns>A reference to the builder</returns>
            public OscillationSourceLocationParamDefinition.Builder WithName(string value)
            {
                _name = value;
                return this;
            }

            /// <summary>
            /// Builder method for Branches property.
            /// </summary>
            /// <param name="value">A collection of branch definition instances.</param>
            /// <returns>A reference to the builder</returns>
            public OscillationSourceLocationParamDefinition.Builder WithBranches(IEnumerable<BranchInfo> value)
            {
                // Branches are added one at a time, so the first invalid one throws and the ones
                // before it stay in this builder.
                foreach (var info in value)
                {
                    WithBranchInfoEntry(info);
                }

                return this;
            }

            /// <summary>
            /// Builder method to add a BranchInfo parameter definition to the analytic.
            /// </summary>
            /// <param name="value">A branch to add to the analytic.</param>
            /// <returns>A reference to the builder</returns>
            public OscillationSourceLocationParamDefinition.Builder WithBranchInfoEntry(BranchInfo value)
            {
                var branch = value;
                // This instance is made only to reach its _logger for the warnings below; it is
                // not returned.
                var param = new OscillationSourceLocationParamDefinition(_name);
                if (string.IsNullOrWhiteSpace(branch.BranchID))
                {
                    param._logger.LogWarning("BranchID is null or empty. Analytics must have a name.");
                    throw new MASConfigurationException("BranchID is null or empty.");
                }

                if (string.IsNullOrWhiteSpace(branch.VInput))
                {
                    param._logger.LogWarning("VInput is null or empty. The name of the voltage phasor input must be present.");
                    throw new MASConfigurationException("VInput is null or empty.");
                }

                if (string.IsNullOrWhiteSpace(branch.IInput))
                {
                    param._logger.LogWarning("IInput is null or empty. The name of the current phasor input must be present.");
                    throw new MASConfigurationException("IInput is null or empty.");
                }

                // An empty MW list is rejected when the logic is AND or MWOnly; under any other
                // logic it is accepted.
                if (branch.MWAlarmDefinitions is null || branch.MWAlarmDefinitions.Count() < 1)
                {
                    if (branch.AlarmLogic == AlarmLogicOperators.AND || branch.AlarmLogic == AlarmLogicOperators.MWOnly)
                    {
                        param._logger.LogWarning("MWAlarmDefinitions is null, empty. At least one valid MW alarm definition must be present.");
                        throw new MASConfigurationException("MWAlarmDefinitions is null or empty.");
                    }
                }

                // Likewise an empty F list is rejected under AND or ADOnly. Example: a branch with
                // MW alarms only and logic AND fails here, while the same branch with MWOnly
                // passes.
                if (branch.FAlarmDefinitions is null || branch.FAlarmDefinitions.Count() < 1)
                {
                    if (branch.AlarmLogic == AlarmLogicOperators.AND || branch.AlarmLogic == AlarmLogicOperators.ADOnly)
                    {
                        param._logger.LogWarning("FAlarmDefinitions is null, empty. At least one valid F alarm definition must be present.");
                        throw new MASConfigurationException("FAlarmDefinitions is null or empty.");
                    }
                }

                // This changes the set held by the BranchInfo passed in, not a copy, so the
                // caller's object gains "Default" too.
                branch.GroupMembership.Add("Default");
                HashSet<string> groupHash = new HashSet<string>()
                {
                    "Default"
                };
                // value and branch are the same object, so each group reaching the inner branch
                // Add is already in its set and that call leaves the set unchanged; the effective
                // step is adding the group to _groups. Any casing of "Default" is skipped, e.g.
                // groups {"North", "default"} add only "North" to _groups, while the branch's set
                // keeps "default" and "Default" side by side.
                foreach (var group in value.GroupMembership)
                {
                    if (!group.Equals("Default",System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (groupHash.Add(group))
                        {
                            branch.GroupMembership.Add(group);
                            _groups.Add(group);
                        }
                    }
                }

                _lines.Add(branch);
                return this;
            }

            /// <summary>
            /// Builder method to build an OSL analytic parameter definition instance.
            /// </summary>
            /// <returns>A reference to the builder</returns>
            public OscillationSourceLocationParamDefinition Build()
            {
                // As in WithBranchInfoEntry, this instance exists only for its logger.
                var param = new OscillationSourceLocationParamDefinition(_name);
                if (string.IsNullOrWhiteSpace(_name))
                {
                    param._logger.LogWarning("Name is null or empty. Analytics must have a name.");
                    throw new MASConfigurationException("Name is null or empty.");
                }

                // An analytic with no branches cannot be built, so a branches element with no
                // branch children fails here.
                if (_lines.Count < 1)
                {
                    param._logger.LogWarning("There are no Branches defined. OSL analytic must have at least one line.");
                    throw new MASConfigurationException("There are no Branches defined.");
                }

                // The branch checks repeat those of WithBranchInfoEntry; the rule added here is
                // uniqueness. BranchIDs are compared with the default ordinal, case-sensitive
                // string comparer, so "A-B-1" and "a-b-1" count as different branches.
                var branchids = new HashSet<string>();
                foreach (var line in _lines)
                {
                    if (string.IsNullOrWhiteSpace(line.BranchID))
                    {
                        var warning = string.Format("BranchID is null or empty in group '{0}'. Branches must have an identifier.", _name);
                        param._logger.LogWarning(warning);
                        throw new MASConfigurationException("Name is null or empty.");
                    }

                    if (string.IsNullOrWhiteSpace(line.VInput))
                    {
                        var warning = string.Format("VInput is null or empty in group '{0}'. Branches must have a valid VInput.", _name);
                        param._logger.LogWarning(warning);
                        throw new MASConfigurationException("VInput is null or empty.");
                    }

                    if (string.IsNullOrWhiteSpace(line.IInput))
                    {
                        var warning = string.Format("IInput is null or empty in group '{0}'. Branches must have a valid IInput.", _name);
                        param._logger.LogWarning(warning);
                        throw new MASConfigurationException("IInput is null or empty.");
                    }

                    // HashSet.Add returns false for an ID already seen, so the second occurrence
                    // of a BranchID throws, not the first.
                    if (!branchids.Add(line.BranchID))
                    {
                        var warning = string.Format("Duplicate BranchID '{0}' in group '{1}' of OSL analytic. Line identifiers must be unique.", line.BranchID, _name);
                        param._logger.LogWarning(warning);
                        throw new MASConfigurationException("Name is not unique.");
                    }

                    if (line.MWAlarmDefinitions is null || line.MWAlarmDefinitions.Count() < 1)
                    {
                        if (line.AlarmLogic == AlarmLogicOperators.AND || line.AlarmLogic == AlarmLogicOperators.MWOnly)
                        {
                            var warning = string.Format("MWAlarmDefinitions is null or empty for BranchID '{0}' in group '{1}' of OSL analytic. Branches must have at least one valid MW alarm.", line.BranchID, _name);
                            param._logger.LogWarning(warning);
                            throw new MASConfigurationException("MWAlarmDefinitions is missing or empty.");
                        }
                    }

                    if (line.FAlarmDefinitions is null || line.FAlarmDefinitions.Count() < 1)
                    {
                        if (line.AlarmLogic == AlarmLogicOperators.AND || line.AlarmLogic == AlarmLogicOperators.ADOnly)
                        {
                            var warning = string.Format("FAlarmDefinitions is null or empty for BranchID '{0}' in group '{1}' of OSL analytic. Branches must have at least one valid F alarm.", line.BranchID, _name);
                            param._logger.LogWarning(warning);
                            throw new MASConfigurationException("FAlarmDefinitions is missing or empty.");
                        }
                    }
                }

                // The returned instance is made fresh from the checked fields; Groups is taken as
                // a list from the builder's group set at this moment.
                return new OscillationSourceLocationParamDefinition(_name)
                {
                    Branches = _lines,
                    Groups = _groups.ToList()
                };
            }
        }
    }
}
