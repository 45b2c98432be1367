/*
 * Runs an ad client for a phone game. DoInitialize stores the keys and mode, then starts a
 * background thread. That thread waits 1.5 s, builds the device identity and opens a session over
 * HTTP. Ad requests made before the session reply are queued under adRequestLock. SessionResponse
 * replays them once it stores the id, or fails them with an error AdData. Each ad request is a
 * query-string GET; its line-based reply fills an AdData, and a standard banner then needs a
 * second request that downloads its image into a Texture2D. WombatGameComponent drives the
 * advertising library and draws the ads made by the factory methods in one SpriteBatch pass.
 */
#region Using Statements
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Windows;
using Microsoft.Phone.Controls;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using Microsoft.Xna.Framework.Graphics;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;
using Microsoft.Advertising.Mobile.Xna;
using System.Collections;
#endregion

namespace Wombat
{
    /// <summary>
    /// Forwards update and draw to the advertising library once it is initialized, then updates and
    /// draws each registered ad; Draw uses adBatch, which exists only after Initialize has run.
    /// </summary>
    public sealed class WombatGameComponent : DrawableGameComponent
    {
        /// <summary>
        /// Ads registered through Add, kept in creation order; they are updated and drawn in that
        /// order.
        /// </summary>
        private List<DrawableWombatAd> DrawableAds;
        internal WombatGameComponent()
            : base(null)
        {
            DrawableAds = new List<DrawableWombatAd>();
        }

        private SpriteBatch adBatch;

        /// <summary>
        /// Guards Initialize so a repeated call does not create a second SpriteBatch.
        /// </summary>
        private bool didInit = false;

        public override void Initialize()
        {
            if (!didInit)
            {
                didInit = true;
                // The device comes from SharedGraphicsDeviceManager, the device the page shares
                // between the UI framework and XNA, because the component was built without a Game
                // of its own.
                adBatch = new SpriteBatch(Microsoft.Xna.Framework.SharedGraphicsDeviceManager.Current.GraphicsDevice);
            }
        }

        public override void Update(GameTime gameTime)
        {
            // In advertising mode AdComponent is initialized on the UI thread only after the
            // session reply arrives or fails, so until then this update is skipped.
            if (AdComponent.Initialized)
            {
                AdComponent.Current.Update(gameTime.ElapsedGameTime);
            }

            base.Update(gameTime);

            // Mouse state is read once per frame and passed to every ad, so all ads in a frame see
            // the same input snapshot.
            MouseState mouseState = Mouse.GetState();

            foreach (var obj in DrawableAds)
            {
                obj.Update(gameTime, mouseState);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (AdComponent.Initialized)
            {
                AdComponent.Current.Draw();
            }

            base.Draw(gameTime);

            // All ads share one Begin/End pair, drawn after the advertising library's own draw, so
            // they appear above it.
            adBatch.Begin();
            foreach (var obj in DrawableAds)
            {
                obj.Draw(gameTime, adBatch);
            }
            adBatch.End();
        }

        internal void Add(DrawableWombatAd wombatAd)
        {
            DrawableAds.Add(wombatAd);
        }
    }

    /// <summary>
    /// Ad slot shapes sent to the server as their integer value in the type parameter, so member
    /// order fixes the numbers on the wire: Unknown is 0 and SideBar300x600 is 16.
    /// </summary>
    public enum CustomType
    {
        Unknown = 0,
        Regular480x80,
        Incentivized480x80,
        TopLeftCorner200x200,
        TopRightCorner200x200,
        BottomLeftCorner200x200,
        BottomRightCorner200x200,
        Button250x80,
        Web728x90,
        Web500x130,
        Web300x250,
        Web292x60,
        Web250x250,
        Web250x125,
        Web160x600,
        AnimatedCorner200x200,
        SideBar300x600
    }

    public static class WombatLib
    {
        /// <summary>
        /// Set by DoInitialize and null before it, so CreateWombatAd and CreateCustomWombatAd must
        /// run after Initialize.
        /// </summary>
        internal static WombatGameComponent GameComponentObject;
        public static WombatGameComponent GameComponent
        {
            get
            {
                return GameComponentObject;
            }
        }

        /// <summary>
        /// Callback for prefetches: it holds the next Regular480x80 ad until RequestAd hands it
        /// out, and a newer reply replaces any unused one.
        /// </summary>
        internal static void StoreCachedAdData(AdData data)
        {
            lock (adRequestLock)
            {
                cachedAdData = data;
            }
        }

