// Stand-in for the phone's XNA-Silverlight interop (GameTimer, SharedGraphicsDeviceManager,
// UIElementRenderer, GraphicsDeviceExtensions) and for GamerServices' Guide keyboard: only the
// members this project calls. PhoneHost supplies the device and raises the timers each frame.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public class GameTimerEventArgs : EventArgs
    {
        public GameTimerEventArgs(TimeSpan totalTime, TimeSpan elapsedTime)
        {
            TotalTime = totalTime;
            ElapsedTime = elapsedTime;
        }

        public TimeSpan TotalTime { get; private set; }
        public TimeSpan ElapsedTime { get; private set; }
    }

    /// <summary>Raised by PhoneHost once a frame while started.</summary>
    public class GameTimer
    {
        internal static readonly List<GameTimer> Started = new List<GameTimer>();

        public TimeSpan UpdateInterval { get; set; } = TimeSpan.FromTicks(333333);

        public event EventHandler<EventArgs> FrameAction;
        public event EventHandler<GameTimerEventArgs> Update;
        public event EventHandler<GameTimerEventArgs> Draw;

        public void Start()
        {
            if (!Started.Contains(this))
                Started.Add(this);
        }

        public void Stop()
        {
            Started.Remove(this);
        }

        internal void RaiseFrameActionAndUpdate(GameTimerEventArgs e)
        {
            FrameAction?.Invoke(this, EventArgs.Empty);
            Update?.Invoke(this, e);
        }

        internal void RaiseDraw(GameTimerEventArgs e)
        {
            Draw?.Invoke(this, e);
        }
    }

    /// <summary>Declared among the application's lifetime objects; its device is PhoneHost's window.</summary>
    public class SharedGraphicsDeviceManager : IGraphicsDeviceService
    {
        public static SharedGraphicsDeviceManager Current { get; private set; }

        public SharedGraphicsDeviceManager()
        {
            Current = this;
        }

        public GraphicsDevice GraphicsDevice { get; internal set; }

        public event EventHandler<EventArgs> DeviceCreated;
        public event EventHandler<EventArgs> DeviceDisposing;
        public event EventHandler<EventArgs> DeviceReset;
        public event EventHandler<EventArgs> DeviceResetting;
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public static class GraphicsDeviceExtensions
    {
        /// <summary>The window is always drawn by XNA here, so there is nothing to share.</summary>
        public static void SetSharingMode(this GraphicsDevice device, bool enabled)
        {
        }
    }

    /// <summary>Silverlight's renderer: a transparent texture of the page size; nothing is rendered into it.</summary>
    public class UIElementRenderer : IDisposable
    {
        public UIElementRenderer(UIElement element, int width, int height)
        {
            Texture = new Texture2D(SharedGraphicsDeviceManager.Current.GraphicsDevice, width, height);
        }

        public Texture2D Texture { get; private set; }

        public void Render()
        {
        }

        public void Dispose()
        {
            Texture.Dispose();
        }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>The on-screen keyboard: prints the title and description and reads one line from
    /// standard input; the end of input is a cancel (null).</summary>
    public static class Guide
    {
        static volatile bool isVisible;

        public static bool IsVisible { get { return isVisible; } }

        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            isVisible = true;
            Console.WriteLine("keyboard: " + title + " (" + description + "), now " + defaultText + ":");
            Task<string> read = Task.Factory.StartNew(_ => Console.In.ReadLine(), state);
            read.ContinueWith(t =>
            {
                isVisible = false;
                callback?.Invoke(t);
            });
            return read;
        }

        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return ((Task<string>)result).Result;
        }
    }
}
