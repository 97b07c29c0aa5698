/*
 * Holds one launchable program's name, executable path and argument string; ToString returns the
 * name so lists show it.
 */
namespace MultiLaunch
{
    public class Executable
    {
        public Executable()
        {
        }

        public Executable(string name, string exe, string args)
        {
            Name = name;
            Exe = exe;
            Args = args;
        }

        public string Name { get; set; }

        public string Exe { get; set; }

        public string Args { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