        /// <summary>
        /// Serves a request under adRequestLock in one of four ways. A cached banner is handed over
        /// at once and a new prefetch is started. With session -1 the caller gets an error AdData.
        /// While the session is pending (0) the request is queued for SessionResponse. Otherwise it
        /// goes to the server. The receiver may therefore run synchronously while the lock is held.
        /// </summary>
        internal static void RequestAd(Action<AdData> dataReceiver, CustomType type)
        {

            lock (adRequestLock)
            {
                // Only plain 480x80 banners use the cache; every other type goes straight to the
                // session checks.
                if ((cachedAdData != null) && (type == CustomType.Regular480x80))
                {
                    dataReceiver(cachedAdData);
                    cachedAdData = null;
                    // This recursion happens while adRequestLock is held; the lock is reentrant on
                    // the same thread, and StoreCachedAdData takes it again when the reply
                    // arrives later.
                    RequestAd(StoreCachedAdData, CustomType.Regular480x80);
                    return;
                }
                if (sessionId == INVALID_SESSION)
                {
                    dataReceiver(new AdData("Cannot connect to elberex"));
                }
                else if (sessionId == UNKNOWN_SESSION)
                {
                    // Queue the ad request and send it after the session response
                    adRequestQueue.Add(new AdRequestQueueObject(dataReceiver, type));
                }
                else
                {
                    DoRequestAd(dataReceiver, type);
                }
            }
        }

        /// <summary>
        /// Builds the ad request URL from the session id, the app key and the slot type, then
        /// starts an asynchronous GET that AdRequestResponse finishes. Any exception while building
        /// or starting the request is reported through dataReceiver at once, on the calling thread.
        /// </summary>
        private static void DoRequestAd(Action<AdData> dataReceiver, CustomType type)
        {
            try
            {
                // send ad request to server
                StringBuilder reqUrl = new StringBuilder(ADREQ_URL);
                reqUrl.Append("?");
                reqUrl.Append("session=");
                reqUrl.Append(HttpUtility.UrlEncode(
                    Convert.ToString(sessionId, CultureInfo.InvariantCulture)));
                reqUrl.Append("&appkey=");
                reqUrl.Append(HttpUtility.UrlEncode(
                    applicationKey));
                reqUrl.Append("&type=");
                // The enum's integer is sent; for example Web300x250 goes out as type=10.
                reqUrl.Append(Convert.ToString((int)type, CultureInfo.InvariantCulture));
                if (type == CustomType.Regular480x80)
                {
                    reqUrl.Append("&cap=");
                    // Only banner requests list the ad sources the client can show, joined with
                    // commas in list order.
                    reqUrl.Append(string.Join<Capability>(",", BANNER_AD_CAPABILITIES));
                }
                reqUrl.Append("&nonce=");
                // The random nonce gives each URL a distinct value, which stops the platform from
                // answering repeat requests from its HTTP cache. The UI and network threads both
                // send requests, so the shared Random is locked.
                lock (rand)
                    reqUrl.Append(rand.Next(1000000));

                // create request
                HttpWebRequest req = HttpWebRequest.Create(
                    reqUrl.ToString()) as HttpWebRequest;
                // The AdData carries both the callback and the request, because EndGetResponse in
                // the callback must be called on this same request object.
                var adData = new AdData(dataReceiver, req);

                // get response
                req.BeginGetResponse(AdRequestResponse, adData);
            }
            catch
            {
                dataReceiver(new AdData("Unable to reach ElbeRex server"));
            }
        }

