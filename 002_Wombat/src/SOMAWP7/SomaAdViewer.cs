using System;
using System.Windows;

namespace Wombat.SOMAWP7
{
    public delegate void AdErrorEventHandler(object sender, string ErrorCode, string ErrorDescription);

    /// <summary>
    /// The page element that shows the ads of one Smaato ad space, fetched through a SomaAd.
    /// </summary>
    public class SomaAdViewer : FrameworkElement, IDisposable
    {
        readonly SomaAd somaAd;
        bool globalsInitialized;

        /// <summary>
        /// Raised on the network thread when a request brings no ad.
        /// </summary>
        public event AdErrorEventHandler AdError;

        public SomaAdViewer()
        {
            somaAd = new SomaAd((code, description) =>
            {
                if (AdError != null)
                    AdError(this, code, description);
            });
        }

        public int Pub
        {
            get { return somaAd.Pub; }
            set { somaAd.Pub = value; }
        }

        public int Adspace
        {
            get { return somaAd.Adspace; }
            set { somaAd.Adspace = value; }
        }

        public void StartAds()
        {
            if (!globalsInitialized)
            {
                Globals.InitializeGlobals(somaAd);
                globalsInitialized = true;
            }
            somaAd.Start();
        }

        public void StopAds()
        {
            somaAd.Stop();
        }

        public void Dispose()
        {
            StopAds();
            if (globalsInitialized)
                Globals.Dispose();
        }
    }
}
