using System.Diagnostics;

namespace Fennevio.AppProtect
{
    public class Context
    {
        public static string GetStack()
        {
            var t = new StackTrace(true);
            return t.ToString();
        }
    }
}
