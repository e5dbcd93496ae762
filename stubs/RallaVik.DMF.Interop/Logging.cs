// Stand-in for the DMF desktop host's interop assembly: the host's log is replaced by Trace.
using System;
using System.Diagnostics;

namespace RallaVik.DMF.Interop
{
    public static class Logging
    {
        public static void LogWarning(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void LogError(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }
    }
}
