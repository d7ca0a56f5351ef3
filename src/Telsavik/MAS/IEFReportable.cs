using System.Collections.Generic;

namespace Telsavik.MAS
{
    /// <summary>
    /// Defines the report method for concrete implementation of the methods residing on the energy flow reportable interface.
    /// </summary>
    public interface IEFReportable
    {
        /// <summary>
        /// Publishes the energy flow results instance as defined by the concrete implementation.
        /// </summary>
        /// <param name="result">The energy flow results.</param>
        void Report(IDictionary<string, EnergyFlowResult> result);
    }
}
