/*
 * Start loads settings, restores or creates the access token and the table of named programs,
 * subscribes to the NetworkListener's events and runs the listener on a background thread.
 * Incoming messages name a program to start. Requests ask for the program list or a ping, and
 * replies go back by overwriting the event args' Message. Each change to programs or token is
 * saved at once through the callback given to Start, so Start must run before Save, AddProgram,
 * DeleteProgram, RegenerateToken or Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace MultiLaunch
{
    public class LauncherWorker
    {
        private readonly NetworkListener _networkListener;
        /// <summary>
        /// Names ignore case, so "Notepad" and "notepad" are one entry; the table is filled in
        /// Start and by AddProgram.
        /// </summary>
        private readonly Dictionary<string, Program> _programs;
        /// <summary>
        /// Created once in the constructor, so Start can run only once per instance; a second Start
        /// of the same thread throws.
        /// </summary>
        private readonly Thread _networkThread;
        private readonly Crypt _crypt;
        private string _token;
        private bool _isRunning;
        private Action<LauncherSettings> _saveSettings;

        public LauncherWorker()
        {
            _networkListener = new NetworkListener();
            _programs = new Dictionary<string, Program>(StringComparer.OrdinalIgnoreCase);
            _networkThread = new Thread(NetworkLoop);
            _crypt = new Crypt();
        }

        public event EventHandler<LauncherEventArgs> ClientConnected;

        public event EventHandler<LauncherEventArgs> StartingProgram;

        public event EventHandler<LauncherEventArgs> InvalidMessageReceived;

        public event EventHandler<LauncherEventArgs> ProgramsRequested;

        public event EventHandler<LauncherEventArgs> PingRequested;

        public event EventHandler<LauncherEventArgs> StoppedListening;

        public string Token => _token;

        public bool Notifications { get; set; }

        public bool IsRunning => _isRunning;

        /// <summary>
        /// With no saved token a new one is generated and notifications are off. If decryption
        /// fails a new token is generated too, and duplicate saved names make Add throw.
        /// </summary>
        public void Start(Func<LauncherSettings> getSettings, Action<LauncherSettings> saveSettings)
        {
            _saveSettings = saveSettings;
            var launcherSettings = getSettings();
            string token;
            if (launcherSettings == null || string.IsNullOrWhiteSpace(launcherSettings.Token))
            {
                token = _crypt.GeneratePassword();
                Notifications = false;
            }
            else
            {
                // The saved token is encrypted with the machine's MAC address, so settings copied
                // to another machine decrypt to an empty token, which is replaced by a new one.
                token = _crypt.DecryptString(launcherSettings.Token, _crypt.FixedPassword());
                if (string.IsNullOrEmpty(token))
                {
                    token = _crypt.GeneratePassword();
                }

                // Requires Executables to be non-null whenever a token was saved.
                foreach (var executable in launcherSettings.Executables)
                {
                    _programs.Add(executable.Name, new Program(executable.Exe, executable.Args));
                }

                Notifications = launcherSettings.Notifications;
            }

            // Set before the thread starts because NetworkLoop exits at once while it is false.
            _isRunning = true;
            _token = token;
            _networkListener.Token = _token;
            // Handlers are attached before listening begins, so no connection arrives without
            // them.
            _networkListener.MessageReceived += NetworkListener_MessageReceived;
            _networkListener.ClientConnected += NetworkListener_ClientConnected;
            _networkListener.RequestReceived += NetworkListener_RequestReceived;
            _networkThread.Start();
        }

        /// <summary>
        /// The token is encrypted with new salts and IV each time, so the stored Token string
        /// changes on every save even when the token does not.
        /// </summary>
        public void Save()
        {
            var launcherSettings = new LauncherSettings();
            launcherSettings.Token = _crypt.EncryptString(_token, _crypt.FixedPassword());
            launcherSettings.Notifications = Notifications;
            launcherSettings.Executables = new List<Executable>();
            foreach (var executable in _programs)
            {
                launcherSettings.Executables.Add(
                    new Executable {Name = executable.Key, Exe = executable.Value.Executable, Args = executable.Value.Args});
            }

            _saveSettings(launcherSettings);
        }

        public void Stop()
        {
            // Clears _isRunning before stopping the listener, so the failure the stop causes ends
            // NetworkLoop instead of restarting the listener.
            Save();
            _isRunning = false;
            _networkListener.Stop();
        }

        public (string Executable, string Args) GetProgram(string name)
        {
            if (!_programs.ContainsKey(name))
            {
                // Unknown names give two empty strings rather than an exception.
                return (string.Empty, string.Empty);
            }

            var program = _programs[name];
            return (program.Executable, program.Args);
        }

        public List<(string Name, string Executable, string Args)> GetPrograms()
        {
            var result = new List<(string Name, string Executable, string Args)>();
            foreach (var keyValuePair in _programs)
            {
                result.Add((keyValuePair.Key, keyValuePair.Value.Executable, keyValuePair.Value.Args));
            }

            return result;
        }

        public bool AddProgram(string name, string executable, string args)
        {
            // Returns false without saving when the name exists in any letter case.
            if (_programs.ContainsKey(name))
            {
                return false;
            }

            _programs.Add(name, new Program(executable, args));
            Save();
            return true;
        }

        public void DeleteProgram(string name)
        {
            // Saves even when no entry had that name.
            _programs.Remove(name);
            Save();
        }

        public void RegenerateToken()
        {
            // Connections read the listener's token on each message, so clients holding the old
            // token fail from their next message on.
            _token = _crypt.GeneratePassword();
            _networkListener.Token = _token;
            Save();
        }

        private void NetworkListener_MessageReceived(object sender, LauncherEventArgs args)
        {
            // An undecryptable message arrives as an empty string and lands here unless a program
            // has an empty name. Setting RESPONSE_NOT_FOUND makes OnMessageReceived return false,
            // so the client gets ERR.
            if (!_programs.ContainsKey(args.Message))
            {
                InvalidMessageReceived?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, args.Message));
                args.Message = NetworkConstants.RESPONSE_NOT_FOUND;
                return;
            }

            StartingProgram?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, args.Message));
            // UseShellExecute lets Exe be anything the shell can open; the returned Process, null
            // when none is started, is disposed at once without waiting.
            Process.Start(new ProcessStartInfo(_programs[args.Message].Executable, _programs[args.Message].Args) {UseShellExecute = true})?.Dispose();
        }

        private void NetworkListener_ClientConnected(object sender, LauncherEventArgs args)
        {
            ClientConnected?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, args.Message));
        }

        private void NetworkListener_RequestReceived(object sender, LauncherEventArgs args)
        {
            // Unknown requests leave Message unchanged, so the client gets the request text back
            // as the reply.
            switch (args.Message)
            {
                case NetworkConstants.REQUEST_PROGRAMS:
                    ProgramsRequested?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, string.Empty));
                    // Only the names are sent, as a JSON array; paths and arguments stay here.
                    args.Message = JsonSerializer.Serialize(_programs.Keys);
                    break;

                case NetworkConstants.REQUEST_PING:
                    PingRequested?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, string.Empty));
                    args.Message = NetworkConstants.RESPONSE_PING;
                    break;
            }
        }

        /// <summary>
        /// Restarts the listener each time its Start returns while _isRunning is still true; a
        /// SocketException ends the loop and raises StoppedListening.
        /// </summary>
        private void NetworkLoop()
        {
            while (_isRunning)
            {
                try
                {
                    _networkListener.Start();
                }
                catch (SocketException)
                {
                    // Close has been called, thus ignore socket errors
                    _isRunning = false;
                    StoppedListening?.Invoke(this, new LauncherEventArgs(string.Empty, string.Empty));
                }
            }
        }

        /// <summary>
        /// Immutable pair per entry; Save turns each one back into an Executable keyed by name.
        /// </summary>
        private class Program
        {
            public Program(string executable, string args)
            {
                Executable = executable;
                Args = args;
            }

            public string Executable { get; }

            public string Args { get; }
        }
    }
}
