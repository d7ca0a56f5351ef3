/*
 * One validation finding with its severity, element, name and message.
 */
namespace Telsavik.MAS.Configuration
{
    public class ValidationMessage
    {
        public enum SeverityLevel
        {
            Info = 0,
            Warning = 1,
            Error = 2
        }

        /// <summary>
        /// Setters are internal, so only code in this assembly can fill these in.
        /// </summary>
        public SeverityLevel Severity { get; internal set; }
        public string Element { get; internal set; }
        public string Name { get; internal set; }
        public string Message { get; internal set; }
    }
}