        /// <summary>
        /// Parses the key:value lines of the ad reply, then finishes, falls back, or chains an
        /// image download. Each branch and both catches end in Finish, FinishAndFallback or a
        /// further image request, so the caller's receiver is not left waiting on a parse failure.
        /// </summary>
        private static void AdRequestResponse(IAsyncResult result)
        {
            AdData adData = result.AsyncState as AdData;

            try
            {
                using HttpWebResponse rsp = adData.WebRequest.EndGetResponse(result) as HttpWebResponse;
                using StreamReader rdr = new StreamReader(rsp.GetResponseStream());

                string error = null;
                string adResult = null;
                string line;
                while ((line = rdr.ReadLine()) != null)
                {
                    if (line.StartsWith("result:"))
                    {
                        adResult = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("error:"))
                    {
                        error = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("type:"))
                    {
                        // A non-numeric type value throws here, and the generic catch below turns
                        // that into a fallback; the reader and response are disposed on the way.
                        adData.Type = (AdType)int.Parse(line.Substring(line.IndexOf(":") + 1));
                    }
                    else if (line.StartsWith("url:"))
                    {
                        adData.ClickUrl = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("image:"))
                    {
                        adData.ImageUrl = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("appkey:"))
                    {
                        // This line and the next prefix fill the same static key, so whichever
                        // appears later in the reply wins.
                        InneractiveAppKey = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("inneractiveappkey:"))
                    {
                        InneractiveAppKey = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("somaadspaceid:"))
                    {
                        // These keys are static, so they are shared by all ads and overwritten by
                        // any later reply that carries them.
                        SomaAdSpaceId = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("somapublisherid:"))
                    {
                        SomaPublisherId = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("fallback:"))
                    {
                        adData.Fallback = Capability.ParseCapabilityString(line.Substring(line.IndexOf(":") + 1));
                    }
                }

                rdr.Close();
                rsp.Close();

                // An error line outranks everything else in the reply, even a type and image that
                // would otherwise make a banner.
                if (error != null)
                {
                    adData.FinishAndFallback(error);
                }
                else if (adResult == "inneractive")
                {
                    adData.Finish();
                }
                else if ((adData.Type == AdType.StandardWPBanner) && (adData.ImageUrl != null))
                {
                    //// start fetch for the image
                    HttpWebRequest fetchAdImage = HttpWebRequest.Create(adData.ImageUrl) as HttpWebRequest;
                    adData.WebRequest = fetchAdImage;
                    fetchAdImage.BeginGetResponse(AdImageResponse, adData);
                }
                else if ((adData.Type == AdType.FallbackToStandardWPBanner) && (adData.ImageUrl != null))
                {
                    // The image URL is kept without downloading; FillFallbackAdData fetches it
                    // later from adData.ImageUrl.
                    adData.Finish();
                }
                else if (adData.Type == AdType.AdsHidden)
                {
                    adData.Finish();
                }
                else
                {
                    adData.FinishAndFallback("Reporting no ad!");
                }
            }
            catch (WebException)
            {
                adData.FinishAndFallback("WebException while requesting ad, check internet connection");
            }
            catch (Exception)
            {
                adData.FinishAndFallback("Exception while requesting ad");
            }
        }

        /// <summary>
        /// Turns an AdData that has an image URL into a standard banner with a new image request
        /// and a new receiver, then reuses AdImageResponse so completion runs the same way as for a
        /// directly served banner. Nothing here catches exceptions, so one thrown by Create, for
        /// example on a null ImageUrl, reaches the caller.
        /// </summary>
        internal static void FillFallbackAdData(AdData adData, Action<AdData> dataReceiver)
        {
            HttpWebRequest fetchAdImage = HttpWebRequest.Create(adData.ImageUrl) as HttpWebRequest;
            adData.WebRequest = fetchAdImage;
            adData.Type = AdType.StandardWPBanner;
            adData.Requestor = dataReceiver;
            fetchAdImage.BeginGetResponse(AdImageResponse, adData);
        }

        /// <summary>
        /// Finishes the image step: it copies the whole body into memory, closes the network
        /// objects, then decodes the copy into a Texture2D on the shared graphics device.
        /// </summary>
        private static void AdImageResponse(IAsyncResult result)
        {
            AdData adData = result.AsyncState as AdData;

            try
            {
                using HttpWebResponse rsp = adData.WebRequest.EndGetResponse(result) as HttpWebResponse;

                using Stream responseStream = rsp.GetResponseStream();
                Stream cacheStream = createCacheStream(rsp.GetResponseStream());
                responseStream.Close();
                rsp.Close();

                adData.Image = Texture2D.FromStream(
                    Microsoft.Xna.Framework.SharedGraphicsDeviceManager.Current.GraphicsDevice,
                    cacheStream);

                adData.Finish();
            }
            catch (Exception)
            {
                adData.FinishAndFallback("Exception while requesting ad image");
            }
        }

