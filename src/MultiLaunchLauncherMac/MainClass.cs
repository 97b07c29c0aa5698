/*
 * Entry point: initializes Cocoa, then runs the application's main event loop.
 */
using AppKit;

namespace MultiLaunchLauncherMac
{
    class MainClass
    {
        static void Main(string[] args)
        {
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }
}
