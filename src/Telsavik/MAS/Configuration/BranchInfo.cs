using System;
using System.Collections.Generic;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// Immutable data class used to create oscillation line info for the OSL analytics
    /// </summary>
    [Serializable]
    public sealed class BranchInfo
    {
        /// <summary>
        /// Properties.
        /// </summary>
        public string BranchID { get; private set; }
        /// <summary>
        /// Properties have private setters, but the collections are exposed mutable, and
        /// WithBranchInfoEntry mutates GroupMembership after Build.
        /// </summary>
        public string VInput { get; private set; }
        public string IInput { get; private set; }
        /// <summary>
        /// At runtime these are the builder's List instances, so they can be enumerated more than
        /// once.
        /// </summary>
        public IEnumerable<EmbeddedAlarmParamDefinition> MWAlarmDefinitions { get; private set; }
        public IEnumerable<EmbeddedAlarmParamDefinition> FAlarmDefinitions { get; private set; }
        public AlarmLogicOperators AlarmLogic { get; private set; }
        public HashSet<string> GroupMembership { get; private set; }

        /// <summary>
        /// Provides a nice builder
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// List of mw alarm definitions, assembled one by one. Required.
            /// </summary>
            private List<EmbeddedAlarmParamDefinition> _mwalarms = new List<EmbeddedAlarmParamDefinition>();

            /// <summary>
            /// List of f alarm definitions, assembled one by one. Required.
            /// </summary>
            private List<EmbeddedAlarmParamDefinition> _falarms = new List<EmbeddedAlarmParamDefinition>();

            /// <summary>
            /// Logic to combine MW and F alarms. Default is MW Only.
            /// </summary>
            private AlarmLogicOperators _logic = AlarmLogicOperators.MWOnly;

            /// <summary>
            /// Unique groups
            /// </summary>
            private HashSet<string> _groups = new HashSet<string>();

            /// <summary>
            /// None of these is validated here; blank or null values are rejected by the analytic
            /// builder.
            /// </summary>
            private string _lineid, _vinput, _iinput;

            /// <summary>
            /// Builder method for the LineID.
            /// </summary>
            /// <param name="value">Valid branch identifier, such as "From-To-ID"</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithBranchID(string value)
            {
                _lineid = value;
                return this;
            }

            /// <summary>
            /// Builder method for the VInput.
            /// </summary>
            /// <param name="value">Valid PMU input name.</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithVInput(string value)
            {
                _vinput = value;
                return this;
            }

            /// <summary>
            /// Builder method for the IInput.
            /// </summary>
            /// <param name="value">Valid PMU input name.</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithIInput(string value)
            {
                _iinput = value;
                return this;
            }

            /// <summary>
            /// Builder method to add an alarm definition to this branch's MW alarm list.
            /// </summary>
            /// <param name="value">Valid alarm definition.</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithMWAlarmDefinition(EmbeddedAlarmParamDefinition value)
            {
                _mwalarms.Add(value);
                return this;
            }

            /// <summary>
            /// Builder method to add alarm definitions to this branch's MW alarm list.
            /// </summary>
            /// <param name="values">A collection of valid alarm definitions.</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithMWAlarmDefinitions(IEnumerable<EmbeddedAlarmParamDefinition> values)
            {
                // AddRange throws ArgumentNullException on null. Alarms accumulate, so calling
                // this twice appends rather than replaces.
                _mwalarms.AddRange(values);
                return this;
            }

            /// <summary>
            /// Builder method to add an alarm definition to this branch's F alarm list.
            /// </summary>
            /// <param name="value">Valid alarm definition.</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithFAlarmDefinition(EmbeddedAlarmParamDefinition value)
            {
                _falarms.Add(value);
                return this;
            }

            /// <summary>
            /// Builder method to add alarm definitions to this branch's F alarm list.
            /// </summary>
            /// <param name="values">A collection of valid alarm definitions.</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithFAlarmDefinitions(IEnumerable<EmbeddedAlarmParamDefinition> values)
            {
                _falarms.AddRange(values);
                return this;
            }

            /// <summary>
            /// Builder method to set the logic type, if not using the default logic.
            /// </summary>
            /// <param name="value">An AlarmLogicOperators enumeration member.</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithAlarmLogic(AlarmLogicOperators value)
            {
                _logic = value;
                return this;
            }

            /// <summary>
            /// Builder method to add unique group identifiers for filtering.
            /// </summary>
            /// <param name="values">A collection of group identifiers.</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithGroupMembers(IEnumerable<string> values)
            {
                // The union drops duplicates using case-sensitive comparison; a null sequence
                // throws.
                _groups.UnionWith(values);
                return this;
            }

            /// <summary>
            /// Builder method to add a Group identifier.
            /// </summary>
            /// <param name="value">A group identifier string.</param>
            /// <returns>A reference to the builder.</returns>
            public BranchInfo.Builder WithGroupMember(string value)
            {
                _groups.Add(value);
                return this;
            }

            /// <summary>
            /// Returns a new immutable BranchInfo
            /// </summary>
            /// <returns>A new BranchInfo populated with the builder</returns>
            public BranchInfo Build()
            {
                // The builder's collections are copied, so reusing the builder after Build
                // leaves every BranchInfo it produced as it was.
                return new BranchInfo
                {
                    BranchID = _lineid,
                    VInput = _vinput,
                    IInput = _iinput,
                    MWAlarmDefinitions = new List<EmbeddedAlarmParamDefinition>(_mwalarms),
                    FAlarmDefinitions = new List<EmbeddedAlarmParamDefinition>(_falarms),
                    AlarmLogic = _logic,
                    GroupMembership = new HashSet<string>(_groups)
                };
            }
        }
    }
}
