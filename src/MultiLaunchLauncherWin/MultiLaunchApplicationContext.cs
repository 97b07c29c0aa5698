/*
 * Runs a system-tray front end for a LauncherWorker: the tray menu lists configured programs and
 * launches them, and offers dialogs to add or delete programs, view or reset the token, toggle
 * notifications and show an about box. All wiring happens in the constructor through local
 * functions that share the menu strip, the worker and an inPopup flag that stops a second dialog
 * opening over the first. The worker is started with callbacks that load and save its settings as
 * indented JSON in the user's home folder, and its events surface as balloon tips. Fixed menu
 * items are added first, then program entries are inserted at the top.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using File = System.IO.File;

namespace MultiLaunch
{
    /// <summary>
    /// Application context with no main form; the message loop lives as long as this context, and
    /// only the Exit menu item ends it by calling Application.Exit.
    /// </summary>
    public class MultiLaunchApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Tray icon that owns the context menu; it must be hidden before exit so it does not stay
        /// in the notification area.
        /// </summary>
        private readonly NotifyIcon _trayIcon;
        /// <summary>
        /// Created at field initialisation, so the worker exists before any constructor code
        /// subscribes to its events or calls Start.
        /// </summary>
        private readonly LauncherWorker _launcherWorker = new LauncherWorker();

        /// <summary>
        /// Deconstructs each (name, exe, args) tuple from the worker and keeps only the names, in
        /// the worker's order; used to fill the delete dialog's list.
        /// </summary>
        private string[] GetProgramNames() {
            List<string> programNames = new List<string>();
            foreach(var (name, exe, args) in _launcherWorker.GetPrograms()) {
                programNames.Add(name);
            }
            return programNames.ToArray();
        }

        /// <summary>
        /// Builds the tray icon and menu, hooks worker events, starts the worker, then adds program
        /// entries last so they land above the fixed items.
        /// </summary>
        public MultiLaunchApplicationContext()
        {
            ContextMenuStrip strip = new ContextMenuStrip();
            // Captured by every dialog's local function; set just before ShowDialog and cleared in
            // each dialog's Closed handler, so clicks on other menu items are ignored while a
            // dialog is open.
            bool inPopup = false;
            _trayIcon = new NotifyIcon() {
                Icon = MultiLaunchLauncherWin.Properties.Resources.TrayIcon,
                ContextMenuStrip = strip,
                Visible = true
            };   
            // Any click on the icon, including left click, opens the menu at the cursor position.
            _trayIcon.Click += (sender, args) => {
                strip.Show(Control.MousePosition);
            };
            // Connection, start and invalid-message events only show a balloon when the worker's
            // Notifications flag is on.
            _launcherWorker.ClientConnected += (object sender, LauncherEventArgs args) => {
                if(_launcherWorker.Notifications) {
                    _trayIcon.ShowBalloonTip(1000, "Connected", $"A connection has been made from {args.RemoteEndPoint}", ToolTipIcon.Info);
                }
            };
            _launcherWorker.StartingProgram += (object? sender, LauncherEventArgs args) => {
                if(_launcherWorker.Notifications) {
                    _trayIcon.ShowBalloonTip(1000, "Starting", $"{args.Message} has been started by {args.RemoteEndPoint}", ToolTipIcon.Info);
                }
            };
            _launcherWorker.InvalidMessageReceived += (object? sender, LauncherEventArgs args) => {
                if(_launcherWorker.Notifications) {
                    _trayIcon.ShowBalloonTip(1000, "Invalid Message", $"An invalid message was received from {args.RemoteEndPoint}: {args.Message}", ToolTipIcon.Warning);
                }
            };
            // Shown regardless of the Notifications flag, because losing the listener means remote
            // launches stop working.
            _launcherWorker.StoppedListening += (object? sender, LauncherEventArgs args) => {
                _trayIcon.ShowBalloonTip(1000, "Not Listening", $"Not listening on port {NetworkConstants.PORT}.  Is it being used?", ToolTipIcon.Warning);
            };
            // The settings file sits in the user's home folder built from HOMEDRIVE and HOMEPATH,
            // named .MultiLaunchLauncher.json.
            string GetSettingsFile() {
                return Path.Combine(Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%"), ".MultiLaunchLauncher.json");
            }
            // Returns null when the file does not exist, so the worker gets null on first run; a
            // file with invalid JSON makes Deserialize throw.
            LauncherSettings GetSettings() {
                var settingsFile = GetSettingsFile();
                if(!File.Exists(settingsFile)) {
                    return null;
                }
                var settingsJson = File.ReadAllText(settingsFile);
                return JsonSerializer.Deserialize<LauncherSettings>(settingsJson);
            }
            // Serialises with indentation and overwrites the whole file on each save.
            void SaveSettings(LauncherSettings launcherSettings) {
                var settingsFile = GetSettingsFile();
                var settingsJson = JsonSerializer.Serialize(launcherSettings, typeof(LauncherSettings), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(settingsFile, settingsJson);
            }

            // The worker is started before the menu is filled, since the program entries and the
            // Notifications check state are read from it afterwards.
            _launcherWorker.Start(GetSettings, SaveSettings);

            // This separator ends up directly below the program entries, because those are later
            // inserted at index 0 above it.
            strip.Items.Add(new ToolStripSeparator());

            strip.Items.Add("Delete Program...", null, showDeleteProgram);
            
            // Delete a menu item
            void showDeleteProgram(Object? sender, EventArgs args) {
                // Another dialog is already showing; ignore the click.
                if(inPopup) {
                    return;
                }
                var deleteItemDialogWindow = new Form {
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    ClientSize = new Size(400, 120),
                    Text = "Delete launch program",
                    StartPosition = FormStartPosition.CenterScreen
                };
                // Clears the shared flag however the dialog closes, whether by OK, Cancel or the
                // title-bar close box.
                deleteItemDialogWindow.Closed += (object?_, EventArgs _) => {
                    inPopup = false;
                };
                var itemLabel = new Label {
                    Width = 90,
                    Height = 24,
                    Left = 15,
                    Top = 15,
                    TextAlign = ContentAlignment.MiddleRight,
                    Text = "Program name:"
                };
                var programList = new ComboBox {
                    Width = 280,
                    Height = 26,
                    Left = 105,
                    Top = 15,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                };
                // The list is a DropDownList, so the selected text can only be one of the worker's
                // current program names.
                programList.Items.AddRange(GetProgramNames());
                var okButton = new Button {
                    Width = 80,
                    Height = 30,
                    Left = 305,
                    Top = 75,
                    Text = "OK"
                };
                okButton.Click += (object? _, EventArgs _) => {
                    // Empty text means nothing was picked from the list.
                    var name = programList.Text;
                    if(string.IsNullOrWhiteSpace(name)) {
                        MessageBox.Show("You must choose a program to delete from the list", "Choose program", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    _launcherWorker.DeleteProgram(name);
                    // Removes the first menu item whose text matches; program entries sit at the
                    // top of the menu, so the scan from index 0 reaches them before any fixed
                    // item.
                    for(int i = 0; i < strip.Items.Count; i++) {
                        if(strip.Items[i].Text == name) {
                            strip.Items.RemoveAt(i);
                            break;
                        }
                    }
                    // If that was the last program, the disabled placeholder item is put back at
                    // the top.
                    showNoProgramsDefined();
                    deleteItemDialogWindow.Close();
                };
                var cancelButton = new Button {
                    Width = 80,
                    Height = 30,
                    Left = 220,
                    Top = 75,
                    Text = "Cancel"
                };
                cancelButton.Click += (object? _, EventArgs _) => {
                    deleteItemDialogWindow.Close();
                };
                deleteItemDialogWindow.Controls.Add(itemLabel);
                deleteItemDialogWindow.Controls.Add(programList);
                deleteItemDialogWindow.Controls.Add(okButton);
                deleteItemDialogWindow.Controls.Add(cancelButton);
                inPopup = true;
                // ShowDialog blocks until the form closes; a form shown this way is not disposed
                // on close, so it is disposed explicitly afterwards.
                deleteItemDialogWindow.ShowDialog();
                deleteItemDialogWindow.Dispose();
            }
            
            strip.Items.Add("New Program...", null, showNewProgram);
            
            // Collects every shortcut under startPath, recursing into subfolders, and turns each
            // one with a non-blank target into an Executable named after the .lnk file without its
            // extension, keeping the shortcut's arguments.
            static List<Executable> GetLinkTargets(string startPath)
            {
                WshShell shell = new WshShell();
                var results = new List<Executable>();
                foreach(var linkFile in LinkFiles(startPath)) {
                    // CreateShortcut on an existing .lnk path loads that shortcut so its target
                    // and arguments can be read.
                    IWshShortcut link = (IWshShortcut) shell.CreateShortcut(linkFile);
                    // Shortcuts with a blank target path are skipped.
                    if(!string.IsNullOrWhiteSpace(link.TargetPath)) {
                        var exe = new Executable();
                        exe.Name = Path.GetFileNameWithoutExtension(linkFile);
                        exe.Exe = link.TargetPath;
                        exe.Args = link.Arguments;
                        results.Add(exe);
                    }
                }
                return results;

                // Depth-first walk: results from subfolders come before the .lnk files of the
                // folder itself; an unreadable folder makes Directory.GetDirectories throw.
                static List<string> LinkFiles(string path) {
                    var results = new List<string>();
                    var dirs = Directory.GetDirectories(path);
                    foreach(var dir in dirs) {
                        results.AddRange(LinkFiles(dir));
                    }
                    results.AddRange(Directory.GetFiles(path, "*.lnk"));
                    return results;
                }
            }
            // Offers a list of Start Menu shortcuts to prefill the fields; the user may also type
            // name, path and args directly.
            void showNewProgram(Object? sender, EventArgs args) {
                if(inPopup) {
                    return;
                }
                var newItemDialogWindow = new Form {
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    ClientSize = new Size(400, 220),
                    Text = "Add launch program",
                    StartPosition = FormStartPosition.CenterScreen
                };
                newItemDialogWindow.Closed += (object?_, EventArgs _) => {
                    inPopup = false;
                };
                // Shortcuts are gathered from both the all-users and the current-user Start Menu
                // Programs folders.
                var startMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                    "Microsoft\\Windows\\Start Menu\\Programs");
                var startMenuUser = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                    "Microsoft\\Windows\\Start Menu\\Programs");
                var allLinkTargets = GetLinkTargets(startMenu);
                allLinkTargets.AddRange(GetLinkTargets(startMenuUser));
                // Merged list is sorted by Name; entries with the same name from both folders are
                // both kept.
                allLinkTargets.Sort((l, r) => l.Name.CompareTo(r.Name));

                var itemLabel = new Label {
                    Width = 92,
                    Height = 24,
                    Left = 15,
                    Top = 15,
                    TextAlign = ContentAlignment.MiddleRight,
                    Text = "Program:"
                };
                var programList = new ComboBox {
                    Width = 278,
                    Height = 26,
                    Left = 107,
                    Top = 15,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                };
                var nameLabel = new Label {
                    Width = 92,
                    Height = 24,
                    Left = 15,
                    Top = 46,
                    TextAlign = ContentAlignment.MiddleRight,
                    Text = "Program name:"
                };
                var programName = new TextBox {
                    Width = 278,
                    Height = 24,
                    Left = 107,
                    Top = 46
                };
                var pathLabel = new Label {
                    Width = 92,
                    Height = 24,
                    Left = 15,
                    Top = 75,
                    TextAlign = ContentAlignment.MiddleRight,
                    Text = "Program path:"
                };
                var programPath = new TextBox {
                    Width = 278,
                    Height = 24,
                    Left = 107,
                    Top = 75
                };
                var argsLabel = new Label {
                    Width = 92,
                    Height = 24,
                    Left = 15,
                    Top = 104,
                    TextAlign = ContentAlignment.MiddleRight,
                    Text = "Program args:"
                };
                var programArgs = new TextBox {
                    Width = 278,
                    Height = 24,
                    Left = 107,
                    Top = 104
                };
                var okButton = new Button {
                    Width = 80,
                    Height = 30,
                    Left = 305,
                    Top = 175,
                    Text = "OK"
                };
                // Name and path are required; a missing file only asks for confirmation, so a path
                // that does not exist yet can still be saved.
                okButton.Click += (object? sender, EventArgs args) => {
                    var name = programName.Text;
                    var path = programPath.Text;
                    var progargs = programArgs.Text;
                    if(string.IsNullOrWhiteSpace(name)) {
                        MessageBox.Show("A program name is required", "Required info", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    if(string.IsNullOrWhiteSpace(path)) {
                        MessageBox.Show("A program path is required", "Required info", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    if(!File.Exists(path)) {
                        var result = MessageBox.Show($"A file with path {path} is not found.  Continue to add program?", "Not found", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if(result != DialogResult.Yes) {
                            return;
                        }
                    }
                    // A false return from AddProgram is reported as a duplicate name and leaves
                    // the dialog open.
                    if(!_launcherWorker.AddProgram(name, path, progargs)) {
                        MessageBox.Show($"A program named {name} has already been defined", "Duplicate program", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // New entry goes to the top of the menu, then the placeholder is removed now
                    // that a program exists.
                    strip.Items.Insert(0, new ToolStripMenuItem(name, null, launchProgram));
                    hideNoProgramsDefined();
                    newItemDialogWindow.Close();
                };
                var cancelButton = new Button {
                    Width = 80,
                    Height = 30,
                    Left = 220,
                    Top = 175,
                    Text = "Cancel"
                };
                cancelButton.Click += (object? sender, EventArgs args) => {
                    newItemDialogWindow.Close();
                };
                // Items are added in the same order as allLinkTargets, so the combo box index maps
                // straight back to that list in the handler below.
                programList.Items.AddRange(allLinkTargets.ToArray());
                // Picking a shortcut overwrites all three text fields with its name, target and
                // arguments.
                programList.SelectedIndexChanged += (object? sender, EventArgs args) => {
                    var item = allLinkTargets[programList.SelectedIndex];
                    programName.Text = item.Name;
                    programPath.Text = item.Exe;
                    programArgs.Text = item.Args;
                };
                newItemDialogWindow.Controls.Add(itemLabel);
                newItemDialogWindow.Controls.Add(programList);
                newItemDialogWindow.Controls.Add(nameLabel);
                newItemDialogWindow.Controls.Add(programName);
                newItemDialogWindow.Controls.Add(pathLabel);
                newItemDialogWindow.Controls.Add(programPath);
                newItemDialogWindow.Controls.Add(argsLabel);
                newItemDialogWindow.Controls.Add(programArgs);
                newItemDialogWindow.Controls.Add(okButton);
                newItemDialogWindow.Controls.Add(cancelButton);
                inPopup = true;
                newItemDialogWindow.ShowDialog();
                newItemDialogWindow.Dispose();
            }

            // Inserts a disabled placeholder at the top only when the worker has no programs; the
            // item's Name is the key hideNoProgramsDefined searches for.
            void showNoProgramsDefined() {
                if(_launcherWorker.GetPrograms().Count > 0) {
                    return;
                }
                var item = new ToolStripMenuItem("No programs defined");
                item.Name = "NoProgramsDefined";
                item.Enabled = false;
                strip.Items.Insert(0, item);
            }
            // Does nothing while the worker still has no programs; otherwise removes every item
            // named NoProgramsDefined.
            void hideNoProgramsDefined() {
                if(_launcherWorker.GetPrograms().Count == 0) {
                    return;
                }
                // Find matches on the item's Name, not its displayed text, and the true argument
                // also searches submenus.
                var items = strip.Items.Find("NoProgramsDefined", true);
                foreach(var item in items) {
                    strip.Items.Remove(item);
                }
            }

            strip.Items.Add(new ToolStripSeparator());
            // Toggles the worker's flag and mirrors it in the check mark; the initial check state
            // is read after Start has run.
            strip.Items.Add(new ToolStripMenuItem("Notifications", null, delegate(object? sender, EventArgs args) {
                _launcherWorker.Notifications = !_launcherWorker.Notifications;
                var item = sender as ToolStripMenuItem;
                item.Checked = _launcherWorker.Notifications;
            }) {
                Checked = _launcherWorker.Notifications
            });
            
            strip.Items.Add("Token...", null, showToken);
            void showToken(Object? sender, EventArgs args) {
                if(inPopup) {
                    return;
                }
                var tokenWindow = new Form {
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    ClientSize = new Size(300, 160),
                    Text = "Security Token",
                    StartPosition = FormStartPosition.CenterScreen
                };
                tokenWindow.Closed += (object?_, EventArgs _) => {
                    inPopup = false;
                };

                var label = new Label {
                    Width = 74,
                    Height = 29,
                    Left = 15,
                    Top = 15,
                    TextAlign = ContentAlignment.MiddleRight,
                    Font = new Font(FontFamily.GenericSansSerif, 14),
                    Text = "Token:"
                };
                // Read-only box so the token can be selected and copied but not edited.
                var tokenBox = new TextBox {
                    Width = 196,
                    Height = 29,
                    Left = 89,
                    Top = 15,
                    Text = _launcherWorker.Token,
                    Font = new Font(FontFamily.GenericSansSerif, 14),
                    ReadOnly = true
                };
                var resetButton = new Button {
                    Width = 80,
                    Height = 30,
                    Left = 89,
                    Top = 52,
                    Text = "Reset"
                };
                // Regenerates the token in the worker and reads it back so the box shows the new
                // value.
                resetButton.Click += (object? _, EventArgs _) => {
                    _launcherWorker.RegenerateToken();
                    tokenBox.Text = _launcherWorker.Token;
                };
                var okButton = new Button {
                    Width = 80,
                    Height = 30,
                    Left = 205,
                    Top = 115,
                    Text = "Close"
                };
                // Pressing Enter closes the window.
                tokenWindow.AcceptButton = okButton;
                okButton.Click += (object? _, EventArgs _) => {
                    tokenWindow.Close();
                };
                tokenWindow.Controls.Add(label);
                tokenWindow.Controls.Add(tokenBox);
                tokenWindow.Controls.Add(resetButton);
                tokenWindow.Controls.Add(okButton);
                inPopup = true;
                tokenWindow.ShowDialog();
                tokenWindow.Dispose();
            }

            strip.Items.Add("About...", null, showAboutWindow);
            void showAboutWindow(Object? sender, EventArgs args) {
                if(inPopup) {
                    return;
                }
                var aboutWindow = new Form {
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    ClientSize = new Size(340, 260),
                    Text = "About",
                    StartPosition = FormStartPosition.CenterScreen,
                    BackColor = Color.White
                };
                aboutWindow.Closed += (object?_, EventArgs _) => {
                    inPopup = false;
                };

                var icon = new PictureBox {
                    Width = 340,
                    Height = 80,
                    Left = 0,
                    Top = 0,
                    SizeMode = PictureBoxSizeMode.CenterImage,
                    BackColor = Color.FromArgb(0xff, 83, 105, 122),
                    Image = MultiLaunchLauncherWin.Properties.Resources.Icon80x80
                };
                var name = new Label {
                    Width = 340,
                    Height = 24,
                    Left = 0,
                    Top = icon.Bottom + 5,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font(FontFamily.GenericSansSerif, 18),
                    ForeColor = Color.Gray,
                    Text = "MultiLaunch",
                };
                var copyright = new Label {
                    Width = 340,
                    Height = 20,
                    Left = 0,
                    Top = name.Bottom + 5,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font(FontFamily.GenericSansSerif, 12),
                    ForeColor = Color.Gray,
                    Text = "Copyright 2021 by Software Melsarex"
                };
                var version = new Label {
                    Width = 340,
                    Height = 20,
                    Left = 0,
                    Top = copyright.Bottom + 5,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font(FontFamily.GenericSansSerif, 12),
                    ForeColor = Color.Gray,
                    Text = $"Version {GetType().Assembly.GetName().Version}"
                };
                var site = new Label {
                    Width = 340,
                    Height = 20,
                    Left = 5,
                    Top = version.Bottom + 10,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font(FontFamily.GenericSansSerif, 12),
                    ForeColor = Color.FromArgb(0xff, 30, 144, 0xff),
                    Cursor = Cursors.Hand,
                    Text = "Usage Instructions"
                };
                // Opening the address through the shell hands it to the default browser.
                site.Click += (object _, EventArgs _) => {
                    Process.Start(new ProcessStartInfo {
                        FileName = "http://www.softwareandina.example/MultiLaunch",
                        UseShellExecute = true
                    });
                };
                var support = new Label {
                    Width = 340,
                    Height = 20,
                    Left = 5,
                    Top = site.Bottom + 10,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font(FontFamily.GenericSansSerif, 12),
                    ForeColor = Color.FromArgb(0xff, 30, 144, 0xff),
                    Cursor = Cursors.Hand,
                    Text = "Support"
                };
                support.Click += (object _, EventArgs _) => {
                    Process.Start(new ProcessStartInfo {
                        FileName = "http://www.softwareandina.example/Support",
                        UseShellExecute = true
                    });
                };
                var okButton = new Button {
                    Width = 80,
                    Height = 30,
                    Left = 255,
                    Top = 225,
                    Text = "Close"
                };
                aboutWindow.AcceptButton = okButton;
                okButton.Click += (object _, EventArgs _) => {
                    aboutWindow.Close();
                };
                aboutWindow.Controls.Add(icon);
                aboutWindow.Controls.Add(name);
                aboutWindow.Controls.Add(copyright);
                aboutWindow.Controls.Add(version);
                aboutWindow.Controls.Add(site);
                aboutWindow.Controls.Add(support);
                aboutWindow.Controls.Add(okButton);
                inPopup = true;
                aboutWindow.ShowDialog();
                aboutWindow.Dispose();
            }

            strip.Items.Add(new ToolStripSeparator());

            // Stops the worker and hides the tray icon before ending the message loop.
            strip.Items.Add("Exit", null, delegate(object? sender, EventArgs args) {
                _launcherWorker.Stop();
                _trayIcon.Visible = false;
                Application.Exit();
            });

            // Looks up the executable and arguments by the clicked item's text and starts it
            // through the shell; if the first start throws for any reason, it retries once with
            // the runas verb, which asks Windows for elevation, and an exception from that retry
            // leaves the handler.
            void launchProgram(Object? sender, EventArgs args) {
                var menuItem = sender as ToolStripMenuItem;
                if(menuItem == null) {
                    return;
                }
                var (executable, programArgs) = _launcherWorker.GetProgram(menuItem.Text);
                ProcessStartInfo startInfo = new ProcessStartInfo(executable, programArgs) {
                    UseShellExecute = true
                };
                try {
                    Process.Start(startInfo);
                } catch(Exception) {
                    startInfo.Verb = "runas";
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                }
            }
            // Placeholder first, then each program inserted at index 0, so programs appear in
            // reverse of the worker's order: A, B, C are shown as C, B, A above the first
            // separator.
            showNoProgramsDefined();
            foreach(var (name, _, _) in _launcherWorker.GetPrograms()) {
                strip.Items.Insert(0, new ToolStripMenuItem(name, null, launchProgram));
            }
        }
    }
}
