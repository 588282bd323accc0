/*
 * A sink that records one message at a given LogLevel.
 */
namespace Melmedex.Rsm.Utilities
{
    public interface ILogger
    {
        void Log(LogLevel level, string msg);
    }
}