        /// <summary>
        /// Copies the stream in chunks of at most 1500 bytes until Read returns 0, then rewinds the
        /// copy so the decoder starts at offset 0. For example, a 4000-byte body read in full
        /// chunks takes 1500, 1500 and 1000.
        /// </summary>
        private static Stream createCacheStream(Stream stream)
        {
            Stream cacheStream = new MemoryStream();
            byte[] buffer = new byte[1500];
            int read = 0;
            while ((read = stream.Read(buffer, 0, 1500)) != 0)
            {
                cacheStream.Write(buffer, 0, read);
            }
            cacheStream.Seek(0, SeekOrigin.Begin);
            return cacheStream;
        }

        private static string GetOSVersionString()
        {
            Version v = Environment.OSVersion.Version;
            return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
        }

        private static void SetupState()
        {
            stateData = new WombatState();
        }

        /// <summary>
        /// Entry point of the thread started by DoInitialize. The 1500 ms pause comes first, and
        /// SetupState must run before SendSessionStart because the URL reads stateData.
        /// </summary>
        private static void InitWombatThread()
        {
            Thread.Sleep(STARTUP_DELAY_MS);
            SetupState();
            SendSessionStart();
        }

        /// <summary>
        /// Sends the session-start GET. It carries the user id, app key, platform number, OS and
        /// app versions, library version and UI culture name, and SessionResponse receives the
        /// request object as its state.
        /// </summary>
        private static void SendSessionStart()
        {
            try
            {
                StringBuilder reqUrl = new StringBuilder(SESSION_URL);
                reqUrl.Append("?");
                reqUrl.Append("user=");
                reqUrl.Append(HttpUtility.UrlEncode(
                    stateData.UserId));
                reqUrl.Append("&appkey=");
                reqUrl.Append(HttpUtility.UrlEncode(
                    applicationKey));
                reqUrl.Append("&platform=");
                reqUrl.Append(HttpUtility.UrlEncode(
                    ((int)stateData.Platform).ToString()));
                reqUrl.Append("&version=");
                reqUrl.Append(HttpUtility.UrlEncode(
                    GetOSVersionString()));
                reqUrl.Append("&appversion=");
                reqUrl.Append(HttpUtility.UrlEncode(
                    appVersion));
                reqUrl.Append("&wombatversion=");
                reqUrl.Append(HttpUtility.UrlEncode(
                    WOMBAT_VERSION));
                reqUrl.Append("&country=");
                reqUrl.Append(HttpUtility.UrlEncode(
                    CultureInfo.CurrentUICulture.Name));
                reqUrl.Append("&nonce=");
                reqUrl.Append(rand.Next(1000000));
                sessionReq = HttpWebRequest.Create(
                    reqUrl.ToString()) as HttpWebRequest;
                sessionReq.BeginGetResponse(SessionResponse, sessionReq);
            }
            catch (Exception)
            {
                // If the request cannot even be started, the session is marked invalid and each
                // queued ad request is failed. The queue is swapped out under the lock and its
                // callbacks run after the lock is released.
                sessionError = GENERAL_SESSION_ERROR;
                if (mode == ElbeRexMode.Advertising)
                {
                    List<AdRequestQueueObject> requestQueue = null;
                    lock (adRequestLock)
                    {
                        sessionId = INVALID_SESSION;
                        requestQueue = adRequestQueue;
                        adRequestQueue = new List<AdRequestQueueObject>();
                    }
                    foreach (var adRequestData in requestQueue)
                    {
                        adRequestData.adDataAction(new AdData("Cannot connect to elberex"));
                    }
                }
            }
        }

