// Stand-in for the phone's own types (Microsoft.Phone.Controls, .Shell, .Tasks, .Info and
// Microsoft.Devices): only the members this project calls. The phone shell is played by PhoneHost:
// it navigates the frame, turns the page and raises the application's lifetime events; the
// application bar and the tasks are printed to standard output instead of being shown.
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        None,
        Portrait,
        Landscape,
        PortraitUp,
        PortraitDown,
        LandscapeLeft,
        LandscapeRight,
    }

    public enum SupportedPageOrientation
    {
        Portrait,
        Landscape,
        PortraitOrLandscape,
    }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }

        public PageOrientation Orientation { get; private set; }
    }

    public class PhoneApplicationPage : FrameworkElement
    {
        IApplicationBar applicationBar;

        public UIElement Content { get; set; }
        /// <summary>
        /// Not enforced here: PhoneHost turns every page through all three orientations, where the
        /// phone turns a page only to the orientations it supports.
        /// </summary>
        public SupportedPageOrientation SupportedOrientations { get; set; }
        public PageOrientation Orientation { get; internal set; } = PageOrientation.Portrait;

        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        /// <summary>The shell draws the bar on the phone; here it is printed whenever it is set.</summary>
        public IApplicationBar ApplicationBar
        {
            get { return applicationBar; }
            set
            {
                applicationBar = value;
                Console.WriteLine("application bar: " + (value == null ? "none" : string.Join(", ", ApplicationBarEntries(value))));
            }
        }

        /// <summary>Buttons, then menu items: the order of the keys F1, F2, ...</summary>
        internal static string[] ApplicationBarEntries(IApplicationBar bar)
        {
            var entries = new System.Collections.Generic.List<string>();
            foreach (ApplicationBarMenuItem item in bar.Buttons)
                entries.Add("F" + (entries.Count + 1) + " " + item.Text);
            foreach (ApplicationBarMenuItem item in bar.MenuItems)
                entries.Add("F" + (entries.Count + 1) + " " + item.Text);
            return entries.ToArray();
        }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        internal void Turn(PageOrientation orientation)
        {
            Orientation = orientation;
            OrientationChanged?.Invoke(this, new OrientationChangedEventArgs(orientation));
        }
    }

    public class PhoneApplicationFrame : FrameworkElement
    {
        internal static PhoneApplicationFrame Current { get; private set; }

        public PhoneApplicationFrame()
        {
            Current = this;
        }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        /// <summary>
        /// Unlike the phone's frame, this stub never calls OnNavigatedFrom on a page it leaves and
        /// never raises NavigationFailed.
        /// </summary>
        internal void Navigate(PhoneApplicationPage page, Uri uri)
        {
            var args = new NavigationEventArgs(page, uri);
            page.OnNavigatedTo(args);
            Navigated?.Invoke(this, args);
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled,
    }

    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; private set; }

        public PhoneApplicationService()
        {
            Current = this;
        }

        /// <summary>
        /// Only stored in this stub; on the phone, Disabled keeps the screen from locking while the
        /// user is idle.
        /// </summary>
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching() { Launching?.Invoke(this, new LaunchingEventArgs()); }
        internal void RaiseActivated() { Activated?.Invoke(this, new ActivatedEventArgs()); }
        internal void RaiseDeactivated() { Deactivated?.Invoke(this, new DeactivatedEventArgs()); }
        internal void RaiseClosing() { Closing?.Invoke(this, new ClosingEventArgs()); }
    }

    public enum ApplicationBarMode
    {
        Default,
        Minimized,
    }

    public interface IApplicationBar
    {
        IList Buttons { get; }
        IList MenuItems { get; }
    }

    public class ApplicationBar : IApplicationBar
    {
        public IList Buttons { get; } = new ArrayList();
        public IList MenuItems { get; } = new ArrayList();
        public ApplicationBarMode Mode { get; set; }
        public double Opacity { get; set; }
        /// <summary>
        /// These start as false and 0 here, while the phone's bar starts visible, with its menu
        /// enabled and an opacity of 1.
        /// </summary>
        public bool IsVisible { get; set; }
        public bool IsMenuEnabled { get; set; }
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }

        public event EventHandler Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    /// <summary>A task leaves the app for another one: printed, then the app is deactivated and, as
    /// when the user comes back, activated again on the next frames.</summary>
    public abstract class ChooserLauncher
    {
        protected void Launch(string what)
        {
            Console.WriteLine("task: " + what);
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                PhoneApplicationService.Current?.RaiseDeactivated();
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => PhoneApplicationService.Current?.RaiseActivated());
            });
        }
    }

    public class WebBrowserTask : ChooserLauncher
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            Launch("web browser " + Uri);
        }
    }

    public class MarketplaceReviewTask : ChooserLauncher
    {
        public void Show()
        {
            Launch("marketplace review page of this app");
        }
    }

    public class EmailComposeTask : ChooserLauncher
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            Launch("e-mail to " + To + ", subject " + Subject + "\n" + Body);
        }
    }
}

namespace Microsoft.Phone.Info
{
    /// <summary>Answers with this machine's values.</summary>
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            switch (propertyName)
            {
                // The OS description here, where the phone gives its maker's name.
                case "DeviceManufacturer": return RuntimeInformation.OSDescription;
                case "DeviceName": return Environment.MachineName;
                case "DeviceFirmwareVersion": return Environment.OSVersion.Version.ToString();
                case "DeviceHardwareVersion": return RuntimeInformation.ProcessArchitecture.ToString();
                default: throw new ArgumentOutOfRangeException(nameof(propertyName));
            }
        }
    }

    /// <summary>No phone account here, so there is no ANID or other user value.</summary>
    public static class UserExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            return null;
        }
    }
}

namespace Microsoft.Devices
{
    public enum DeviceType
    {
        Device,
        Emulator,
    }

    public static class Environment
    {
        /// <summary>
        /// Fixed to Device in this stub; the phone's class gives Emulator when running in the
        /// emulator.
        /// </summary>
        public static DeviceType DeviceType { get { return DeviceType.Device; } }
    }
}
