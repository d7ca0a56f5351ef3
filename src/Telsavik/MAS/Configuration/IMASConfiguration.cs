using System;
using System.Collections.Generic;

namespace Telsavik.MAS.Configuration
{
    public interface IMASConfiguration
    {
        /// <summary>
        /// Gets the version number for this configuration.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        string Version { get; }

        /// <summary>
        /// Should be false until Load succeeds, and the lists should only be trusted after that.
        /// </summary>
        bool IsLoaded { get; }

        List<InputSignalDefinition> InputSignalDefinitions { get; }

        double AngleJumpThreshold { get; }

        List<DerivedSignalDefinition> DerivedSignalDefinitions { get; }

        List<AnalyticParamDefinition> AnalyticParamDefinitions { get; }

        /// <summary>
        /// Returns whether loading succeeded rather than throwing.
        /// </summary>
        bool Load();
    }
}
