/*
 * Lets an object be handed an IMASLogable to send its log entries to.
 */
namespace Telsavik.MAS.Configuration
{
    public interface IMASLoggerInjector
    {
        void InjectLogger(IMASLogable logger);
    }
}
