// Stand-in for the host application's main window and command-bar manager (see README).
using System.Windows.Forms;

namespace DRAVEVIOInternal.EnvironmentAPI.Setup
{
    public static class WindowManager
    {
        static Form _mainForm;

        public static Form GetMainForm()
        {
            return _mainForm ?? (_mainForm = new Form());
        }
    }

    public static class CommandBarManager
    {
        // No popup of the command bar is ever open.
        public static bool IsPopupVisible()
        {
            return false;
        }
    }
}