        /// <summary>
        /// Reads the session reply. In advertising mode it then initializes the advertising library
        /// on the UI thread, publishes the session id and replays the queued requests, or starts a
        /// banner prefetch when none were queued. The catch follows the same steps but marks the
        /// session invalid and fails the queue.
        /// </summary>
        private static void SessionResponse(IAsyncResult result)
        {
            try
            {
                HttpWebRequest req = result.AsyncState as HttpWebRequest;
                using HttpWebResponse rsp = req.EndGetResponse(result) as HttpWebResponse;
                using StreamReader rdr = new StreamReader(rsp.GetResponseStream());
                // Stays -1 when the reply has no session line, and -1 equals INVALID_SESSION. Such
                // a reply therefore makes every later RequestAd answer with an error, with no
                // network call.
                long session = -1L;
                string line = "";

                while ((line = rdr.ReadLine()) != null)
                {
                    if (line.StartsWith("session:"))
                    {
                        session = long.Parse(line.Substring(line.IndexOf(":") + 1));
                    }
                    else if (line.StartsWith("error:"))
                    {
                        sessionError = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("pubcenterappid:"))
                    {
                        pubCenterAppId = line.Substring(line.IndexOf(":") + 1);
                    }
                    else if (line.StartsWith("pubcenteradunitid:"))
                    {
                        pubCenterAdUnitId = line.Substring(line.IndexOf(":") + 1);
                    }
                }

                rdr.Close();
                rsp.Close();

                if (mode == ElbeRexMode.Advertising)
                {
                    // This thread blocks until the dispatcher has run the lambda, so AdComponent
                    // is initialized before any queued ad is requested. pubCenterAppId holds the
                    // DoInitialize value unless a pubcenterappid line above replaced it.
                    EventWaitHandle wait = new AutoResetEvent(false);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (!AdComponent.Initialized)
                            AdComponent.Initialize(pubCenterAppId);
                        wait.Set();
                    });
                    wait.WaitOne();

                    // Setting sessionId and swapping the queue in one locked step means a
                    // concurrent RequestAd either lands in the old queue, which is replayed below,
                    // or sees the new id and sends directly.
                    List<AdRequestQueueObject> requestQueue = null;
                    lock (adRequestLock)
                    {
                        sessionId = session;
                        requestQueue = adRequestQueue;
                        adRequestQueue = new List<AdRequestQueueObject>();
                    }
                    bool didRequest = false;
                    foreach (var adRequestData in requestQueue)
                    {
                        // Replayed requests go straight to DoRequestAd, so they skip the cache
                        // check in RequestAd.
                        DoRequestAd(adRequestData.adDataAction, adRequestData.customType);
                        didRequest = true;
                    }
                    if (!didRequest)
                    {
                        // Starts the 480x80 prefetch that fills cachedAdData, but only when no
                        // request was waiting.
                        RequestAd(StoreCachedAdData, CustomType.Regular480x80);
                    }
                }
            }
            catch (Exception)
            {
                sessionError = GENERAL_SESSION_ERROR;
                if (mode == ElbeRexMode.Advertising)
                {
                    // The library is initialized on this path too, so AdComponent.Initialized
                    // becomes true whichever way the session ends.
                    EventWaitHandle wait = new AutoResetEvent(false);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (!AdComponent.Initialized)
                            AdComponent.Initialize(pubCenterAppId);
                        wait.Set();
                    });
                    wait.WaitOne();

