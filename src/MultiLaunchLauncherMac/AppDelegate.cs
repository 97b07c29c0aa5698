/*
 * Registers an empty application delegate under the Objective-C name AppDelegate for the Cocoa
 * runtime.
 */
using Foundation;
using AppKit;

namespace MultiLaunchLauncherMac
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        public AppDelegate()
        {
        }
    }
}
