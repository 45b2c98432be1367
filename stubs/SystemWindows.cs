// Stand-in for Silverlight's System.Windows, System.Windows.Controls, System.Windows.Navigation and
// System.Windows.Threading on the phone: only the members this project calls. Nothing is drawn
// here; the elements only keep their values (see UIElementRenderer).
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace System.Windows.Threading
{
    /// <summary>The one queue of the UI thread; the phone stand-in runs it each frame.</summary>
    public class Dispatcher
    {
        internal static readonly Dispatcher Main = new Dispatcher();
        readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

        public void BeginInvoke(Action action)
        {
            queue.Enqueue(action);
        }

        /// <summary>Runs what waits now; what those actions post waits for the next frame.</summary>
        internal void RunQueued()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out Action action); n--)
            {
                action();
            }
        }
    }
}

namespace System.Windows
{
    using System.Windows.Threading;

    public class DependencyProperty
    {
        internal readonly string Name;
        internal DependencyProperty(string name) { Name = name; }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher { get { return Dispatcher.Main; } }

        public void SetValue(DependencyProperty property, object value)
        {
            values[property] = value;
        }

        /// <summary>
        /// An unset property gives null here; Silverlight gives the property's default value
        /// instead, such as a zero Thickness for Margin.
        /// </summary>
        public object GetValue(DependencyProperty property)
        {
            object value;
            values.TryGetValue(property, out value);
            return value;
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed,
    }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public override string ToString()
        {
            return Left + "," + Top + "," + Right + "," + Bottom;
        }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty MarginProperty = new DependencyProperty("Margin");

        /// <summary>
        /// Width and Height start at 0 here; Silverlight starts them at NaN (sized by layout).
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public double ActualWidth { get; internal set; }
        public double ActualHeight { get; internal set; }

        public event EventHandler LayoutUpdated;

        internal void RaiseLayoutUpdated()
        {
            LayoutUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get { return Dispatcher.Main; } }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }

    /// <summary>What Silverlight renders into; ScaleFactor is the WP8 property that GamePage looks up.</summary>
    public class Content
    {
        /// <summary>
        /// Always 100 here; on a WP8 phone it is 100, 150 or 160, depending on the screen
        /// resolution.
        /// </summary>
        public int ScaleFactor { get { return 100; } }
    }

    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
        public Content Content { get; } = new Content();
    }

    public class Application
    {
        public static Application Current { get; private set; }

        public Application()
        {
            Current = this;
        }

        public List<object> ApplicationLifetimeObjects { get; } = new List<object>();
        public SilverlightHost Host { get; } = new SilverlightHost();
        public UIElement RootVisual { get; set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel,
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel,
    }

    /// <summary>Prints the message and reads the answer from standard input (an empty line is OK).</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        {
            Console.WriteLine("message box: " + caption + ": " + text + (button == MessageBoxButton.OKCancel ? " [Enter = OK, anything else = Cancel]" : ""));
            if (button == MessageBoxButton.OK)
                return MessageBoxResult.OK;
            string answer = Console.In.ReadLine();
            return answer == "" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}

namespace System.Windows.Controls
{
    public class UIElementCollection
    {
        readonly List<UIElement> items = new List<UIElement>();

        public void Add(UIElement element)
        {
            items.Add(element);
        }

        public bool Remove(UIElement element)
        {
            return items.Remove(element);
        }
    }

    public class Grid : FrameworkElement
    {
        public UIElementCollection Children { get; } = new UIElementCollection();
    }

    public class MediaElement : FrameworkElement
    {
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);
}