                    List<AdRequestQueueObject> requestQueue = null;
                    lock (adRequestLock)
                    {
                        sessionId = INVALID_SESSION;
                        requestQueue = adRequestQueue;
                        adRequestQueue = new List<AdRequestQueueObject>();
                    }
                    foreach (var adRequestData in requestQueue)
                    {
                        adRequestData.adDataAction(new AdData("Cannot connect to elberex"));
                    }
                }
            }
        }
    
        /// <summary>
        /// The calling assembly's version becomes the app version, so this must be called directly
        /// from the app's own assembly; the mode defaults to Advertising.
        /// </summary>
        public static void Initialize(PhoneApplicationPage page, string applicationKey, string pubcenterApplicationId, string pubCenterAdUnitId)
        {
            AssemblyName assemblyName = new AssemblyName(Assembly.GetCallingAssembly().FullName);
            DoInitialize(page, applicationKey, pubcenterApplicationId, pubCenterAdUnitId, ElbeRexMode.Advertising, assemblyName.Version.ToString());
        }

        public static void Initialize(PhoneApplicationPage page, string applicationKey, string pubcenterApplicationId, string pubCenterAdUnitId, ElbeRexMode mode)
        {
            AssemblyName assemblyName = new AssemblyName(Assembly.GetCallingAssembly().FullName);
            DoInitialize(page, applicationKey, pubcenterApplicationId, pubCenterAdUnitId, mode, assemblyName.Version.ToString());
        }

        /// <summary>
        /// Stores the configuration, starts the session thread, then creates the game component. On
        /// the emulator the two ad ids are replaced with fixed test values. pubCenterAppId is
        /// stored after the thread starts, and the thread reads it only after its 1500 ms pause and
        /// a network round trip.
        /// </summary>
        private static void DoInitialize(PhoneApplicationPage page, string applicationKey, string pubcenterApplicationId, string pubCenterAdUnitId, ElbeRexMode mode, string appVersion)
        {
            WombatLib.applicationKey = applicationKey;
            WombatLib.mode = mode;
            WombatLib.appVersion = appVersion;

            ApplicationPage = page;

            Thread t = new Thread(InitWombatThread);
            t.Start();

            GameComponentObject = new WombatGameComponent();
            if (Microsoft.Devices.Environment.DeviceType == Microsoft.Devices.DeviceType.Emulator)
            {
                pubcenterApplicationId = "test_client";
                pubCenterAdUnitId = "Image480_80";
            }

            pubCenterAppId = pubcenterApplicationId;
            WombatLib.pubCenterAdUnitId = pubCenterAdUnitId;
        }

        /// <summary>
        /// Same as the two-argument overload with auto refresh turned on.
        /// </summary>
        public static DrawableWombatAd CreateWombatAd(Rectangle rect)
        {
            return CreateWombatAd(rect, true);
        }

        /// <summary>
        /// Registers the ad with GameComponentObject, so it is updated and drawn every frame from
        /// now on.
        /// </summary>
        public static DrawableWombatAd CreateWombatAd(Rectangle rect, bool autoRefresh)
        {
            DrawableWombatAd ad = new DrawableWombatAd(rect, autoRefresh);
            GameComponentObject.Add(ad);
            return ad;
        }

        public static DrawableWombatAd CreateCustomWombatAd(CustomType type, Vector2 position)
        {
            DrawableWombatAd ad = new DrawableWombatAd(type, position);
            GameComponentObject.Add(ad);
            return ad;
        }

        /// <summary>
        /// sessionId starts at the default 0, meaning pending, until a session reply or failure
        /// sets it; -1 marks failure.
        /// </summary>
        private const int UNKNOWN_SESSION = 0;
        private const int INVALID_SESSION = -1;
        private const int STARTUP_DELAY_MS = 1500;

        internal static PhoneApplicationPage ApplicationPage;
        internal static string InneractiveAppKey;
        internal static string SomaPublisherId;
        internal static string SomaAdSpaceId;
        private static WombatState stateData;
        private static string pubCenterAppId;
        internal static string pubCenterAdUnitId;
        private static readonly string GENERAL_SESSION_ERROR = "Error Reporting Session";
        private static readonly string WOMBAT_VERSION = "2.5";
        private static ElbeRexMode mode;
        private static string applicationKey;
        private static string appVersion;
        private static Random rand = new Random();
        /// <summary>
        /// The list order is the order of the values in the cap parameter.
        /// </summary>
        private static readonly List<Capability> BANNER_AD_CAPABILITIES = new List<Capability>()
        {
            Capability.Wombat,
            Capability.Pubcenter,
            Capability.Inneractive,
            Capability.Smaato
        };
        // ELBEREX_SESSION_URL and ELBEREX_ADREQUEST_URL point these at another server.
        private static readonly string SESSION_URL = Environment.GetEnvironmentVariable("ELBEREX_SESSION_URL") ?? "https://data.elberex.example/session";
        private static readonly string ADREQ_URL = Environment.GetEnvironmentVariable("ELBEREX_ADREQUEST_URL") ?? "https://data.elberex.example/adrequest";
        private static HttpWebRequest sessionReq;
        private static string sessionError;
        private static long sessionId;
        /// <summary>
        /// Guards sessionId, adRequestQueue and cachedAdData, which the UI thread and the network
        /// callback threads both touch.
        /// </summary>
        private static object adRequestLock = new object();
        private static List<AdRequestQueueObject> adRequestQueue = new List<AdRequestQueueObject>();
        /// <summary>
        /// Holds at most one prefetched 480x80 banner; RequestAd sets it to null when it hands the
        /// banner out.
        /// </summary>
        private static AdData cachedAdData = null;

        /// <summary>
        /// A deferred request that keeps the callback and slot type until the session id is known.
        /// </summary>
        internal class AdRequestQueueObject
        {
            public Action<AdData> adDataAction;
            public CustomType customType;

            public AdRequestQueueObject(Action<AdData> adDataAction, CustomType customType)
            {
                this.adDataAction = adDataAction;
                this.customType = customType;
            }
        }
    }
}
