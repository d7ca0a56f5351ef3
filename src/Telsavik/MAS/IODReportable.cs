using System.Collections.Generic;

namespace Telsavik.MAS
{
    /// <summary>
    /// Defines the report method for concrete implementation of the methods residing on the OD reportable interface.
    /// </summary>
    public interface IODReportable
    {
        /// <summary>
        /// Publishes the OD results instance as defined by the concrete implementation.
        /// </summary>
        void Report(IDictionary<string, OscillationDetectorResult> result);
    }
}
