// Stand-in for the host application's diagnostics log (see README).
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRAVEVIO.Robotics.RobotStudio.Diagnostics
{
    // Keeps every exception it logs, with the text given with it.
    public static class ApplicationLogger
    {
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        public static List<string> Messages { get; } = new List<string>();

        public static void LogException(Exception exception)
        {
            LogException(exception, false);
        }

        public static void LogException(Exception exception, bool showToUser)
        {
            Exceptions.Add(exception);
            Messages.Add(exception?.Message);
        }

        public static void LogExceptionOnce(Exception exception)
        {
            LogExceptionOnce(null, exception, false);
        }

        public static void LogExceptionOnce(Exception exception, bool showToUser)
        {
            LogExceptionOnce(null, exception, showToUser);
        }

        // An exception of the same type and message as one already logged is not logged again.
        public static void LogExceptionOnce(string message, Exception exception, bool showToUser)
        {
            if (Exceptions.Any(e => e?.GetType() == exception?.GetType() && e?.Message == exception?.Message))
            {
                return;
            }
            Exceptions.Add(exception);
            Messages.Add(message ?? exception?.Message);
        }
    }
}
