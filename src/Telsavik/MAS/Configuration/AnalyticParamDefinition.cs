using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// A base class defining common configuration parameters for all analytics.
    /// </summary>
    /// <remarks>This class is made immutable after a successful build to avoid issues with cache invalidation elsewhere in the system.</remarks>
    [Serializable]
    public abstract class AnalyticParamDefinition : IMASConfigElement, IMASLoggerInjector
    {
        /// <summary>An instance of the logger interface.</summary>
        protected IMASLogable _logger;

        /// <summary>Analytic name</summary>
        public string Name { get; private set; }

        /// <summary>Derived signals in the MAS X SDK so that the analytic can be more easily identified within the MAS X SDK application.</summary>
        public List<string> TargetDerivedSignalNames { get; private set; }

        /// <summary>Tier 2 analytics subscribred to in the MAS X SDK so that the analytic can be more easily identified within the MAS X SDK application.</summary>
        [Obsolete("This property is only used by inverse time alarm. There are no more Tier2 analytics.")]
        public List<string> TargetAnalyticNames { get; private set; }

        /// <summary>
        /// Save this data as Xml.
        /// </summary>
        /// <returns>Element containing data in Xml form.</returns>
        public abstract XElement ToXml();

        /// <summary>
        /// Base constructor for an AnalyticParamDefinition.
        /// </summary>
        /// <param name="name">The name of the analytic</param>
        /// <param name="dsnames">The names of the target derived signals.</param>
        /// <param name="anames">The names of the target tier 2 analytics.</param>
        protected AnalyticParamDefinition(string name, IEnumerable<string> dsnames, IEnumerable<string> anames)
        {
            Name = name;
            // Copies are taken, so later changes to the caller's sequences do not reach this
            // instance. A null sequence throws here.
            TargetDerivedSignalNames = new List<string>(dsnames);
            TargetAnalyticNames = new List<string>(anames);
        }

        /// <summary>
        /// Constructor for an AnalyticParamDefinition.
        /// </summary>
        /// <param name="name">The name of the analytic</param>
        /// <param name="dsnames">The names of the target derived signals.</param>
        protected AnalyticParamDefinition(string name, IEnumerable<string> dsnames)
        {
            // This overload leaves TargetAnalyticNames null, so callers must allow for null on
            // instances built this way.
            Name = name;
            TargetDerivedSignalNames = new List<string>(dsnames);
        }

        /// <summary>
        /// Inject the logger interface to report exceptions.
        /// </summary>
        /// <param name="logger">The logger interface.</param>
        public void InjectLogger(IMASLogable logger)
        {
            _logger = logger;
        }
    }
}
