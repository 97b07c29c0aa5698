using System.Drawing;

namespace MultiLaunchLauncherWin.Properties
{
    /// <summary>
    /// The launcher's art, embedded in the assembly beside this class (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        internal static Icon TrayIcon => new Icon(typeof(Resources).Assembly.GetManifestResourceStream(typeof(Resources), "TrayIcon.ico"));

        internal static Image Icon80x80 => Image.FromStream(typeof(Resources).Assembly.GetManifestResourceStream(typeof(Resources), "Icon80x80.png"));
    }
}
