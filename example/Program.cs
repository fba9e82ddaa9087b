// The host's part and no more: it starts the plug-in as the host application does, then opens the
// file named on its command line through the host's ShowControllerUI route, which Setup handles.
// It runs only where WPF exists, because Setup.Initialize creates WPF controls.
using System;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.UI.Rapid;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Setup.Initialize();
        // The premium edition's part; the stand-in's licence level is always Free.
        if (AppConfiguration.FeatureLevel == FeatureLevel.Premium)
        {
            Setup.InitializeFull();
        }
        if (args.Length > 0 && !ControllerManagerInternal.RequestShowControllerUI(args[0], null))
        {
            Console.Error.WriteLine("Not opened: " + args[0]);
            return 1;
        }
        return 0;
    }
}
