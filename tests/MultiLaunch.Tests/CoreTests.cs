/*
 * Runs xUnit tests against LauncherWorker, Crypt and the Mac launcher. Most tests go through Run,
 * which starts a new worker with the given settings and collects what it saves into _saved. Run
 * then executes the test body and stops the worker even when an assertion fails. The network tests
 * reach the worker through Client on ports 30582 and 30585, passing the worker's token, and
 * compare the short replies and the decrypted text they get back. A second Run can restore a
 * worker from _saved.Last().
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MultiLaunch.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Every settings object the worker passes to its save callback is appended here, so the
        /// latest is _saved.Last().
        /// </summary>
        private readonly List<LauncherSettings> _saved = new List<LauncherSettings>();

        private LauncherWorker Start(LauncherSettings settings)
        {
            var worker = new LauncherWorker();
            // The supplier returns the same object on each call; null stands for no saved
            // settings, so the worker makes a new token, as N1 checks.
            worker.Start(() => settings, _saved.Add);
            return worker;
        }

        private void Run(LauncherSettings settings, Action<LauncherWorker> test)
        {
            var worker = Start(settings);
            try
            {
                test(worker);
            }
            finally
            {
                // The worker is stopped in finally so that a failed assertion still frees the
                // ports for the next test, several of which bind the same numbers.
                worker.Stop();
            }
        }

        [Fact]
        public void N1_StartsWithANewTokenThenComesBackFromTheSavedSettings()
        {
            string token = null;
            Run(null, worker =>
            {
                token = worker.Token;
                Assert.False(string.IsNullOrWhiteSpace(token));
                Assert.False(worker.Notifications);
                worker.AddProgram("Editor", "/bin/true", "-x");
                worker.Notifications = true;
                using (new Client())
                {
                }
            });

            // The saved Token is not the plain token; the last test shows it decrypts to the plain
            // token with FixedPassword.
            Assert.NotEqual(token, _saved.Last().Token);
            Run(_saved.Last(), worker =>
            {
                Assert.Equal(token, worker.Token);
                Assert.True(worker.Notifications);
                Assert.Equal(("Editor", "/bin/true", "-x"), worker.GetPrograms().Single());
            });
        }

        [Fact]
        public void N2_PingIsAnsweredAndARequestThatDoesNotDecryptGetsAnError()
        {
            Run(null, worker =>
            {
                using var client = new Client();
                // A wrong token gives the single reply 30584, and the Ping after it is answered
                // normally again, so one request that fails to decrypt doesn't spoil the
                // connection.
                Assert.Equal(new short[] {30583, 30585}, client.Send(30585, "Ping", worker.Token, 2));
                Assert.Equal("I am here!", client.Reply(worker.Token));
                Assert.Equal(new short[] {30584}, client.Send(30585, "Ping", "not the token", 1));
                Assert.Equal(new short[] {30583, 30585}, client.Send(30585, "Ping", worker.Token, 2));
            });
        }

        [Fact]
        public void N3_ProgramsAreAnsweredWithTheJsonArrayOfNames()
        {
            Run(null, worker =>
            {
                worker.AddProgram("Editor", "/bin/true", string.Empty);
                worker.AddProgram("Browser", "/bin/true", string.Empty);
                using var client = new Client();
                client.Send(30585, "Programs", worker.Token, 2);
                Assert.Equal("[\"Editor\",\"Browser\"]", client.Reply(worker.Token));
            });
        }

        [Fact]
        public void N4_RemoteStartRunsTheNamedProgramAndRejectsUnknownNamesAndWrongTokens()
        {
            // The file that /bin/touch creates. The started program runs on its own, so the test
            // waits for the file instead of checking it right after the reply.
            var touched = Path.Combine(Files.TempDir(), "started");
            Run(null, worker =>
            {
                var invalid = new List<string>();
                worker.InvalidMessageReceived += (sender, args) => invalid.Add(args.Message);
                worker.AddProgram("Touch", "/bin/touch", touched);
                using var client = new Client();
                Assert.Equal(new short[] {30583, 9222}, client.Send(30582, "Touch", worker.Token, 2));
                Files.WaitFor(() => File.Exists(touched));
                Assert.Equal(new short[] {30583, 30584}, client.Send(30582, "Unknown", worker.Token, 2));
                Assert.Equal(new short[] {30583, 30584}, client.Send(30582, "Touch", "not the token", 2));
                // The wrong token is reported as an empty string, which matches DecryptString
                // giving an empty string on a wrong password in the Crypt test.
                Assert.Equal(new[] {"Unknown", string.Empty}, invalid);
            });
        }

        [Fact]
        public void N5_APortThatIsTakenStopsListeningAndTheLauncherWarns()
        {
            // Port 30582 is bound first, on all addresses, so the worker's listener can't take it.
            var taken = new TcpListener(IPAddress.Any, 30582);
            taken.Start();
            try
            {
                var stopped = new ManualResetEventSlim();
                var worker = new LauncherWorker();
                worker.StoppedListening += (sender, args) => stopped.Set();
                worker.Start(() => null, _saved.Add);
                // The test allows up to ten seconds for StoppedListening; afterwards the worker
                // must report that it is not running.
                Assert.True(stopped.Wait(10000));
                Assert.False(worker.IsRunning);

                var mac = new MacLauncher(Files.TempDir());
                // The stub NSUserNotificationCenter prints deliveries as "Notification: Title:
                // Text", so the Mac launcher's warning shows up in its console output.
                mac.WaitFor(o => o.Contains("Notification: Not Listening: Not listening on port 30582.  Is it being used?"));
                mac.Exit();
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void Crypt_RejectsAWrongPasswordTamperingAndReplay()
        {
            var crypt = new Crypt();
            var password = crypt.GeneratePassword();
            // A generated password has 6 to 10 characters, drawn from digits, lower-case letters,
            // plus, equals and minus.
            Assert.Matches("^[0-9a-z+=-]{6,10}$", password);
            var encrypted = crypt.EncryptString("Editor", password);
            // A wrong password gives an empty string rather than an exception, and a separate
            // Crypt instance is used for this check.
            Assert.Equal(string.Empty, new Crypt().DecryptString(encrypted, "wrong"));
            var bytes = Convert.FromBase64String(encrypted);
            // Flipping one bit of byte 40 of the decoded ciphertext must make decryption fail.
            bytes[40] ^= 1;
            Assert.Equal(string.Empty, crypt.DecryptString(Convert.ToBase64String(bytes), password));
            Assert.Equal("Editor", crypt.DecryptString(encrypted, password));
            // The same ciphertext decrypted a second time by the same instance gives an empty
            // string. The successful decrypt must therefore come before this replay check.
            Assert.Equal(string.Empty, crypt.DecryptString(encrypted, password));
        }

        [Fact]
        public void ProgramNamesThatDifferOnlyInCaseAreOneProgram()
        {
            Run(null, worker =>
            {
                Assert.True(worker.AddProgram("Editor", "/bin/true", string.Empty));
                // A name that differs only in case is refused, and the first entry's path is kept.
                Assert.False(worker.AddProgram("EDITOR", "/bin/false", string.Empty));
                Assert.Equal(("/bin/true", string.Empty), worker.GetProgram("editor"));
                worker.DeleteProgram("eDiToR");
                Assert.Empty(worker.GetPrograms());
            });
        }

        [Fact]
        public void ATokenThatDoesNotDecryptOnThisMachineIsReplacedAndSaved()
        {
            // A token encrypted under some other password stands for settings brought from another
            // machine. It can't be decrypted, so the worker replaces it.
            var settings = new LauncherSettings
            {
                Token = new Crypt().EncryptString("token", "another machine"),
                Executables = new List<Executable> {new Executable("Editor", "/bin/true", string.Empty)}
            };
            string token = null;
            Run(settings, worker =>
            {
                token = worker.Token;
                Assert.False(string.IsNullOrWhiteSpace(token));
                Assert.Single(worker.GetPrograms());
            });

            var crypt = new Crypt();
            // The replacement token is saved encrypted with FixedPassword; the single program in
            // the settings is kept.
            Assert.Equal(token, crypt.DecryptString(_saved.Last().Token, crypt.FixedPassword()));
        }
    }
}
