/*
 * Drives the Windows Forms tray launcher inside the test process. TrayLauncher builds
 * MultiLaunchApplicationContext on a dedicated STA thread, with HOMEDRIVE and HOMEPATH pointing at
 * a temporary folder, and reads its private tray icon and worker by reflection. Menu items are
 * clicked directly. When a click opens modal dialogs, a chain of Windows Forms timers hands each
 * newly opened form to the next queued step. Pump turns the message loop for work that other
 * threads post to it. Failures on the launcher thread are rethrown on the test thread, and the
 * worker is stopped afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace MultiLaunch.Tests
{
    /// <summary>
    /// The tray launcher's context on a thread of its own, with its home in a temporary folder;
    /// modal dialogs are answered by steps that run, one per new dialog, from a timer.
    /// </summary>
    internal sealed class TrayLauncher
    {
        private readonly MultiLaunchApplicationContext _context;
        /// <summary>
        /// Holds the first exception raised by a dialog step. Steps run inside the modal loop, so
        /// the error is kept here and rethrown once the click returns.
        /// </summary>
        private Exception _error;
        /// <summary>
        /// The timer currently waiting for the next dialog. Answer replaces it before each step, so
        /// Click disposes whichever timer was created last.
        /// </summary>
        private System.Windows.Forms.Timer _timer;

        private TrayLauncher(string settings)
        {
            Home = Files.TempDir();
            if (settings != null)
            {
                File.WriteAllText(Path.Combine(Home, ".MultiLaunchLauncher.json"), settings);
            }

            // These are set on the whole process before the context is created, so the launcher
            // finds its settings file in Home; later tests overwrite them.
            Environment.SetEnvironmentVariable("HOMEDRIVE", "/");
            Environment.SetEnvironmentVariable("HOMEPATH", Home);
            _context = new MultiLaunchApplicationContext();
            // Read from the context's private fields by name; renaming either field breaks these
            // lookups.
            Tray = Field<NotifyIcon>("_trayIcon");
            Worker = Field<LauncherWorker>("_launcherWorker");
        }

        public string Home { get; }

        public NotifyIcon Tray { get; }

        public LauncherWorker Worker { get; }

        /// <summary>
        /// Separator items have empty text, so they appear as "" in this list.
        /// </summary>
        public string[] Menu => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();

        public ToolStripItem Item(string text) => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);

        public static void Run(string settings, Action<TrayLauncher> test)
        {
            Exception error = null;
            // The context, its controls and its timers belong to this new thread, which must be
            // STA for Windows Forms.
            var thread = new Thread(() =>
            {
                var launcher = new TrayLauncher(settings);
                try
                {
                    test(launcher);
                }
                catch (Exception exception)
                {
                    // Stored and rethrown after Join, so the test fails with the original
                    // exception and stack trace.
                    error = exception;
                }
                finally
                {
                    // Stopping the worker frees the fixed port for the next test. The worker may
                    // already be stopped when the test picked Exit.
                    if (launcher.Worker.IsRunning)
                    {
                        launcher.Worker.Stop();
                    }

                    launcher.Tray.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Clicks a menu item; each step gets the next dialog that opens, a message box included.
        /// </summary>
        public void Click(string text, params Action<Form>[] steps)
        {
            // Steps run in order, one per new form. Answer is armed before the click because
            // PerformClick does not return until every modal dialog it opened has closed.
            var queue = new Queue<Action<Form>>(steps);
            Answer(queue, null);
            Item(text).PerformClick();
            // Disposes the last timer, which is still waiting for a dialog that will not come.
            _timer.Dispose();
            if (_error != null)
            {
                ExceptionDispatchInfo.Capture(_error).Throw();
            }

            // Steps left over mean fewer dialogs opened than expected.
            Assert.Empty(queue);
        }

        /// <summary>
        /// Keeps the message loop turning until the condition holds, and half a second more for
        /// what other threads posted to it.
        /// </summary>
        public void Pump(Func<bool> condition)
        {
            // Example: if the condition first holds on the fourth pass and stays true, settled
            // reaches 10 on the thirteenth pass and the loop ends. Any false pass resets it to 0.
            // The 200 passes of 50 ms cap the wait at ten seconds.
            var settled = 0;
            for (var i = 0; i < 200 && settled < 10; i++)
            {
                settled = condition() ? settled + 1 : 0;
                // DoEvents processes the messages waiting on this thread, which is where work
                // posted by other threads runs.
                Application.DoEvents();
                Thread.Sleep(50);
            }

            Assert.True(condition());
        }

        private void Answer(Queue<Action<Form>> queue, Form answered)
        {
            // Each timer ticks inside whatever message loop is running on this thread, including a
            // modal dialog's. That is how it sees dialogs while PerformClick is blocked.
            var timer = _timer = new System.Windows.Forms.Timer {Interval = 50};
            timer.Tick += (sender, args) =>
            {
                // The most recently opened form is the one to answer. answered skips the form the
                // previous step already handled, which may still be open.
                var top = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (top == null || top == answered)
                {
                    return;
                }

                // Stops this timer so the form is answered only once.
                timer.Dispose();
                try
                {
                    // A dialog with no step left for it fails the test.
                    Assert.NotEmpty(queue);
                    var step = queue.Dequeue();
                    // The next timer is armed before the step runs, because a button pressed in
                    // the step may open a nested modal dialog. That dialog blocks until this new
                    // timer answers it.
                    Answer(queue, top);
                    step(top);
                }
                catch (Exception exception)
                {
                    // Keeps only the first error. Closing the form ends its modal loop, so the
                    // click can return and Click can rethrow.
                    _error ??= exception;
                    top.Close();
                }
            };
            timer.Start();
        }

        private T Field<T>(string name) =>
            (T)typeof(MultiLaunchApplicationContext).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_context);
    }

    public class WinTests
    {
        /// <summary>
        /// Finds the first button with matching text; PerformClick raises its Click event as a user
        /// press would.
        /// </summary>
        private static void Press(Form form, string text) => form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();

        /// <summary>
        /// The index follows the order of the form's Controls collection, not the screen position.
        /// </summary>
        private static TextBox Box(Form form, int index) => form.Controls.OfType<TextBox>().ElementAt(index);

        /// <summary>
        /// A message box is a form here; its caption identifies it before the button is pressed.
        /// </summary>
        private static Action<Form> MessageBox(string caption, string button) => form =>
        {
            Assert.Equal(caption, form.Text);
            Press(form, button);
        };

        [Fact]
        public void W1_StartShowsTheTrayIconAndItsMenuAndALeftClickOpensIt()
        {
            TrayLauncher.Run(null, tray =>
            {
                Assert.True(tray.Tray.Visible);
                Assert.NotNull(tray.Tray.Icon);
                // Separators appear as empty strings. Programs come first, then the program,
                // settings and exit groups.
                Assert.Equal(new[] {"No programs defined", "", "Delete Program...", "New Program...", "", "Notifications", "Token...", "About...", "", "Exit"}, tray.Menu);
                Assert.False(tray.Item("No programs defined").Enabled);
                // Invokes NotifyIcon's non-public OnClick, as a left click on the icon would.
                typeof(NotifyIcon).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tray.Tray, new object[] {EventArgs.Empty});
                Assert.True(tray.Tray.ContextMenuStrip.Visible);
                tray.Tray.ContextMenuStrip.Close();
            });
        }

        [Fact]
        public void W2_NewProgramListsTheStartMenuShortcutsChecksTheFieldsAndAddsTheProgram()
        {
            var config = Files.TempDir();
            // The user Start Menu shortcut below goes into a temporary tree under this folder. The
            // common one goes in the real shared folder and is deleted in finally.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            var user = Path.Combine(config, "Microsoft", "Windows", "Start Menu", "Programs", "Tools");
            var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
            Directory.CreateDirectory(user);
            Directory.CreateDirectory(common);
            // The base path and suffix join into /bin/touch, which the form shows as the program.
            Files.Shortcut(Path.Combine(user, "Touch.lnk"), "/bin/", "touch", "/tmp/touched");
            var commonShortcut = Path.Combine(common, "MultiLaunch Test.lnk");
            Files.Shortcut(commonShortcut, "/usr/bin/true", "", "");
            try
            {
                TrayLauncher.Run(null, tray =>
                {
                    void Ok(Form form) => Press(form, "OK");
                    tray.Click("New Program...", form =>
                    {
                        var list = form.Controls.OfType<ComboBox>().Single();
                        var names = list.Items.Cast<object>().Select(i => i.ToString()).ToList();
                        // Other shortcuts already in the common folder may appear, so only the two
                        // made here are compared, in list order.
                        Assert.Equal(new[] {"MultiLaunch Test", "Touch"}, names.Where(n => n == "Touch" || n.StartsWith("MultiLaunch")));
                        list.SelectedIndex = names.IndexOf("Touch");
                        Assert.Equal(new[] {"Touch", "/bin/touch", "/tmp/touched"}, new[] {Box(form, 0).Text, Box(form, 1).Text, Box(form, 2).Text});
                        // Emptying the program field makes OK show the Required info box.
                        Box(form, 1).Text = "";
                        Ok(form);
                    }, MessageBox("Required info", "OK"), form =>
                    {
                        Box(form, 1).Text = "/nowhere/touch";
                        Ok(form);
                    }, MessageBox("Not found", "No"), Ok, MessageBox("Not found", "Yes"));
                    Assert.Equal("Touch", tray.Menu[0]);
                    Assert.DoesNotContain("No programs defined", tray.Menu);
                    Assert.Equal("/nowhere/touch", Files.Read(tray.Home).Executables.Single().Exe);

                    // A name differing only in case is refused as a duplicate. Cancel then closes
                    // the form, and the menu keeps its single program.
                    tray.Click("New Program...", form =>
                    {
                        Box(form, 0).Text = "TOUCH";
                        Box(form, 1).Text = "/bin/touch";
                        Ok(form);
                    }, MessageBox("Duplicate program", "OK"), form => Press(form, "Cancel"));
                    Assert.Equal("Touch", tray.Menu[0]);
                    Assert.Equal("", tray.Menu[1]);
                });
            }
            finally
            {
                File.Delete(commonShortcut);
            }
        }

        [Fact]
        public void W3_DeleteProgramSaysWhenNothingIsChosenThenRemovesTheProgram()
        {
            var settings = Files.Settings("token", new Executable("A", "/bin/true", ""), new Executable("B", "/bin/true", ""));
            TrayLauncher.Run(settings, tray =>
            {
                // The menu lists the saved programs in reverse order, B before A.
                Assert.Equal(new[] {"B", "A", ""}, tray.Menu.Take(3));
                void Delete(string name) => tray.Click("Delete Program...", form =>
                {
                    form.Controls.OfType<ComboBox>().Single().SelectedItem = name;
                    Press(form, "OK");
                });
                // OK with no selection gives the Choose program box, and Cancel then closes the
                // dialog without deleting anything.
                tray.Click("Delete Program...", form => Press(form, "OK"), MessageBox("Choose program", "OK"), form => Press(form, "Cancel"));
                Delete("A");
                Assert.Equal(new[] {"B", ""}, tray.Menu.Take(2));
                Assert.Equal("B", Files.Read(tray.Home).Executables.Single().Name);
                Delete("B");
                Assert.Equal(new[] {"No programs defined", ""}, tray.Menu.Take(2));
                Assert.Empty(Files.Read(tray.Home).Executables);
            });
        }

        [Fact]
        public void W4_AProgramsMenuItemStartsIt()
        {
            var started = Path.Combine(Files.TempDir(), "started");
            TrayLauncher.Run(Files.Settings("token", new Executable("Touch", "/bin/touch", started)), tray =>
            {
                tray.Item("Touch").PerformClick();
                // touch creating the file shows the program was started.
                Files.WaitFor(() => File.Exists(started));
            });
        }

        [Fact]
        public void W5_NotificationsToggleAndBalloonTipsTellOfConnectionsStartsAndInvalidMessages()
        {
            var started = Path.Combine(Files.TempDir(), "started");
            TrayLauncher.Run(Files.Settings("token", new Executable("Touch", "/bin/touch", started)), tray =>
            {
                var balloons = 0;
                // Counted while Pump turns the message loop. Three tips are expected: connection,
                // start and invalid message.
                tray.Tray.BalloonTipShown += (sender, args) => balloons++;
                var item = (ToolStripMenuItem)tray.Item("Notifications");
                Assert.False(item.Checked);
                item.PerformClick();
                Assert.True(item.Checked && tray.Worker.Notifications);
                // The client runs on another thread because this thread must keep pumping messages
                // while the launcher handles the client.
                var task = Task.Run(() =>
                {
                    using var client = new Client();
                    client.Send(30582, "Touch", "token", 2);
                    client.Send(30582, "Nothing", "token", 2);
                });
                tray.Pump(() => task.IsCompleted && balloons == 3);
                item.PerformClick();
                // Unchecking turns the worker's notifications off as well.
                Assert.False(item.Checked || tray.Worker.Notifications);
                // A connection made while notifications are off must leave the count at three.
                task = Task.Run(() => new Client().Dispose());
                tray.Pump(() => task.IsCompleted);
                Assert.Equal(3, balloons);
            });
        }

        [Fact]
        public void W6_TokenShowsTheTokenAndResetMakesAndSavesANewOne()
        {
            TrayLauncher.Run(Files.Settings("oldtoken"), tray =>
            {
                tray.Click("Token...", form =>
                {
                    Assert.Equal("oldtoken", Box(form, 0).Text);
                    // Reset puts the worker's new token straight into the box.
                    Press(form, "Reset");
                    Assert.Equal(tray.Worker.Token, Box(form, 0).Text);
                    Press(form, "Close");
                });
                Assert.NotEqual("oldtoken", tray.Worker.Token);
                Assert.Equal(tray.Worker.Token, Files.SavedToken(tray.Home));
                using var client = new Client();
                // A message encrypted with the replaced token must draw exactly this single reply.
                Assert.Equal(new short[] {30584}, client.Send(30585, "Ping", "oldtoken", 1));
            });
        }

        [Fact]
        public void W7_AboutShowsTheIconNameCopyrightVersionAndLinks()
        {
            TrayLauncher.Run(null, tray => tray.Click("About...", form =>
            {
                Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
                var labels = form.Controls.OfType<Label>().Select(l => l.Text);
                // The version label is built from the launcher assembly's version, not a fixed
                // string.
                var version = typeof(MultiLaunchApplicationContext).Assembly.GetName().Version;
                Assert.Equal(new[] {"MultiLaunch", "Copyright 2021 by Software Melsarex", $"Version {version}", "Usage Instructions", "Support"}, labels);
                Press(form, "Close");
            }));
        }

        [Fact]
        public void W8_ExitSavesStopsListeningHidesTheIconAndEnds()
        {
            TrayLauncher.Run(Files.Settings("token"), tray =>
            {
                // Listening opens a short probe connection, which shows the worker is accepting
                // clients before Exit.
                Assert.True(Client.Listening());
                // PerformClick runs Exit's handler on this thread before returning, so the checks
                // below see its effects.
                tray.Item("Exit").PerformClick();
                Assert.Equal("token", Files.SavedToken(tray.Home));
                Assert.False(tray.Worker.IsRunning);
                Assert.False(tray.Tray.Visible);
                Assert.False(Client.Listening());
            });
        }
    }
}
