// Stand-in for Xamarin.Mac's Foundation namespace, which only macOS has: the types and members
// that the menu-bar launcher calls, each holding its state. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        /// <summary>
        /// The selector is dropped, and nothing is exported to an Objective-C runtime as
        /// Xamarin.Mac does.
        /// </summary>
        public ExportAttribute(string selector)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute
    {
    }

    public class NSObject : IDisposable
    {
        public virtual void AwakeFromNib()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public class NSCoder : NSObject
    {
    }

    public class NSString : NSObject
    {
        private readonly string _value;

        public NSString(string value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public class NSNotification : NSObject
    {
        public NSNotification(NSObject obj)
        {
            Object = obj;
        }

        public NSObject Object { get; }
    }

    public class NSDictionary : NSObject
    {
        private readonly Dictionary<string, NSObject> _values = new Dictionary<string, NSObject>();

        public NSObject this[string key]
        {
            get => _values.TryGetValue(key, out var value) ? value : null;
            set => _values[key] = value;
        }
    }

    /// <summary>
    /// The bundle is the program's folder; InfoDictionary holds Info.plist's string keys.
    /// </summary>
    public class NSBundle : NSObject
    {
        private NSDictionary _infoDictionary;

        public static NSBundle MainBundle { get; } = new NSBundle();

        public NSDictionary InfoDictionary => _infoDictionary ??= ReadPlist(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Info.plist"));

        private static NSDictionary ReadPlist(string path)
        {
            var dictionary = new NSDictionary();
            string key = null;
            foreach (var element in XDocument.Load(path).Root.Element("dict").Elements())
            {
                if (element.Name == "key")
                {
                    key = element.Value;
                }
                else
                {
                    // Every value, whatever its plist type, becomes an NSString of the element's
                    // text, so a <true/> gives an empty string where Cocoa gives an NSNumber.
                    dictionary[key] = new NSString(element.Value);
                }
            }

            return dictionary;
        }
    }

    public class NSAttributedString : NSObject
    {
        /// <summary>
        /// The attributes are dropped; only the text is kept.
        /// </summary>
        public NSAttributedString(string value, AppKit.NSStringAttributes attributes)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class NSUserNotification : NSObject
    {
        public static string NSUserNotificationDefaultSoundName => "DefaultSoundName";

        public string Title { get; set; }

        public string InformativeText { get; set; }

        public string SoundName { get; set; }

        public bool HasActionButton { get; set; }

        public bool HasReplyButton { get; set; }
    }

    /// <summary>
    /// Delivered notifications are printed on the console.
    /// </summary>
    public class NSUserNotificationCenter : NSObject
    {
        public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();

        public void DeliverNotification(NSUserNotification notification)
        {
            Console.WriteLine($"Notification: {notification.Title}: {notification.InformativeText}");
        }
    }
}
