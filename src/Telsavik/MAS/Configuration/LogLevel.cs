/*
 * Log severities numbered 0 for Debug through 4 for Fatal, so numeric comparison orders them.
 */
namespace Telsavik.MAS.Configuration
{
    public enum LogLevel
    {
        Debug = 0,
        Information = 1,
        Warning = 2,
        Error = 3,
        Fatal = 4
    }
}
