/*
 * Names the levels passed to Agent.Log, from Error as 1 up to Trace as 5.
 */
namespace Fennevio.AppProtect
{
    public enum LogLevel
    {
        Error = 1,
        Warn,
        Info,
        Debug,
        Trace
    }
}
