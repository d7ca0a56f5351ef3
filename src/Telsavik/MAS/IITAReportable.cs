using System.Collections.Generic;

namespace Telsavik.MAS
{
    /// <summary>
    /// Defines the report method for concrete implementation of the methods residing on the ITA reportable interface.
    /// </summary>
    public interface IITAReportable
    {
        /// <summary>
        /// Publishes the ITA results instance as defined by the concrete implementation.
        /// </summary>
        /// <param name="result">The inverse time alarm results.</param>
        void Report(IDictionary<string, InverseTimeAlarmResult> result);
    }
}
