// Stand-in for the host application's shared controller messages (see README).
namespace RobotStudio.Resources
{
    public static class Strings
    {
        public static string SYS_CTRL_E_MODE_REJECT => "The operation was rejected in the controller's current operating mode.";

        // {0} the symbol, {1} the task.
        public static string RAPIDSymbolNotFound => "The symbol '{0}' was not found in task '{1}'.";
    }
}
