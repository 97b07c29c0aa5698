/*
 * Runs the macOS menu-bar side of the launcher. AwakeFromNib puts a status item in the bar, wires
 * the worker's events to desktop notifications and starts the worker with callbacks that read and
 * write a JSON settings file in the home folder. It then builds the menu, which ends with one
 * entry per program. The dialogs (About, Token, New, Delete) are built in code and run as modal
 * sessions held in _session; while one is open, the other dialog handlers return at once. The OK
 * and Close handlers find their input fields by Identifier and end the session before closing the
 * window. Program menu entries are matched to the worker's programs by their titles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using AppKit;
using CoreGraphics;
using Foundation;

namespace MultiLaunchLauncherMac
{
    [Register ("AppController")]
    public class AppController : NSObject 
    {
        /// <summary>
        /// Owns the program list, the token and the listening. Every menu and dialog handler reads
        /// or changes its state.
        /// </summary>
        readonly MultiLaunch.LauncherWorker _launcherWorker = new MultiLaunch.LauncherWorker();

        /// <summary>
        /// Handle of the open modal session, or zero when no dialog is shown. Each dialog handler
        /// sets it, and each OK or Close path puts it back to zero so the next dialog can open.
        /// </summary>
        private nint _session;
        private NSWindow _aboutBoxWindow;      
        private NSWindow _newItemDialogWindow;
        private NSWindow _deleteItemDialogWindow;
        private NSWindow _tokenDialogWindow;

        /// <summary>
        /// Menu loaded from the nib. Its first item becomes Exit, and the built-in entries and the
        /// program entries are appended to it.
        /// </summary>
        [Outlet]
	    NSMenu MultiLaunchLauncherMac { get; set; }

        private NSStatusItem _statusItem;

        void ReleaseDesignerOutlets ()
        {
            if (MultiLaunchLauncherMac != null) {
                MultiLaunchLauncherMac.Dispose ();
                MultiLaunchLauncherMac = null;
            }
        }

        /// <summary>
        /// The order matters. The status item is set up first, then the worker's events are hooked
        /// before Start, so no early event goes unhandled. The menu is built last, and program
        /// entries come after the built-in entries.
        /// </summary>
        public override void AwakeFromNib()
        {
            // 30 is the status item's length in points.
            _statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(30);
            _statusItem.Menu = MultiLaunchLauncherMac;
            _statusItem.Image = NSImage.ImageNamed("MenuIcon.png");
            _statusItem.HighlightMode = true;

            _launcherWorker.ClientConnected += LauncherWorker_ClientConnected;
            _launcherWorker.StartingProgram += LauncherWorker_StartingProgram;
            _launcherWorker.InvalidMessageReceived += LauncherWorker_InvalidMessageReceived;
            _launcherWorker.StoppedListening += LauncherWorker_StoppedListening;
            // GetSettings and SaveSettings are handed over as callbacks, so the worker loads and
            // stores its settings through this class's file handling.
            _launcherWorker.Start(GetSettings, SaveSettings);
            
            // The nib's first item is turned into the exit command, since this code gives it no
            // other handler.
            MultiLaunchLauncherMac.ItemAt(0).Activated += ExitHandler;
            MultiLaunchLauncherMac.AddItem(NSMenuItem.SeparatorItem);
            MultiLaunchLauncherMac.AddItem(new NSMenuItem("About...", AboutHandler));
            MultiLaunchLauncherMac.AddItem(new NSMenuItem("Token...", TokenHandler));
            // Flips the worker's flag and mirrors it as a check mark on the item. The initializer
            // sets the starting check from the current flag.
            var notificationItem = new NSMenuItem("Notifications", (sender, args) =>
            {
                _launcherWorker.Notifications = !_launcherWorker.Notifications;
                (sender as NSMenuItem).State = _launcherWorker.Notifications ? NSCellStateValue.On : NSCellStateValue.Off;
            }) { State = _launcherWorker.Notifications ? NSCellStateValue.On : NSCellStateValue.Off };
            MultiLaunchLauncherMac.AddItem(notificationItem);
            MultiLaunchLauncherMac.AddItem(NSMenuItem.SeparatorItem);

            MultiLaunchLauncherMac.AddItem(new NSMenuItem("New Program...", NewItemHandler));
            MultiLaunchLauncherMac.AddItem(new NSMenuItem("Delete Program...", DeleteItemHandler));
            MultiLaunchLauncherMac.AddItem(NSMenuItem.SeparatorItem);

            var programs = _launcherWorker.GetPrograms();
            // Each program is a three-part tuple, and only the name is used. That name becomes the
            // item title, which ProgramItemHandler later uses as the lookup key.
            foreach (var (name, _, _) in programs)
                MultiLaunchLauncherMac.AddItem(new NSMenuItem(name, ProgramItemHandler));

            // Adds the placeholder when the loop above added nothing.
            AddNoProgramsDefined();
        }

        /// <summary>
        /// Appends a placeholder item with no action when the worker has no programs, so the
        /// program part of the menu is never empty.
        /// </summary>
        private void AddNoProgramsDefined()
        {
            if (_launcherWorker.GetPrograms().Count > 0)
                return;

            MultiLaunchLauncherMac.AddItem(new NSMenuItem("No programs defined"));
        }

        /// <summary>
        /// Called after a program has been added. It removes the first item titled like the
        /// placeholder and stops, and it does nothing if the worker's list is still empty.
        /// </summary>
        private void RemoveNoProgramsDefined()
        {
            if (_launcherWorker.GetPrograms().Count == 0)
                return;

            for (nint i = 0; i < MultiLaunchLauncherMac.Count; i++)
            {
                var menuItem = MultiLaunchLauncherMac.ItemAt(i);
                if (menuItem.Title != "No programs defined")
                    continue;

                MultiLaunchLauncherMac.RemoveItemAt(i);
                return;
            }
        }

        /// <summary>
        /// Shows a desktop notification with the default sound and no action or reply buttons.
        /// </summary>
        private void Notify(string title, string text)
        {
            NSUserNotification notification = new NSUserNotification
            {
                Title = title,
                InformativeText = text,
                SoundName = NSUserNotification.NSUserNotificationDefaultSoundName,
                HasActionButton = false,
                HasReplyButton = false
            };
            NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
        }

        private void LauncherWorker_ClientConnected(object sender, MultiLaunch.LauncherEventArgs args)
        {
            if (_launcherWorker.Notifications)
                Notify($"Received from {args.RemoteEndPoint}", "Client connected");
        }

        private void LauncherWorker_StartingProgram(object sender, MultiLaunch.LauncherEventArgs args)
        {
            if (_launcherWorker.Notifications)
                Notify($"Received from {args.RemoteEndPoint}", $"Starting program: {args.Message}");
        }

        private void LauncherWorker_InvalidMessageReceived(object sender, MultiLaunch.LauncherEventArgs args)
        {
            if (_launcherWorker.Notifications)
                Notify($"Received from {args.RemoteEndPoint}", $"Invalid message received: {args.Message}");
        }

        /// <summary>
        /// Unlike the three handlers above, this one ignores the Notifications flag, so the user
        /// always learns that the port could not be used.
        /// </summary>
        private void LauncherWorker_StoppedListening(object sender, MultiLaunch.LauncherEventArgs args)
        {
            Notify("Not Listening", $"Not listening on port {MultiLaunch.NetworkConstants.PORT}.  Is it being used?");
        }

        /// <summary>
        /// Builds the path of a hidden JSON file directly inside the user's HOME folder.
        /// </summary>
        private string GetSettingsFile()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            return Path.Combine(home, ".MultiLaunchLauncher.json");
        }

        /// <summary>
        /// Returns null when no settings file exists yet. Otherwise it deserializes the whole file
        /// into LauncherSettings.
        /// </summary>
        private MultiLaunch.LauncherSettings GetSettings()
        {
            string settingsFile = GetSettingsFile();
            if (!File.Exists(settingsFile))
                return null;

            var json = File.ReadAllText(settingsFile);
            return JsonSerializer.Deserialize<MultiLaunch.LauncherSettings>(json);
        }

        private void SaveSettings(MultiLaunch.LauncherSettings launcherSettings)
        {
            // Stamps the app bundle's short version string into the settings before every write.
            // The file is then overwritten with indented JSON.
            launcherSettings.Version = NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"].ToString();
            string settingsFile = GetSettingsFile();
            var options = new JsonSerializerOptions {WriteIndented = true};
            var json = JsonSerializer.Serialize(launcherSettings, typeof(MultiLaunch.LauncherSettings), options);
            File.WriteAllText(settingsFile, json);
        }

        /// <summary>
        /// Stops the worker before closing, so listening ends before the app quits.
        /// </summary>
        private void ExitHandler(object sender, EventArgs args)
        {
            _launcherWorker.Stop();
            Process.GetCurrentProcess().CloseMainWindow();
        }

        #region About dialog

        /// <summary>
        /// Like the other dialog handlers this one is ignored while a session is already open.
        /// </summary>
        private void AboutHandler(object sender, EventArgs args)
        {
            if (_session != IntPtr.Zero)
            {
                // We're already in modal mode, so ignore this
                return;
            }

            // Cocoa places frames from the bottom-left corner, so in this 340×260 window the logo
            // band sits at the top (y 180 to 260) and the Close button at the bottom.
            _aboutBoxWindow = new NSWindow(new CGRect(0, 0, 340, 260), NSWindowStyle.Titled, NSBackingStore.Buffered, false)
            {
                BackgroundColor = NSColor.ControlBackground
            };
            _aboutBoxWindow.Title = "About";

            var logo = new NSImageView(new CGRect(0, 180, 340, 80)) {WantsLayer = true};
            logo.Alignment = NSTextAlignment.Center;
            logo.ImageScaling = NSImageScale.None;
            logo.Editable = false;
            logo.Animates = false;
            logo.ImageFrameStyle = NSImageFrameStyle.None;
            logo.Image = NSImage.ImageNamed("80x80.png");
            logo.Layer.BackgroundColor = NSColor.FromRgb(83, 105, 122).CGColor;

            var titleView = new NSTextView(new CGRect(0, 155, 340, 20)) {DrawsBackground = false};
            titleView.Alignment = NSTextAlignment.Center;
            titleView.Value = "MultiLaunch";
            titleView.Editable = false;
            titleView.Selectable = false;
            titleView.TextColor = NSColor.LightGray;
            titleView.Font = NSFont.FromFontName("Helvetica", 18);

            var copyrightView = new NSTextView(new CGRect(0, 125, 340, 15)) {DrawsBackground = false};
            copyrightView.Alignment = NSTextAlignment.Center;
            copyrightView.Value = "Copyright 2021 by Software Melsarex";
            copyrightView.Editable = false;
            copyrightView.Selectable = false;
            copyrightView.TextColor = NSColor.LightGray;
            copyrightView.Font = NSFont.FromFontName("Helvetica", 12);

            var versionView = new NSTextView(new CGRect(0, 105, 340, 15)) {DrawsBackground = false};
            versionView.Alignment = NSTextAlignment.Center;
            versionView.Value = $"Version {NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"]}";
            versionView.Editable = false;
            versionView.Selectable = false;
            versionView.TextColor = NSColor.LightGray;
            versionView.Font = NSFont.FromFontName("Helvetica", 12);

            var stringAttributes = new NSStringAttributes();
            stringAttributes.ForegroundColor = NSColor.FromRgb(30,144,255);

            var urlButton = new NSButton();
            urlButton.Frame = new CGRect(5, 75, 340, 15);
            urlButton.Alignment = NSTextAlignment.Left;
            urlButton.Bordered = false;
            urlButton.AttributedTitle = new NSAttributedString("Usage Instructions", stringAttributes);
            // Hands the address to the system "open" command, which shows it in the default
            // browser.
            urlButton.Activated += (q, arg) => { Process.Start("open", "http://www.softwareandina.com/MultiLaunch"); };

            var supportButton = new NSButton();
            supportButton.Frame = new CGRect(5, 55, 340, 15);
            supportButton.Alignment = NSTextAlignment.Left;
            supportButton.Bordered = false;
            supportButton.AttributedTitle = new NSAttributedString("Support", stringAttributes);
            supportButton.Activated += (q, arg) => { Process.Start("open", "http://www.softwareandina.com/Support"); };

            var cancelButton = new NSButton();
            cancelButton.Frame = new CGRect(255, 5, 80, 30);
            cancelButton.Title = "Close";
            cancelButton.BezelStyle = NSBezelStyle.Rounded;
            // Shares the generic Close handler, which ends the session and closes whichever window
            // holds the button.
            cancelButton.Activated += CancelButton_Activated;

            _aboutBoxWindow.ContentView.AddSubview(logo);
            _aboutBoxWindow.ContentView.AddSubview(titleView);
            _aboutBoxWindow.ContentView.AddSubview(copyrightView);
            _aboutBoxWindow.ContentView.AddSubview(versionView);
            _aboutBoxWindow.ContentView.AddSubview(urlButton);
            _aboutBoxWindow.ContentView.AddSubview(supportButton);
            _aboutBoxWindow.ContentView.AddSubview(cancelButton);

            // Starts a non-blocking modal session. The handle stays in _session until a Close or
            // OK handler ends it.
            _session = NSApplication.SharedApplication.BeginModalSession(_aboutBoxWindow);
        }

        #endregion

        #region Dialog helpers

        /// <summary>
        /// Show an alert dialog
        /// </summary>
        /// <param name="message">Message to show on alert dialog</param>
        private void Alert(string message)
        {
            // RunModal blocks until OK is pressed. The dialog's own session stays open, so the
            // user can correct the input and try again.
            var alert = new NSAlert()
            {
                MessageText = message,
                AlertStyle = NSAlertStyle.Warning,
            };
            alert.AddButton("OK");
            alert.RunModal();
        }
    
        #endregion
        #region Token dialog

        private void TokenHandler(object sender, EventArgs args)
        {
            if (_session != IntPtr.Zero)
            {
                // We're already in modal mode, so ignore this
                return;
            }

            // The Token dialog shows the worker's current token and lets it be regenerated.
            _tokenDialogWindow = new NSWindow(new CGRect(0, 0, 340, 160), NSWindowStyle.Titled, NSBackingStore.Buffered, false)
            {
                BackgroundColor = NSColor.ControlBackground
            };
            _tokenDialogWindow.Title = "Security Token";

            var tokenField = new NSTextView
            {
                Frame = new CGRect(15,125, 60, 20),
                DrawsBackground = false,
                Alignment = NSTextAlignment.Right,
                Value = "Token:",
                Editable = false,
                Selectable = false,
                TextColor = NSColor.LightGray,
                Font = NSFont.FromFontName("Helvetica", 16)
            };
            // Read-only but selectable, so the token can be copied. The Identifier "Token" is how
            // ResetButton_Activated finds this field.
            var tokenValue = new NSTextField
            {
                Identifier = "Token",
                Frame = new CGRect(75, 115, 250, 30),
                DrawsBackground = false,
                Alignment = NSTextAlignment.Left,
                StringValue = _launcherWorker.Token,
                Editable = false,
                Selectable = true,
                BezelStyle = NSTextFieldBezelStyle.Rounded,
                Bezeled = true,
                Font = NSFont.FromFontName("Helvetica", 16)
            };
 
            var resetButton = new NSButton
            {
                Frame = new CGRect(69, 80, 80, 30),
                Title = "Reset",
                BezelStyle = NSBezelStyle.Rounded,
            };
            resetButton.Activated += ResetButton_Activated;

            var cancelButton = new NSButton
            {
                Frame = new CGRect(245, 15, 80, 30), 
                Title = "Close",
                BezelStyle = NSBezelStyle.Rounded,
            };
            cancelButton.Activated += CancelButton_Activated;

            _tokenDialogWindow.ContentView.AddSubview(tokenField);
            _tokenDialogWindow.ContentView.AddSubview(tokenValue);
            _tokenDialogWindow.ContentView.AddSubview(resetButton);
            _tokenDialogWindow.ContentView.AddSubview(cancelButton);

            _session = NSApplication.SharedApplication.BeginModalSession(_tokenDialogWindow);
            // Selects the whole token once the session has begun, ready to copy.
            tokenValue.SelectText(tokenValue);
        }
        #endregion
        #region New Item dialog

        private void NewItemHandler(object sender, EventArgs args)
        {
            if (_session != IntPtr.Zero)
            {
                // We're already in modal mode, so ignore this
                return;
            }

            _newItemDialogWindow = new NSWindow(new CGRect(0, 0, 480, 180), NSWindowStyle.Titled, NSBackingStore.Buffered, false)
            {
                BackgroundColor = NSColor.ControlBackground
            };
            _newItemDialogWindow.Title = "Add launch program";

            var programPathLabel = new NSTextView
            {
                Frame = new CGRect(15,145, 94, 20),
                DrawsBackground = false,
                Alignment = NSTextAlignment.Right,
                Value = "Program path:",
                Editable = false,
                Selectable = false,
                TextColor = NSColor.LightGray
            };
            // Lists the found .app bundles. It stays editable, so any path can also be typed. Its
            // Identifier "ProgramList" is the key NewItemOkButton_Activated reads.
            var programPath = new NSComboBox
            {
                Identifier = "ProgramList",
                Frame = new CGRect(109, 141, 356, 26),
                UsesDataSource = false
            };
            programPath.Add(GetProgramPathList());
            // Choosing a path fills in the program name when that field is still empty.
            programPath.SelectionChanged += ProgramList_SelectionChanged;
 
            var programNameLabel = new NSTextView
            {
                Frame = new CGRect(15, 114, 94, 20),
                DrawsBackground = false,
                Alignment = NSTextAlignment.Right,
                Value = "Program name:",
                Editable = false,
                Selectable = false,
                TextColor = NSColor.LightGray
            };
            // The Identifiers on this field and the next one must match the dictionary keys in
            // NewItemOkButton_Activated, or their values are not picked up.
            var programName = new NSTextField
            {
                Identifier = "ProgramName",
                Frame = new CGRect(109, 110, 356, 24),
                BezelStyle = NSTextFieldBezelStyle.Rounded,
            };
            var programArgsLabel = new NSTextView
            {
                Frame = new CGRect(15, 85, 94, 20),
                DrawsBackground = false,
                Alignment = NSTextAlignment.Right,
                Value = "Program args:",
                Editable = false,
                Selectable = false,
                TextColor = NSColor.LightGray
            };
            var programArgs = new NSTextField
            {
                Identifier = "ProgramArgs",
                Frame = new CGRect(109, 81, 356, 24),
                BezelStyle = NSTextFieldBezelStyle.Rounded,
            };

            var okButton = new NSButton
            {
                Frame = new CGRect(385, 15, 80, 30),
                Title = "OK",
                BezelStyle = NSBezelStyle.Rounded,
            };
            okButton.Activated += NewItemOkButton_Activated;

            var cancelButton = new NSButton
            {
                Frame = new CGRect(300, 15, 80, 30), 
                Title = "Cancel",
                BezelStyle = NSBezelStyle.Rounded,
            };
            cancelButton.Activated += CancelButton_Activated;

            _newItemDialogWindow.ContentView.AddSubview(programPathLabel);
            _newItemDialogWindow.ContentView.AddSubview(programPath);
            _newItemDialogWindow.ContentView.AddSubview(programNameLabel);
            _newItemDialogWindow.ContentView.AddSubview(programName);
            _newItemDialogWindow.ContentView.AddSubview(programArgsLabel);
            _newItemDialogWindow.ContentView.AddSubview(programArgs);
            _newItemDialogWindow.ContentView.AddSubview(okButton);
            _newItemDialogWindow.ContentView.AddSubview(cancelButton);

            _session = NSApplication.SharedApplication.BeginModalSession(_newItemDialogWindow);
        }
        #endregion
        #region Delete Item dialog

        private void DeleteItemHandler(object sender, EventArgs args)
        {
            if (_session != IntPtr.Zero)
            {
                // We're already in modal mode, so ignore this
                return;
            }

            _deleteItemDialogWindow = new NSWindow(new CGRect(0, 0, 400, 120), NSWindowStyle.Titled, NSBackingStore.Buffered, false)
            {
                BackgroundColor = NSColor.ControlBackground
            };
            _deleteItemDialogWindow.Title = "Delete launch program";

            var programNameLabel = new NSTextView
            {
                Frame = new CGRect(15,85, 94, 20),
                DrawsBackground = false,
                Alignment = NSTextAlignment.Right,
                Value = "Program name:",
                Editable = false,
                Selectable = false,
                TextColor = NSColor.LightGray
            };
            // Not editable, so only a listed program name can be chosen. The Identifier is the one
            // DeleteItemOkButton_Activated looks for.
            var programName = new NSComboBox
            {
                Identifier = "ProgramList",
                Frame = new CGRect(109, 81, 276, 26),
                UsesDataSource = false,
                Editable = false
            };
            programName.Add(GetProgramNameList());

            var okButton = new NSButton
            {
                Frame = new CGRect(305, 15, 80, 30),
                Title = "OK",
                BezelStyle = NSBezelStyle.Rounded,
            };
            okButton.Activated += DeleteItemOkButton_Activated;

            var cancelButton = new NSButton
            {
                Frame = new CGRect(220, 15, 80, 30), 
                Title = "Cancel",
                BezelStyle = NSBezelStyle.Rounded,
            };
            cancelButton.Activated += CancelButton_Activated;

            _deleteItemDialogWindow.ContentView.AddSubview(programNameLabel);
            _deleteItemDialogWindow.ContentView.AddSubview(programName);
            _deleteItemDialogWindow.ContentView.AddSubview(okButton);
            _deleteItemDialogWindow.ContentView.AddSubview(cancelButton);

            _session = NSApplication.SharedApplication.BeginModalSession(_deleteItemDialogWindow);
        }
        /// <summary>
        /// Wraps each program name in an NSString, in the order the worker returns them, for the
        /// combo box.
        /// </summary>
        private NSObject[] GetProgramNameList()
        {
            List<NSObject> list = new List<NSObject>();

            var programs = _launcherWorker.GetPrograms();
            foreach (var (name, _, _) in programs)
                list.Add(new NSString(name));

            return list.ToArray();
        }
        private NSObject[] GetProgramPathList()
        {
            // Walks the folder tree. A folder ending in ".app" is taken whole and not entered, and
            // any other folder is searched in turn. Example: a folder "Tools" holding "Edit.app"
            // yields "/Applications/Tools/Edit.app". A missing folder yields an empty list.
            List<string> GetApps(string folder)
            {
                List<string> appList = new List<string>();
                if (!Directory.Exists(folder))
                    return appList;

                var appFolders = Directory.GetDirectories(folder);
                foreach (var appFolder in appFolders)
                {
                    if (Path.GetExtension(appFolder) == ".app")
                    {
                        appList.Add(appFolder);
                        continue;
                    }

                    var apps = GetApps(appFolder);
                    appList.AddRange(apps);
                }

                return appList;
            }

            var appPaths = GetApps("/Applications");
            appPaths.AddRange(GetApps("/System/Applications"));
            // Both trees are merged into one sorted list before being wrapped for the combo box.
            appPaths.Sort();
            List<NSObject> apps = new List<NSObject>();
            foreach(var appPath in appPaths)
                apps.Add(new NSString(appPath));

            return apps.ToArray();
        }
        #endregion
        #region New Item dialog events
        private void NewItemOkButton_Activated(object sender, EventArgs args)
        {
            var button = sender as NSButton;
            if (button == null)
            {
                return;
            }
            // Pre-filled with empty strings, so a field that is not found still gives an empty
            // value instead of a missing key.
            var fields = new Dictionary<string, string>()
            {
                ["ProgramList"] = string.Empty,
                ["ProgramName"] = string.Empty,
                ["ProgramArgs"] = string.Empty,
            };
            // NSComboBox is a subclass of NSTextField, so this loop also reads the path combo box.
            // The label NSTextViews and the buttons are skipped.
            foreach (var v in button.Superview.Subviews)
            {
                var field = v as NSTextField;
                if (field == null)
                    continue;
                fields[field.Identifier] = field.StringValue;
            }
            string pathName = fields["ProgramList"];
            if (string.IsNullOrWhiteSpace(pathName))
            {
                Alert("A program to run is required");
                return;
            }
            string name = fields["ProgramName"];
            if (string.IsNullOrWhiteSpace(name))
            {
                Alert("A name is required");
                return;
            }
            // An .app bundle is a folder, so Directory.Exists accepts it, while File.Exists
            // accepts a plain executable.
            if (!(Directory.Exists(pathName) || File.Exists(pathName)))
            {
                Alert($"Program \"{pathName}\" does not exist");
                return;
            }
            string programArgs = fields["ProgramArgs"];
            // A false return is reported to the user as a duplicate name.
            if (!_launcherWorker.AddProgram(name, pathName, programArgs))
            {
                Alert($"A program named {name} has already been defined");
                return;
            }

            // The placeholder is removed before the new entry is appended, so the new program does
            // not follow a "No programs defined" line.
            RemoveNoProgramsDefined();
            var item = new NSMenuItem(name, ProgramItemHandler);
            MultiLaunchLauncherMac.AddItem(item);
            
            // The session is ended and cleared before the window closes, so the next dialog
            // handler no longer sees an open session.
            NSApplication.SharedApplication.EndModalSession(_session);
            _session = IntPtr.Zero;
            _newItemDialogWindow.Close();
        }
        #endregion
        #region Delete Item dialog events

        private void DeleteItemOkButton_Activated(object sender, EventArgs args)
        {
            var button = sender as NSButton;
            if (button == null)
            {
                return;
            }
            // Finds the name combo box, which counts as an NSTextField, by its Identifier. Every
            // other subview is skipped.
            foreach (var v in button.Superview.Subviews)
            {
                var field = v as NSTextField;
                if (field == null)
                    continue;

                if (field.Identifier != "ProgramList")
                    continue;

                var name = field.StringValue;
                if (string.IsNullOrWhiteSpace(name))
                {
                    Alert("Please choose a program to remove");
                    return;
                }

                // The menu entry is found by title, so it has to match the worker's name exactly;
                // the search starts from the end, where program entries follow the built-in ones.
                for (nint i = MultiLaunchLauncherMac.Count - 1; i >= 0; i--)
                {
                    var item = MultiLaunchLauncherMac.ItemAt(i);
                    if (item.Title != name)
                        continue;

                    // The worker's list and the menu are changed together. The placeholder is then
                    // added back if this was the last program.
                    _launcherWorker.DeleteProgram(name);
                    MultiLaunchLauncherMac.RemoveItemAt(i);
                    AddNoProgramsDefined();

                    NSApplication.SharedApplication.EndModalSession(_session);
                    _session = IntPtr.Zero;
                    _deleteItemDialogWindow.Close();
                    return;
                }

                // Reached when no menu item carries the chosen title. The dialog stays open.
                Alert($"Program {name} not found");
                return;
            }
        }

        #endregion
        #region Generic dialog events
        /// <summary>
        /// Serves the Close and Cancel buttons of every dialog. The window to close is taken from
        /// the button's own window, so one handler fits all four dialogs.
        /// </summary>
        private void CancelButton_Activated(object sender, EventArgs args)
        {
            var button = sender as NSButton;
            if (button == null)
            {
                return;
            }
            NSApplication.SharedApplication.EndModalSession(_session);
            _session = IntPtr.Zero;
            button.Superview.Window.Close();
        }

        /// <summary>
        /// Finds the token field by its "Token" Identifier, gets a new token from the worker and
        /// shows it. If the view with that Identifier is not a text field, nothing changes.
        /// </summary>
        private void ResetButton_Activated(object sender, EventArgs args)
        {
            var button = sender as NSButton;
            if (button == null)
            {
                return;
            }
            NSTextField tokenField = null;
            foreach (var view in button.Superview.Subviews)
            {
                if (view.Identifier == "Token")
                {
                    tokenField = view as NSTextField;
                    if (tokenField != null)
                        break;
                    return;
                }
            }
            if (tokenField == null)
                return;
            _launcherWorker.RegenerateToken();
            tokenField.StringValue = _launcherWorker.Token;
        }

        /// <summary>
        /// The sender is taken as the notification, and the combo box as its object. The first
        /// "ProgramName" field that is still blank gets the chosen file name without its extension,
        /// for example "/Applications/Calculator.app" gives "Calculator". A name the user has
        /// already typed is kept.
        /// </summary>
        private void ProgramList_SelectionChanged(object sender, EventArgs args)
        {
            var notification = sender as NSNotification;
            if (notification == null)
            {
                return;
            }
            var programPath = notification.Object as NSComboBox;
            if (programPath == null)
                return;
            foreach (var subview in programPath.Superview.Subviews)
            {
                NSTextField nameField = subview as NSTextField;
                if (nameField == null)
                    continue;
                if (nameField.Identifier != "ProgramName")
                    continue;
                if (!string.IsNullOrWhiteSpace(nameField.StringValue))
                    continue;

                nameField.StringValue = Path.GetFileNameWithoutExtension(programPath.SelectedValue.ToString());
                return;
            }
            return;
        }

        #endregion
        #region Program menu items

        /// <summary>
        /// The menu title is the program's name, and the worker maps it to the program path and
        /// arguments.
        /// </summary>
        private void ProgramItemHandler(object sender, EventArgs args)
        {
            var menuItem = sender as NSMenuItem;
            if (menuItem == null)
            {
                return;
            }

            string name = menuItem.Title;

            var (program, programArgs) = _launcherWorker.GetProgram(name);

            // UseShellExecute lets an .app bundle path be opened like a document, not only an
            // executable file be run.
            Process.Start(new ProcessStartInfo(program, programArgs) { UseShellExecute = true });
        }
        #endregion
    }
}
