/*
 * Captures the caller's stack trace, including file and line info, as text.
 */
using System.Diagnostics;

namespace Fennevio.AppProtect
{
    public class Context
    {
        public static string GetStack()
        {
            return new StackTrace(true).ToString();
        }
    }
}
