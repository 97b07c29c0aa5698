/*
 * Runs the macOS launcher under mono as a child process whose console prints menus, alerts and
 * windows as text and takes typed lines as input. The tests check that text, the settings file in
 * the temporary HOME and what reached the network port. MacLauncher writes optional settings and
 * an `open` script first, then starts the process with HOME and a PATH led by that folder.
 * Standard output is collected from a background event under a lock. Each test types menu numbers,
 * Identifier=value lines or button titles, and ends with Exit so the full output is read and the
 * port is freed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MultiLaunch.Tests
{
    /// <summary>
    /// The macOS launcher run as a child process on the stand-in's console, with HOME for its
    /// settings and an `open` that records what it is asked to open.
    /// </summary>
    internal sealed class MacLauncher
    {
        private readonly Process _process;
        /// <summary>
        /// Appended to from the output event's thread and read from the test thread, so every
        /// access takes the lock.
        /// </summary>
        private readonly System.Text.StringBuilder _output = new System.Text.StringBuilder();

        public MacLauncher(string home, string settings = null)
        {
            Home = home;
            if (settings != null)
            {
                File.WriteAllText(Path.Combine(home, ".MultiLaunchLauncher.json"), settings);
            }

            // Because home is put first on PATH, this script is found before the system's open. It
            // appends each call's arguments as one line to the file opened in HOME.
            Files.Executable(Path.Combine(home, "open"), "#!/bin/sh\necho \"$@\" >> \"$HOME/opened\"\n");
            // Finds the launcher's build output by swapping the test project's path for the
            // launcher project's path within this assembly's base directory. Both projects must
            // therefore share the same output layout below those folders.
            var exe = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "MultiLaunch.Tests"), Path.Combine("src", "MultiLaunchLauncherMac"));
            var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(exe, "MultiLaunchLauncherMac.exe")}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // With HOME set to this folder, the launcher's settings file and the opened record
            // stay in the temporary folder.
            startInfo.EnvironmentVariables["HOME"] = home;
            startInfo.EnvironmentVariables["PATH"] = home + ":" + Environment.GetEnvironmentVariable("PATH");
            _process = Process.Start(startInfo);
            // The handler is attached before BeginOutputReadLine starts the asynchronous reads, so
            // no line is missed. A null Data marks the end of the stream and adds nothing.
            _process.OutputDataReceived += (sender, args) =>
            {
                lock (_output)
                {
                    _output.Append(args.Data == null ? string.Empty : args.Data + "\n");
                }
            };
            _process.BeginOutputReadLine();
        }

        public string Home { get; }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        /// <summary>
        /// Polls the printed text using the ten-second limit of Files.WaitFor.
        /// </summary>
        public void WaitFor(Func<string, bool> printed) => Files.WaitFor(() => printed(Output));

        public void Type(params string[] lines)
        {
            foreach (var line in lines)
            {
                _process.StandardInput.WriteLine(line);
            }

            // Flushing makes the typed lines reach the child at once instead of waiting in the
            // writer's buffer.
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Picks Exit, item 1 of the menu, and returns all that the program printed.
        /// </summary>
        public string Exit()
        {
            Type("1");
            // The timed wait fails the test if the launcher hangs. The untimed call that follows
            // also waits for the redirected output to be fully read, so Output is complete.
            Assert.True(_process.WaitForExit(30000));
            _process.WaitForExit();
            return Output;
        }
    }

    public class MacTests
    {
        /// <summary>
        /// Printed after each menu; tests match it to pin down the state just before exit.
        /// </summary>
        private const string Prompt = "\nType a menu number, Identifier=value or a button's title:\n";
        /// <summary>
        /// Separators take numbers too (2, 6 and 9 here), which is why program items start at 10.
        /// </summary>
        private const string Menu = "  1. Exit\n  ---\n  3. About...\n  4. Token...\n  5. Notifications\n  ---\n  7. New Program...\n  8. Delete Program...\n  ---\n";

        [Fact]
        public void M1_StartLoadsTheNibAndBuildsTheStatusMenu()
        {
            var output = new MacLauncher(Files.TempDir()).Exit();
            // With no settings file, the program list holds only the placeholder item at 10.
            Assert.StartsWith("== Menu: MultiLaunch ==\n" + Menu + "  10. No programs defined\n", output);
        }

        [Fact]
        public void M2_NewProgramChecksItsFieldsThenAddsTheProgram()
        {
            const string app = "/Applications/MultiLaunchTest.app";
            // The fixture app goes under /Applications, where the asserted choices list finds it.
            // The finally block removes the whole folder only when this test created it.
            var created = !Directory.Exists("/Applications");
            Directory.CreateDirectory(app);
            try
            {
                var mac = new MacLauncher(Files.TempDir());
                // Each OK on an incomplete form raises an alert, and the next OK dismisses it. The
                // forms are, in turn: empty, missing a name, and naming a path that does not
                // exist.
                mac.Type("7", "OK", "OK", "ProgramList=/nowhere.app", "OK", "OK", "ProgramName=Ghost", "OK", "OK");
                // Clearing the name and choosing the app succeeds, with the name filled in from
                // the app. The second New Program picks the same app and is refused as a
                // duplicate, so Cancel closes it.
                mac.Type("ProgramName=", "ProgramList=" + app, "OK", "7", "ProgramList=" + app, "OK", "OK", "Cancel");
                var output = mac.Exit();
                Assert.Contains($"ProgramList=  (choices: {app})", output);
                Assert.Contains("ProgramName=MultiLaunchTest\n", output);
                var alerts = output.Split('\n').Where(l => l.StartsWith("== Alert")).ToArray();
                Assert.Equal(new[]
                {
                    "== Alert: A program to run is required ==", "== Alert: A name is required ==",
                    "== Alert: Program \"/nowhere.app\" does not exist ==",
                    "== Alert: A program named MultiLaunchTest has already been defined =="
                }, alerts);
                Assert.EndsWith(Menu + "  10. MultiLaunchTest" + Prompt, output);
                // Exactly one program was saved, with the chosen path.
                Assert.Equal(app, Files.Read(mac.Home).Executables.Single().Exe);
            }
            finally
            {
                Directory.Delete(created ? "/Applications" : app, true);
            }
        }

        [Fact]
        public void M3_DeleteProgramAlertsWithoutAChoiceThenRemovesTheProgram()
        {
            var settings = Files.Settings("token", new Executable("A", "/bin/true", ""), new Executable("B", "/bin/true", ""));
            var mac = new MacLauncher(Files.TempDir(), settings);
            // OK with no choice gives an alert, which the next OK dismisses; then A is chosen and
            // removed.
            mac.Type("8", "OK", "OK", "ProgramList=A", "OK");
            mac.Type("8", "ProgramList=B", "OK");
            var output = mac.Exit();
            Assert.Contains("== Alert: Please choose a program to remove ==", output);
            Assert.Contains("  10. A\n  11. B\n", output);
            // The text up to "Type" is the menu reprinted right after A was removed, before the
            // next prompt.
            Assert.Contains(Menu + "  10. B\nType", output);
            // After B is removed, the placeholder returns and an empty list is saved.
            Assert.EndsWith(Menu + "  10. No programs defined" + Prompt, output);
            Assert.Empty(Files.Read(mac.Home).Executables);
        }

        [Fact]
        public void M4_AProgramsMenuItemStartsIt()
        {
            var home = Files.TempDir();
            var mac = new MacLauncher(home, Files.Settings("token", new Executable("Touch", "/bin/touch", Path.Combine(home, "started"))));
            // Item 10 is the first program. touch creates the file named by its arguments, which
            // shows the program ran.
            mac.Type("10");
            Files.WaitFor(() => File.Exists(Path.Combine(home, "started")));
            mac.Exit();
        }

        [Fact]
        public void M5_NotificationsToggleAndTellOfConnectionsStartsAndInvalidMessages()
        {
            var home = Files.TempDir();
            var mac = new MacLauncher(home, Files.Settings("token", new Executable("Touch", "/bin/touch", Path.Combine(home, "started"))));
            mac.Type("5");
            // The menu is reprinted on each change, so the checkmark confirms the toggle before
            // any client connects.
            mac.WaitFor(o => o.Contains("5. [x] Notifications"));
            using (var client = new Client())
            {
                // Each call waits for two replies, so the launcher has answered both messages
                // before the connection closes.
                client.Send(30582, "Touch", "token", 2);
                client.Send(30582, "Nothing", "token", 2);
            }

            mac.Type("5");
            // The LastIndexOf comparison waits until the menu printed after the second toggle
            // shows the item unchecked.
            mac.WaitFor(o => o.LastIndexOf("5. Notifications") > o.LastIndexOf("5. [x] Notifications"));
            // A connection made while notifications are off must add no notification line.
            using (new Client())
            {
            }

            var output = mac.Exit();
            Assert.Contains("  5. [x] Notifications\n", output);
            Assert.EndsWith(Menu + "  10. Touch" + Prompt, output);
            var notifications = output.Split('\n').Where(l => l.StartsWith("Notification: Received from 127.0.0.1:")).ToArray();
            // Three lines are expected: one connection, one start and one invalid message. The
            // second connection adds none.
            Assert.Equal(3, notifications.Length);
            Assert.EndsWith(": Client connected", notifications[0]);
            Assert.EndsWith(": Starting program: Touch", notifications[1]);
            Assert.EndsWith(": Invalid message received: Nothing", notifications[2]);
        }

        [Fact]
        public void M6_TokenShowsTheTokenAndResetMakesShowsAndSavesANewOne()
        {
            var mac = new MacLauncher(Files.TempDir(), Files.Settings("oldtoken"));
            // Reset makes a new token, and Close closes the window.
            mac.Type("4", "Reset", "Close");
            var output = mac.Exit();
            // Distinct drops repeated printings of the same token. Exactly two values means the
            // window showed the old token and then one new token, which must be the one saved.
            var tokens = output.Split('\n').Where(l => l.StartsWith("  Token=")).Distinct().ToArray();
            Assert.Equal("  Token=oldtoken", tokens[0]);
            Assert.Equal("  Token=" + Files.SavedToken(mac.Home), tokens[1]);
            Assert.Equal(2, tokens.Length);
        }

        [Fact]
        public void M7_AboutShowsNameCopyrightVersionAndOpensTheLinks()
        {
            var mac = new MacLauncher(Files.TempDir());
            // Typing a link's title in the About window makes the launcher run the recorded open
            // once for it.
            mac.Type("3", "3", "Usage Instructions", "Support");
            var opened = Path.Combine(mac.Home, "opened");
            // Waits for both open calls, since the script writes its file independently of the
            // launcher's console output.
            Files.WaitFor(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
            mac.Type("Close");
            var output = mac.Exit();
            Assert.EndsWith(Menu + "  10. No programs defined" + Prompt, output);
            Assert.Contains("== Window: About ==\n  MultiLaunch\n  Copyright 2021 by Software Melsarex\n  Version 1.0\n", output);
            // Sorted because the two open calls may finish in either order.
            Assert.Equal(new[] {"http://www.softwareandina.com/MultiLaunch", "http://www.softwareandina.com/Support"}, File.ReadAllLines(opened).OrderBy(l => l));
        }

        [Fact]
        public void M8_ExitStopsTheWorkerSavesTheSettingsWithTheVersionAndEnds()
        {
            var mac = new MacLauncher(Files.TempDir(), Files.Settings("token"));
            // Sends a message cut off mid-string, then makes a normal connection, whose handshake
            // must still succeed afterwards.
            new Client().SendCutOff(30582);
            using (new Client())
            {
            }

            mac.Exit();
            // Exit writes the settings again, now with the version set and the token unchanged.
            Assert.Equal("1.0", Files.Read(mac.Home).Version);
            Assert.Equal("token", Files.SavedToken(mac.Home));
            // The closed port shows the worker stopped listening.
            Assert.False(Client.Listening());
        }
    }
}
