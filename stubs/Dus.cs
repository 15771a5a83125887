// Stand-in for the controller's tracing library Ixvera.Proglibs.Dus: every call is written to stderr.
// Fatal and FatalException only report; the callers go on.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public static void Trace2(string text = "")
        {
            Write("TRACE", text);
        }

        public static void Assert(bool condition, string text)
        {
            if (!condition)
            {
                Write("ASSERT", text);
            }
        }

        public static void Fatal(string text)
        {
            Write("FATAL", text);
        }

        public static void FatalException(Exception e)
        {
            Write("FATAL", e.ToString());
        }

        public static void SDSMessage(string text)
        {
            Write("SDS", text);
        }

        private static void Write(string kind, string text)
        {
            Console.Error.WriteLine("DUS " + kind + ": " + text);
        }
    }
}
