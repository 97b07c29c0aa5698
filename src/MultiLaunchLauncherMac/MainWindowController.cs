using System;
using AppKit;
using Foundation;

namespace MultiLaunchLauncherMac
{
    /// <summary>
    /// Window controller registered for XIB loading; the parameterless constructor loads the
    /// "MainWindow" nib.
    /// </summary>
    [Register("MainWindowController")]
    public class MainWindowController : NSWindowController
    {
        #region Constructors

        // Called when created from unmanaged code
        public MainWindowController(IntPtr handle) : base(handle) => Initialize();

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public MainWindowController(NSCoder coder) : base(coder) => Initialize();

        // Call to load from the XIB/NIB file
        public MainWindowController() : base("MainWindow") => Initialize();

        // Shared initialization code
        void Initialize()
        {
        }

        #endregion

        //strongly typed window accessor
        public new MainWindow Window => (MainWindow)base.Window;
    }
}
