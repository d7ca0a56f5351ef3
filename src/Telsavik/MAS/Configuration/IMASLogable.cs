/*
 * Sink that receives LogEntry records through a single Log call.
 */
namespace Telsavik.MAS.Configuration
{
    public interface IMASLogable
    {
        void Log(LogEntry entry);
    }
}
