using System.Collections.Generic;

namespace Telsavik.MAS
{
    /// <summary>
    /// Defines the report method for concrete implementation of the methods residing on the OSL reportable interface.
    /// </summary>
    public interface IOSLReportable
    {
        /// <summary>
        /// Publishes the OSL results instance as defined by the concrete implementation.
        /// </summary>
        void Report(IDictionary<string, OscillationSourceLocationResult> result);
    }
}
