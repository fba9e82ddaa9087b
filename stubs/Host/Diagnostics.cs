// Stand-in for the host application's diagnostics log (see README).
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRAVEVIO.Robotics.RobotStudio.Diagnostics
{
    // Keeps every exception it logs, with the text given with it. Each call returns whether it logged.
    public static class ApplicationLogger
    {
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        public static List<string> Messages { get; } = new List<string>();

        public static bool LogException(Exception exception)
        {
            return LogException(exception, false);
        }

        public static bool LogException(Exception exception, bool showToUser)
        {
            Exceptions.Add(exception);
            Messages.Add(exception?.Message);
            return true;
        }

        public static bool LogExceptionOnce(Exception exception)
        {
            return LogExceptionOnce(null, exception, false);
        }

        public static bool LogExceptionOnce(Exception exception, bool showToUser)
        {
            return LogExceptionOnce(null, exception, showToUser);
        }

        // An exception of the same type and message as one already logged is not logged again.
        public static bool LogExceptionOnce(string message, Exception exception, bool showToUser)
        {
            if (Exceptions.Any(e => e?.GetType() == exception?.GetType() && e?.Message == exception?.Message))
            {
                return false;
            }
            Exceptions.Add(exception);
            Messages.Add(message ?? exception?.Message);
            return true;
        }
    }
}
