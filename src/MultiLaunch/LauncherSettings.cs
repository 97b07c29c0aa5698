/*
 * Settings LauncherWorker reads in Start and writes in Save, with Token holding the encrypted
 * token.
 */
using System.Collections.Generic;

namespace MultiLaunch
{
    public class LauncherSettings
    {
        public string Version { get; set; }

        public string Token { get; set; }

        public bool Notifications { get; set; }

        public List<Executable> Executables { get; set; }
    }
}
