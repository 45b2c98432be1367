// Stand-in for the Microsoft Advertising SDK for XNA: only the members Wombat calls. There is no
// ad network here: a visible ad is drawn as a blank placeholder banner in its DisplayRectangle and
// printed; an ad whose ad unit id is empty raises ErrorOccurred instead, as a refused request does.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Advertising
{
    public class AdErrorEventArgs : EventArgs
    {
    }
}

namespace Microsoft.Advertising.Mobile.Xna
{
    public sealed class AdComponent
    {
        readonly string applicationId;
        readonly List<DrawableAd> ads = new List<DrawableAd>();
        SpriteBatch batch;
        Texture2D blank;

        AdComponent(string applicationId)
        {
            this.applicationId = applicationId;
        }

        public static AdComponent Current { get; private set; }
        public static bool Initialized { get { return Current != null; } }

        public static void Initialize(string applicationId)
        {
            Current = new AdComponent(applicationId);
        }

        public DrawableAd CreateAd(string adUnitId, Rectangle displayRectangle, bool autoRefresh)
        {
            var ad = new DrawableAd(adUnitId) { DisplayRectangle = displayRectangle };
            ads.Add(ad);
            return ad;
        }

        /// <summary>Answers each ad that asked for a banner since the last frame.</summary>
        public void Update(TimeSpan elapsed)
        {
            foreach (var ad in ads.ToArray())
            {
                ad.Answer(applicationId);
            }
        }

        public void Draw()
        {
            if (batch == null)
            {
                GraphicsDevice device = SharedGraphicsDeviceManager.Current.GraphicsDevice;
                batch = new SpriteBatch(device);
                blank = new Texture2D(device, 1, 1);
                blank.SetData(new[] { Color.LightGray });
            }
            batch.Begin();
            foreach (var ad in ads)
            {
                if (ad.Visible)
                    batch.Draw(blank, ad.DisplayRectangle, Color.White);
            }
            batch.End();
        }
    }

    public sealed class DrawableAd
    {
        readonly string adUnitId;
        bool requested = true;

        internal DrawableAd(string adUnitId)
        {
            this.adUnitId = adUnitId;
        }

        public bool Visible { get; set; }
        public Rectangle DisplayRectangle { get; set; }

        public event EventHandler<AdErrorEventArgs> ErrorOccurred;

        public void Refresh()
        {
            requested = true;
        }

        internal void Answer(string applicationId)
        {
            if (!requested)
                return;
            requested = false;
            if (string.IsNullOrEmpty(adUnitId))
            {
                Console.WriteLine("pubcenter: no ad unit id, ad request refused");
                ErrorOccurred?.Invoke(this, new AdErrorEventArgs());
            }
            else
            {
                Console.WriteLine("pubcenter: placeholder banner of application " + applicationId + ", ad unit " + adUnitId + " at " + DisplayRectangle);
            }
        }
    }
}
