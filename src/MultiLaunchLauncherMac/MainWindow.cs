using System;
using AppKit;
using Foundation;

namespace MultiLaunchLauncherMac
{
    /// <summary>
    /// Cocoa window bound to the "MainWindow" class name so XIB files can instantiate it.
    /// </summary>
    [Register("MainWindow")]
    public class MainWindow : NSWindow
    {
        #region Constructors

        // Called when created from unmanaged code
        public MainWindow(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public MainWindow(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }

        #endregion
    }
}
