namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// Provides extended functionality for structures and classes used in configuration of the MAS X SDK.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Determine whther or not a specified input signal unit type is classified as a voltage phasor.
        /// </summary>
        /// <param name="units">Any valid InputSignalUnits value.</param>
        /// <returns>True if the input signal type is VLL, VLN, kVLL or kVLN; otherwise false.</returns>
        public static bool IsVoltagePhasor(this InputSignalUnits units)
        {
            // The phasor classification is by unit only; Generic and any unlisted unit give false.
            return (units == InputSignalUnits.VLL) || (units == InputSignalUnits.VLN) || (units == InputSignalUnits.kVLL) || (units == InputSignalUnits.kVLN);
        }

        /// <summary>
        /// Determine whther or not a specified input signal unit type is classified as a current phasor.
        /// </summary>
        /// <param name="units">Any valid InputSignalUnits value.</param>
        /// <returns>True if the input signal type is A or kA; otherwise false.</returns>
        public static bool IsCurrentPhasor(this InputSignalUnits units)
        {
            return (units == InputSignalUnits.A) || (units == InputSignalUnits.kA);
        }
    }
}
