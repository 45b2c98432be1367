using System;
using System.IO;
using System.Threading;

namespace Wombat.SOMAWP7
{
    /// <summary>
    /// One ad space of the Smaato ad server and the state of its requests: asks for an ad, fetches
    /// its image, fires its beacon, and asks again every RefreshSeconds until stopped. DataAccess
    /// fills the error messages and the reply.
    /// </summary>
    public class SomaAd
    {
        const int RefreshSeconds = 30;

        public int Pub;
        public int Adspace;
        public bool Debug;

        public string errorMessage1 = "";
        public string errorMessage2 = "";
        public string errorMessage3 = "";
        public string returnContentType;
        public Stream returnStream;

        public string ImageUrl;
        public string ClickUrl;
        public string BeaconUrl;
        public byte[] AdImage;

        readonly DataAccess dataAccess = new DataAccess();
        readonly Action<string, string> failed;
        volatile bool running;
        bool fetchingImage;
        Timer refreshTimer;

        /// <summary>
        /// failed gets the error code and description of a request that brought no ad.
        /// </summary>
        internal SomaAd(Action<string, string> failed)
        {
            this.failed = failed;
            dataAccess.NewFileAvailable += FileAvailable;
        }

        internal void Start()
        {
            running = true;
            refreshTimer = new Timer(_ => RequestAd(), null, 0, RefreshSeconds * 1000);
        }

        internal void Stop()
        {
            running = false;
            if (refreshTimer != null)
                refreshTimer.Dispose();
        }

        void RequestAd()
        {
            if (!running)
                return;
            fetchingImage = false;
            dataAccess.GetFile(Globals.HttpUrl + "?pub=" + Pub + "&adspace=" + Adspace
                + "&client=" + Uri.EscapeDataString(Globals.client) + "&version=" + Globals.version
                + "&ownid=" + Uri.EscapeDataString(Globals.mySettings.ownId), this);
            // A request that could not be sent raises no NewFileAvailable.
            if (errorMessage1 != "")
                Fail(errorMessage1, errorMessage3);
        }

        /// <summary>
        /// Runs on the network thread, the only place where returnStream can be read.
        /// </summary>
        void FileAvailable()
        {
            if (!running)
                return;
            if (errorMessage1 != "")
            {
                Fail(errorMessage1, errorMessage3);
            }
            else if (fetchingImage)
            {
                MemoryStream image = new MemoryStream();
                returnStream.CopyTo(image);
                AdImage = image.ToArray();
                dataAccess.GetBeacon(BeaconUrl, this);
            }
            else
            {
                ReadReply();
            }
        }

        /// <summary>
        /// The reply is one key:value pair a line: image, url (the click address), beacon, or
        /// errorcode and error.
        /// </summary>
        void ReadReply()
        {
            string errorCode = null;
            string error = null;
            ImageUrl = ClickUrl = BeaconUrl = null;
            StreamReader reader = new StreamReader(returnStream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                    continue;
                string value = line.Substring(colon + 1);
                switch (line.Substring(0, colon))
                {
                    case "image": ImageUrl = value; break;
                    case "url": ClickUrl = value; break;
                    case "beacon": BeaconUrl = value; break;
                    case "errorcode": errorCode = value; break;
                    case "error": error = value; break;
                }
            }

            if (error != null || errorCode != null)
            {
                Fail(errorCode, error);
            }
            else if (ImageUrl == null)
            {
                Fail("NoAd", "The reply names no ad image");
            }
            else
            {
                fetchingImage = true;
                dataAccess.GetFile(ImageUrl, this);
                if (errorMessage1 != "")
                    Fail(errorMessage1, errorMessage3);
            }
        }

        void Fail(string errorCode, string errorDescription)
        {
            ErrorLog.PutError("Ad request failed", errorCode, errorDescription, "", this);
            failed(errorCode, errorDescription);
        }
    }
}
