// Stand-in for the application server's SaciLog library (not part of this project):
// its log goes to System.Diagnostics.Trace, whose listeners the host configures.
using System.Diagnostics;

namespace SaciLog
{
    public static class Logger
    {
        public static void Write(string message)
        {
            Trace.WriteLine(message, "SaciLog");
        }
    }
}
