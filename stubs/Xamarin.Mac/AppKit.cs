// Stand-in for Xamarin.Mac's AppKit namespace, which only macOS has: the types and members that
// the menu-bar launcher calls, each holding its state. Nothing is drawn: NSApplication.Main loads
// the main nib as Cocoa does, then runs the event loop on the console, printing the status menu
// and the open modal windows and reading what the user picks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSCellStateValue
    {
        Off = 0,
        On = 1
    }

    public enum NSWindowStyle
    {
        Titled = 1
    }

    public enum NSBackingStore
    {
        Buffered = 2
    }

    public enum NSTextAlignment
    {
        Left = 0,
        Right = 1,
        Center = 2
    }

    public enum NSImageScale
    {
        None = 2
    }

    public enum NSImageFrameStyle
    {
        None = 0
    }

    public enum NSBezelStyle
    {
        Rounded = 1
    }

    public enum NSTextFieldBezelStyle
    {
        Rounded = 1
    }

    public enum NSAlertStyle
    {
        Warning = 0
    }

    public class NSApplicationDelegate : NSObject
    {
    }

    public class NSApplication : NSObject
    {
        private readonly List<(nint Session, NSWindow Window)> _sessions = new List<(nint, NSWindow)>();
        private nint _lastSession;

        public static NSApplication SharedApplication { get; private set; }

        public static void Init()
        {
            SharedApplication ??= new NSApplication();
        }

        /// <summary>
        /// Loads the nib named by Info.plist's NSMainNibFile, then runs the event loop until the
        /// end of input, which ends the program.
        /// </summary>
        public static void Main(string[] args)
        {
            Init();
            var nib = NSBundle.MainBundle.InfoDictionary["NSMainNibFile"].ToString();
            LoadNib(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nib + ".xib"));
            SharedApplication.Print();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                SharedApplication.Handle(line.Trim());
                SharedApplication.Print();
            }

            // As when Cocoa's event loop ends, the program ends with it, whatever threads remain.
            Environment.Exit(0);
        }

        /// <summary>
        /// Here the window is only recorded, so that Print lists it and Handle sends typed input to
        /// the latest one; Cocoa also shows the window and runs it modally.
        /// </summary>
        public nint BeginModalSession(NSWindow window)
        {
            _sessions.Add((++_lastSession, window));
            return _lastSession;
        }

        public void EndModalSession(nint session)
        {
            _sessions.RemoveAll(s => s.Session == session);
        }

        /// <summary>
        /// Creates each object of the nib (custom classes by their [Register] name, menus with
        /// their items), sets the [Outlet] properties from its connections, then wakes them.
        /// </summary>
        private static void LoadNib(string path)
        {
            // Unlike Cocoa, this creates only menus, the application and custom-class objects.
            // Each menu gets only its menuItem titles, nested ones included, with no actions,
            // states or separators, and every connection other than an [Outlet] property is
            // ignored.
            var registered = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .Where(t => t.GetCustomAttribute<RegisterAttribute>() != null)
                .ToDictionary(t => t.GetCustomAttribute<RegisterAttribute>().Name);
            var objects = new Dictionary<string, NSObject>();
            var elements = XDocument.Load(path).Root.Element("objects").Elements().ToList();
            foreach (var element in elements)
            {
                var id = (string)element.Attribute("id");
                var customClass = (string)element.Attribute("customClass");
                if (element.Name == "menu")
                {
                    var menu = new NSMenu((string)element.Attribute("title"));
                    foreach (var item in element.Descendants("menuItem"))
                    {
                        menu.AddItem(new NSMenuItem((string)item.Attribute("title")));
                    }

                    objects[id] = menu;
                }
                else if (customClass == nameof(NSApplication))
                {
                    objects[id] = SharedApplication;
                }
                else if (customClass != null)
                {
                    objects[id] = (NSObject)Activator.CreateInstance(registered[customClass], true);
                }
            }

            foreach (var outlet in elements.Descendants("outlet"))
            {
                var owner = objects[(string)outlet.Parent.Parent.Attribute("id")];
                var property = owner.GetType().GetProperty((string)outlet.Attribute("property"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property?.GetCustomAttribute<OutletAttribute>() != null)
                {
                    property.SetValue(owner, objects[(string)outlet.Attribute("destination")]);
                }
            }

            foreach (var obj in objects.Values.Distinct())
            {
                obj.AwakeFromNib();
            }
        }

        private void Print()
        {
            foreach (var statusItem in NSStatusBar.SystemStatusBar.Items.Where(s => s.Menu != null))
            {
                Console.WriteLine($"== Menu: {statusItem.Menu.Title} ==");
                for (var i = 0; i < statusItem.Menu.Count; i++)
                {
                    var item = statusItem.Menu.ItemAt(i);
                    var check = item.State == NSCellStateValue.On ? "[x] " : string.Empty;
                    Console.WriteLine(item.IsSeparatorItem ? "  ---" : $"  {i + 1}. {check}{item.Title}");
                }
            }

            foreach (var (_, window) in _sessions)
            {
                Console.WriteLine($"== Window: {window.Title} ==");
                foreach (var view in window.ContentView.Subviews)
                {
                    var line = view switch
                    {
                        NSComboBox comboBox => $"  {comboBox.Identifier}={comboBox.StringValue}  (choices: {string.Join(" | ", comboBox.Items.Select(i => i.ToString()))})",
                        NSTextField field => $"  {field.Identifier}={field.StringValue}",
                        NSButton button => $"  [{button.Title}]",
                        NSTextView text => $"  {text.Value}",
                        _ => null
                    };
                    if (line != null)
                    {
                        Console.WriteLine(line);
                    }
                }
            }

            Console.WriteLine("Type a menu number, Identifier=value or a button's title:");
        }

        /// <summary>
        /// A number activates that menu item; Identifier=value sets a field of the top window (a
        /// combo box's item is picked and raises SelectionChanged); a title presses that button.
        /// </summary>
        private void Handle(string line)
        {
            var menu = NSStatusBar.SystemStatusBar.Items.FirstOrDefault(s => s.Menu != null)?.Menu;
            if (int.TryParse(line, out var number))
            {
                if (menu != null && number >= 1 && number <= menu.Count)
                {
                    menu.ItemAt(number - 1).Activate();
                }

                return;
            }

            if (_sessions.Count == 0)
            {
                return;
            }

            var views = _sessions.Last().Window.ContentView.Subviews;
            var equals = line.IndexOf('=');
            if (equals > 0)
            {
                var field = views.OfType<NSTextField>().FirstOrDefault(f => f.Identifier == line.Substring(0, equals));
                field?.Pick(line.Substring(equals + 1));
                return;
            }

            var button = views.OfType<NSButton>().FirstOrDefault(b => b.Title == line);
            button?.Press();
        }
    }

    public class NSWindow : NSObject
    {
        /// <summary>
        /// The handle is ignored and ContentView stays null, whereas Xamarin.Mac wraps the existing
        /// native window.
        /// </summary>
        public NSWindow(IntPtr handle)
        {
        }

        public NSWindow(NSCoder coder)
        {
        }

        public NSWindow(CGRect contentRect, NSWindowStyle style, NSBackingStore backing, bool defer)
        {
            ContentView = new NSView(contentRect) {OwnWindow = this};
        }

        public NSColor BackgroundColor { get; set; }

        public string Title { get; set; }

        public NSView ContentView { get; }

        /// <summary>
        /// A window starts visible here; a new Cocoa window stays hidden until it is ordered front.
        /// </summary>
        public bool IsVisible { get; private set; } = true;

        public void Close()
        {
            IsVisible = false;
        }
    }

    public class NSWindowController : NSObject
    {
        public NSWindowController(IntPtr handle)
        {
        }

        public NSWindowController(NSCoder coder)
        {
        }

        /// <summary>
        /// The nib name is ignored, so Window stays null until it is set; Cocoa loads the window
        /// from that nib.
        /// </summary>
        public NSWindowController(string windowNibName)
        {
        }

        public NSWindow Window { get; set; }
    }

    public class NSMenu : NSObject
    {
        private readonly List<NSMenuItem> _items = new List<NSMenuItem>();

        public NSMenu(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public nint Count => _items.Count;

        public NSMenuItem ItemAt(nint index)
        {
            return _items[(int)index];
        }

        public void AddItem(NSMenuItem item)
        {
            _items.Add(item);
        }

        public void RemoveItemAt(nint index)
        {
            _items.RemoveAt((int)index);
        }
    }

    public class NSMenuItem : NSObject
    {
        public NSMenuItem(string title)
        {
            Title = title;
        }

        public NSMenuItem(string title, EventHandler handler) : this(title)
        {
            Activated += handler;
        }

        public event EventHandler Activated;

        public static NSMenuItem SeparatorItem => new NSMenuItem(string.Empty) {IsSeparatorItem = true};

        public bool IsSeparatorItem { get; private set; }

        public string Title { get; set; }

        public NSCellStateValue State { get; set; }

        internal void Activate()
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NSStatusBar : NSObject
    {
        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        public List<NSStatusItem> Items { get; } = new List<NSStatusItem>();

        /// <summary>
        /// The length is ignored here, while Cocoa uses it for the item's width.
        /// </summary>
        public NSStatusItem CreateStatusItem(double length)
        {
            var item = new NSStatusItem();
            Items.Add(item);
            return item;
        }
    }

    public class NSStatusItem : NSObject
    {
        public NSMenu Menu { get; set; }

        public NSImage Image { get; set; }

        public bool HighlightMode { get; set; }
    }

    public class NSImage : NSObject
    {
        private NSImage(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// Finds the image file under Resources/ beside the program; null where there is none.
        /// </summary>
        public static NSImage ImageNamed(string name)
        {
            // Only a file of exactly this name is found. Cocoa's imageNamed also finds system
            // images and bundle images named without their extension.
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", name);
            return File.Exists(path) ? new NSImage(path) : null;
        }
    }

    public class NSColor : NSObject
    {
        private NSColor(int red, int green, int blue)
        {
            CGColor = new CGColor(red, green, blue);
        }

        /// <summary>
        /// This is a fixed white, while Cocoa's control background colour follows the system
        /// appearance.
        /// </summary>
        public static NSColor ControlBackground => FromRgb(255, 255, 255);

        public static NSColor LightGray => FromRgb(170, 170, 170);

        public CGColor CGColor { get; }

        public static NSColor FromRgb(int red, int green, int blue)
        {
            return new NSColor(red, green, blue);
        }
    }

    public class NSFont : NSObject
    {
        private NSFont(string name, double size)
        {
            Name = name;
            Size = size;
        }

        public string Name { get; }

        public double Size { get; }

        public static NSFont FromFontName(string fontName, double fontSize)
        {
            return new NSFont(fontName, fontSize);
        }
    }

    public class NSStringAttributes : NSObject
    {
        public NSColor ForegroundColor { get; set; }
    }

    public class NSView : NSObject
    {
        private readonly List<NSView> _subviews = new List<NSView>();

        public NSView()
        {
        }

        public NSView(CGRect frame)
        {
            Frame = frame;
        }

        public CGRect Frame { get; set; }

        public string Identifier { get; set; }

        public NSView[] Subviews => _subviews.ToArray();

        public NSView Superview { get; private set; }

        public NSWindow Window => OwnWindow ?? Superview?.Window;

        public bool WantsLayer { get; set; }

        /// <summary>
        /// A layer exists here even while WantsLayer is false; in Cocoa, Layer is null until the
        /// view is layer-backed.
        /// </summary>
        public CALayer Layer { get; } = new CALayer();

        internal NSWindow OwnWindow { get; set; }

        public void AddSubview(NSView view)
        {
            view.Superview = this;
            _subviews.Add(view);
        }
    }

    public class NSImageView : NSView
    {
        public NSImageView(CGRect frame) : base(frame)
        {
        }

        public NSTextAlignment Alignment { get; set; }

        public NSImageScale ImageScaling { get; set; }

        public bool Editable { get; set; }

        public bool Animates { get; set; }

        public NSImageFrameStyle ImageFrameStyle { get; set; }

        public NSImage Image { get; set; }
    }

    public class NSTextView : NSView
    {
        public NSTextView()
        {
        }

        public NSTextView(CGRect frame) : base(frame)
        {
        }

        public bool DrawsBackground { get; set; } = true;

        public NSTextAlignment Alignment { get; set; }

        public string Value { get; set; } = string.Empty;

        public bool Editable { get; set; } = true;

        public bool Selectable { get; set; } = true;

        public NSColor TextColor { get; set; }

        public NSFont Font { get; set; }
    }

    public class NSButton : NSView
    {
        private string _title = string.Empty;

        public event EventHandler Activated;

        public NSTextAlignment Alignment { get; set; }

        public bool Bordered { get; set; } = true;

        public NSBezelStyle BezelStyle { get; set; }

        /// <summary>
        /// The plain title follows the attributed one, as in Cocoa.
        /// </summary>
        public string Title
        {
            get => AttributedTitle?.Value ?? _title;
            set => _title = value;
        }

        public NSAttributedString AttributedTitle { get; set; }

        internal void Press()
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NSTextField : NSView
    {
        public bool DrawsBackground { get; set; }

        public NSTextAlignment Alignment { get; set; }

        public string StringValue { get; set; } = string.Empty;

        public bool Editable { get; set; } = true;

        public bool Selectable { get; set; } = true;

        public NSTextFieldBezelStyle BezelStyle { get; set; }

        public bool Bezeled { get; set; }

        public NSFont Font { get; set; }

        /// <summary>
        /// This does nothing, while Cocoa selects the field's whole text.
        /// </summary>
        public void SelectText(NSObject sender)
        {
        }

        /// <summary>
        /// What the user types into the field; a field that isn't editable keeps its value.
        /// </summary>
        internal virtual void Pick(string value)
        {
            if (Editable)
            {
                StringValue = value;
            }
        }
    }

    public class NSComboBox : NSTextField
    {
        private readonly List<NSObject> _items = new List<NSObject>();
        private int _selectedIndex = -1;

        public event EventHandler SelectionChanged;

        /// <summary>
        /// This flag is ignored, and items come only from Add.
        /// </summary>
        public bool UsesDataSource { get; set; }

        public NSObject[] Items => _items.ToArray();

        public NSObject SelectedValue => _selectedIndex < 0 ? null : _items[_selectedIndex];

        public void Add(NSObject[] items)
        {
            _items.AddRange(items);
        }

        /// <summary>
        /// A listed item is selected and raises SelectionChanged with a notification whose Object
        /// is this combo box; other text is taken only while the box is editable.
        /// </summary>
        internal override void Pick(string value)
        {
            var index = _items.FindIndex(i => i.ToString() == value);
            if (index < 0)
            {
                base.Pick(value);
                return;
            }

            _selectedIndex = index;
            StringValue = value;
            SelectionChanged?.Invoke(new NSNotification(this), EventArgs.Empty);
        }
    }

    /// <summary>
    /// RunModal prints the message and the buttons and waits for one to be typed; the first
    /// button answers 1000, the next 1001 and so on, and the end of input answers the first.
    /// </summary>
    public class NSAlert : NSObject
    {
        private readonly List<string> _buttons = new List<string>();

        public string MessageText { get; set; }

        public NSAlertStyle AlertStyle { get; set; }

        public void AddButton(string title)
        {
            _buttons.Add(title);
        }

        /// <summary>
        /// AlertStyle plays no part here. If no button was added, only the end of input gives an
        /// answer, whereas Cocoa would show an OK button.
        /// </summary>
        public nint RunModal()
        {
            Console.WriteLine($"== Alert: {MessageText} ==");
            Console.WriteLine($"  {string.Join(" ", _buttons.Select(b => $"[{b}]"))}");
            while (true)
            {
                var line = Console.ReadLine();
                var index = line == null ? 0 : _buttons.IndexOf(line.Trim());
                if (index >= 0)
                {
                    return 1000 + index;
                }
            }
        }
    }
}
