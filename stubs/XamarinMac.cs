// Stand-in for Xamarin.Mac (namespaces Foundation, CoreGraphics, AppKit): macOS's Cocoa is not on this
// machine. It holds only the types and members the program calls. No window is drawn: the storyboard is
// read to create controllers and their outlet fields, alerts are written to the console, and
// NSApplication.Main shows the initial controller and keeps the process running.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using AppKit;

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

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        /// <summary>
        /// The selector is dropped here, while Xamarin.Mac's ExportAttribute keeps it in its
        /// Selector property.
        /// </summary>
        public ExportAttribute(string selector) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string selector) { }
    }

    public class NSObject : IDisposable
    {
        public NSObject() { }

        /// <summary>
        /// The handle is ignored here, while in Xamarin.Mac this constructor wraps an existing
        /// native object.
        /// </summary>
        public NSObject(IntPtr handle) { }

        /// <summary>
        /// Dispose does nothing here, while Xamarin.Mac's releases the native object.
        /// </summary>
        public void Dispose() { }
    }

    public class NSNotification : NSObject { }

    public class NSBundle : NSObject { }

    public class NSUrl : NSObject
    {
        public NSUrl(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}

namespace CoreGraphics
{
    public struct CGRect
    {
        /// <summary>
        /// The arguments are discarded, so every CGRect here is empty, unlike CoreGraphics, which
        /// keeps the origin and size.
        /// </summary>
        public CGRect(double x, double y, double width, double height) { }
    }
}

namespace AppKit
{
    using CoreGraphics;
    using Foundation;

    public enum NSAlertStyle { Warning, Informational, Critical }

    public enum NSCellStateValue { Mixed = -1, Off = 0, On = 1 }

    public enum NSAlertButtonReturn { First = 1000, Second = 1001, Third = 1002 }

    public class NSView : NSObject
    {
        public NSView() { }

        public NSView(CGRect frame) { }
    }

    public class NSControl : NSView
    {
        public NSControl() { }

        public NSControl(CGRect frame) : base(frame) { }

        public string StringValue { get; set; } = "";
    }

    public class NSTextField : NSControl
    {
        public NSTextField() { }

        public NSTextField(CGRect frame) : base(frame) { }
    }

    public class NSSecureTextField : NSTextField { }

    public class NSButton : NSControl
    {
        public NSCellStateValue State { get; set; }
    }

    public class NSWindow : NSObject { }

    public class NSAlert : NSObject
    {
        private readonly List<NSButton> buttons = new List<NSButton>();

        public NSAlertStyle AlertStyle { get; set; }
        public string MessageText { get; set; }
        public string InformativeText { get; set; }
        public bool ShowsSuppressionButton { get; set; }
        public NSButton SuppressionButton { get; } = new NSButton();
        public NSView AccessoryView { get; set; }

        public NSButton AddButton(string title)
        {
            var button = new NSButton { StringValue = title };
            buttons.Add(button);
            return button;
        }

        /// <summary>
        /// Does nothing here, while AppKit lays out the alert's window.
        /// </summary>
        public void Layout() { }

        /// <summary>Nobody can press a button here: the alert is written out and the first button answers.</summary>
        public int RunModal()
        {
            Console.WriteLine("[NSAlert " + AlertStyle + "] " + MessageText + ": " + InformativeText);
            return (int)NSAlertButtonReturn.First;
        }
    }

    public class NSOpenPanel : NSObject
    {
        private string chosenFile;

        /// <summary>
        /// The same panel is returned on every read, so a file chosen once stays chosen, while in
        /// Xamarin.Mac each read gives a new panel.
        /// </summary>
        public static NSOpenPanel OpenPanel { get; } = new NSOpenPanel();

        public bool CanChooseFiles { get; set; }
        public bool CanChooseDirectories { get; set; }
        public string[] AllowedFileTypes { get; set; }
        public NSUrl[] Urls { get; private set; } = new NSUrl[0];

        /// <summary>What a user would pick in the panel; nothing but a caller's own call picks a file.</summary>
        public void ChooseFile(string path)
        {
            chosenFile = path;
        }

        public int RunModal()
        {
            if (chosenFile == null)
            {
                return 0;
            }
            Urls = new[] { new NSUrl(chosenFile) };
            return 1;
        }
    }

    public class NSViewController : NSObject
    {
        public NSViewController() { }

        public NSViewController(IntPtr handle) : base(handle) { }

        public NSStoryboard Storyboard { get; internal set; }

        public virtual void ViewWillAppear() { }

        public virtual void ViewDidAppear() { }

        public void PresentViewControllerAsSheet(NSViewController viewController)
        {
            // No sheet is shown here: only the two appear callbacks run, and at once.
            viewController.Appear();
        }

        internal void Appear()
        {
            ViewWillAppear();
            ViewDidAppear();
        }
    }

    /// <summary>Reads the program's Xcode storyboard (name.storyboard beside the program).</summary>
    public class NSStoryboard : NSObject
    {
        private readonly XDocument document;

        private NSStoryboard(XDocument document)
        {
            this.document = document;
        }

        public static NSStoryboard FromName(string name, NSBundle storyboardBundleOrNil)
        {
            return new NSStoryboard(XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".storyboard")));
        }

        public NSObject InstantiateInitialController()
        {
            return Instantiate(ElementById((string)document.Root.Attribute("initialViewController")));
        }

        public NSObject InstantiateControllerWithIdentifier(string identifier)
        {
            return Instantiate(document.Descendants().First(e => (string)e.Attribute("storyboardIdentifier") == identifier));
        }

        public NSObject InstantiateController(string identifier)
        {
            return InstantiateControllerWithIdentifier(identifier);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        private XElement ElementById(string id)
        {
            return document.Descendants().First(e => (string)e.Attribute("id") == id);
        }

        private NSObject Instantiate(XElement scene)
        {
            // A window controller shows its content view controller.
            var content = scene.Descendants("segue").FirstOrDefault(s => (string)s.Attribute("relationship") == "window.shadowedContentViewController");
            if (content != null)
            {
                return Instantiate(ElementById((string)content.Attribute("destination")));
            }

            string className = (string)scene.Attribute("customClass");
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
                .First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == className);
            var controller = (NSViewController)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null);
            controller.Storyboard = this;

            foreach (var outlet in scene.Element("connections")?.Elements("outlet") ?? Enumerable.Empty<XElement>())
            {
                var property = type.GetProperty((string)outlet.Attribute("property"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var view = ElementById((string)outlet.Attribute("destination"));
                // Every outlet gets a text field or a secure text field, whatever view the
                // storyboard declares, while a real storyboard creates the declared view.
                var field = view.Name.LocalName == "secureTextField" ? new NSSecureTextField() : new NSTextField();
                field.StringValue = (string)view.Descendants().FirstOrDefault(e => e.Attribute("title") != null)?.Attribute("title") ?? "";
                property.SetValue(controller, field);
            }
            return controller;
        }
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }

        public virtual void WillTerminate(NSNotification notification) { }
    }

    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; private set; }

        public NSApplicationDelegate Delegate { get; set; }

        /// <summary>
        /// Always null here, while AppKit returns the window that has keyboard focus.
        /// </summary>
        public NSWindow KeyWindow { get; }

        public static void Init()
        {
            SharedApplication = new NSApplication();
        }

        /// <summary>Shows the main storyboard's first controller, starts the delegate and runs until the process is ended.</summary>
        public static void Main(string[] args)
        {
            var ended = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                SharedApplication.Delegate?.WillTerminate(new NSNotification());
                ended.Set();
            };
            var initial = NSStoryboard.FromName("Main", null).InstantiateInitialController() as NSViewController;
            SharedApplication.Delegate?.DidFinishLaunching(new NSNotification());
            initial?.Appear();
            ended.WaitOne();
        }
    }
}
