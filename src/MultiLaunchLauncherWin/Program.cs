/*
 * Runs the Windows launcher. It turns on visual styles and GDI+ text rendering, then runs the
 * message loop on MultiLaunchApplicationContext until that context exits.
 */
using System;
using System.Windows.Forms;
using MultiLaunch;

namespace MultiLaunchLauncherWin
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MultiLaunchApplicationContext());
        }
    }
}
