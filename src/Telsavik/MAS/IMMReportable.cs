using System.Collections.Generic;

namespace Telsavik.MAS
{
    /// <summary>
    /// Defines the report method for concrete implementation of the methods residing on the MM reportable interface.
    /// </summary>
    public interface IMMReportable
    {
        /// <summary>
        /// Publishes the MM results instance as defined by the concrete implementation.
        /// </summary>
        void Report(IDictionary<string, ModeMeterResult> result);
    }
}
