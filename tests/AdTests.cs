using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using SolitaireCollection;
using Wombat;
using Xunit;

namespace Tests
{
    /// <summary>Wombat's banner in the game, against the stand-in ad servers.</summary>
    [Collection("app")]
    public class AdTests
    {
        readonly RunningApp running;

        public AdTests(RunningApp running)
        {
            this.running = running;
        }

        /// <summary>
        /// One set of flags covers both cases: the static sessionId of WombatLib and the instance
        /// field bannerAd of the page.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic;

        DrawableWombatAd Banner
        {
            // This is read again on every use, so it always follows the banner the current
            // GamePage holds.
            get { return (DrawableWombatAd)typeof(GamePage).GetField("bannerAd", Private).GetValue(GamePage.Current); }
        }

        static object SessionId
        {
            // The field is static, so the target is null. The tests treat 0 as no session, a
            // positive value as a started one, and -1 as a refused one.
            get { return typeof(WombatLib).GetField("sessionId", Private).GetValue(null); }
            set { typeof(WombatLib).GetField("sessionId", Private).SetValue(null, value); }
        }

        /// <summary>Asks Wombat for an ad and runs frames until it answers.</summary>
        AdData Request(CustomType type)
        {
            AdData answer = null;
            WombatLib.RequestAd(data => answer = data, type);
            Assert.True(running.RunUntil(() => answer != null, 150));
            return answer;
        }

        void StartKlondike()
        {
            running.Open("klondikeModel");
            var klondike = running.Screen<KlondikeModelUI>("klondikeModel");
            // A game restored from the settings may already be in progress. Only a fresh start
            // shows the new-game dialog that needs Start.
            if (!klondike.GameInProgress)
            {
                var dialog = (KlondikeNewGame)klondike.ActiveChild;
                running.TapButton(dialog, dialog.START_BUTTON);
            }
            Assert.True(running.RunUntil(() => klondike.ActiveChild == null && GamePage.Current.AdVisible));
        }

        [Fact]
        public void WombatStartsItsSessionAtStartUp()
        {
            Assert.True(running.RunUntil(() => (long)SessionId > 0, 150));
            string session = running.Servers.Requests.First(r => r.StartsWith("/session"));
            Assert.Contains("appkey=YOUR_WOMBAT_API_KEY", session);
            foreach (string field in new[] { "user=", "platform=", "&version=", "appversion=", "wombatversion=2.5" })
                Assert.Contains(field, session);
        }

        [Fact]
        public void AGameScreenShowsTheBannerWhereItAsksAndTheMenusHideIt()
        {
            StartKlondike();
            Assert.True(running.RunUntil(() => Banner.ShowingAd == DrawableWombatAd.AdShowState.WombatAdShown, 150));
            // In portrait the banner lies along the bottom. One turn moves it to (72, 0). Two more
            // turns bring it back to this place.
            Assert.Equal(new Rectangle(0, 648, 480, 80), Banner.DisplayRectangle);

            running.Phone.Turn();
            running.Frames(5);
            Assert.Equal(new Rectangle(72, 0, 480, 80), Banner.DisplayRectangle);
            Assert.True(Banner.Visible);
            running.Phone.Turn();
            running.Phone.Turn();
            running.Frames(5);
            Assert.Equal(new Rectangle(0, 648, 480, 80), Banner.DisplayRectangle);

            FieldInfo animState = typeof(DrawableWombatAd).GetField("animState", Private);
            string State() => animState.GetValue(Banner).ToString();
            Assert.True(running.RunUntil(() => State().StartsWith("Showing"), 60));
            // With no next ad waiting, and the clock moved near the end of a page, the banner has
            // to fade to its other page rather than load a new ad.
            string other = State() == "ShowingPage1" ? "Page2" : "Page1";
            typeof(DrawableWombatAd).GetField("nextData", Private).SetValue(Banner, null);
            typeof(DrawableWombatAd).GetField("animTime", Private).SetValue(Banner, TimeSpan.FromSeconds(4.4));
            Assert.True(running.RunUntil(() => State() == "FadingTo" + other, 10));
            Assert.True(running.RunUntil(() => State() == "Showing" + other, 30));

            FieldInfo lastRefresh = typeof(DrawableWombatAd).GetField("lastRefreshTime", Private);
            int requests = running.Servers.Requests.Count(r => r.StartsWith("/adrequest"));
            // A last refresh 31 seconds back makes a refresh due, and that shows up as a new
            // /adrequest on the servers.
            lastRefresh.SetValue(Banner, DateTime.Now - TimeSpan.FromSeconds(31));
            Assert.True(running.RunUntil(() => running.Servers.Requests.Count(r => r.StartsWith("/adrequest")) > requests, 60));

            running.Open("mainMenu");
            Assert.False(GamePage.Current.AdVisible);
            Assert.False(Banner.Visible);
        }

        [Fact]
        public void ATapThatStartsAndEndsOnTheBannerOpensItsClickAddressAndADragOffItDoesNot()
        {
            StartKlondike();
            Assert.True(running.RunUntil(() => Banner.ShowingAd == DrawableWombatAd.AdShowState.WombatAdShown, 150));
            var time = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(33));
            MouseState Mouse(int x, int y, bool down) => new MouseState(x, y, 0, down ? ButtonState.Pressed : ButtonState.Released,
                ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);

            string printed = RunningApp.Printed(() =>
            {
                // (240, 690) lies inside the banner, which covers 0..480 by 648..728. A press and
                // a release there count as a tap.
                Banner.Update(time, Mouse(240, 690, true));
                Banner.Update(time, Mouse(240, 690, false));
            });
            Assert.Contains("web browser " + running.Servers.BaseUrl + "/click/", printed);

            // Pressing on the banner and releasing off it (y 500) opens nothing. Pressing off it
            // and releasing on it opens nothing either.
            printed = RunningApp.Printed(() =>
            {
                Banner.Update(time, Mouse(240, 690, true));
                Banner.Update(time, Mouse(240, 500, true));
                Banner.Update(time, Mouse(240, 500, false));
                Banner.Update(time, Mouse(240, 500, true));
                Banner.Update(time, Mouse(240, 690, true));
                Banner.Update(time, Mouse(240, 690, false));
            });
            Assert.DoesNotContain("web browser", printed);
        }

        [Fact]
        public void TheAdServersAnswerLinesDecideTheAd()
        {
            Assert.True(running.RunUntil(() => (long)SessionId > 0, 150));

            AdData banner = Request(CustomType.Regular480x80);
            Assert.Equal(AdType.StandardWPBanner, banner.Type);
            Assert.Equal(480, banner.Image.Width);
            Assert.Equal(160, banner.Image.Height);
            Assert.StartsWith(running.Servers.BaseUrl + "/click/", banner.ClickUrl);

            AdData sidebar = Request(CustomType.SideBar300x600);
            Assert.Equal(AdType.FallbackToStandardWPBanner, sidebar.Type);
            Assert.Equal(running.Servers.BaseUrl + "/banner/300x600.png", sidebar.ImageUrl);

            // The servers are shared by every test in the "app" collection, so each changed
            // setting is restored in finally.
            running.Servers.HideAds = true;
            try
            {
                Assert.Equal(AdType.AdsHidden, Request(CustomType.SideBar300x600).Type);
            }
            finally
            {
                running.Servers.HideAds = false;
            }

            object session = SessionId;
            // The servers do not know session 77. They refuse it, and the client falls back,
            // keeping the servers' error text.
            SessionId = 77L;
            try
            {
                AdData refused = Request(CustomType.SideBar300x600);
                Assert.Equal(AdType.Fallback, refused.Type);
                Assert.Equal("unknown session 77", refused.ErrorMessage);
            }
            finally
            {
                SessionId = session;
            }
        }

        [Fact]
        public void TheNetworksOfTheFallbackListAreTriedInOrderUntilOneShowsAnAd()
        {
            StartKlondike();
            var servers = running.Servers;
            servers.Fallback = new[] { "pubcenter", "ia", "soma" }.ToList();
            // An empty Inneractive key and an empty pubCenter unit id make those two networks
            // fail, so the list reaches soma. Clearing cachedAdData forces a real request instead
            // of reusing a cached ad.
            servers.InneractiveAppKey = "";
            string unit = WombatLib.pubCenterAdUnitId;
            WombatLib.pubCenterAdUnitId = "";
            typeof(WombatLib).GetField("cachedAdData", Private).SetValue(null, null);
            try
            {
                int beacons = servers.SomaBeacons;
                string printed = RunningApp.Printed(() =>
                {
                    WombatLib.RequestAd(Banner.ShowNextAd, CustomType.Regular480x80);
                    Assert.True(running.RunUntil(() => servers.SomaBeacons > beacons, 300));
                });
                int pubcenter = printed.IndexOf("pubcenter: no ad unit id");
                int inneractive = printed.IndexOf("inneractive: no app key");
                // The order of the printed failures shows the list was tried in its given order.
                Assert.True(pubcenter >= 0 && inneractive > pubcenter);
                Assert.Equal(DrawableWombatAd.AdShowState.SmaatoAdShown, Banner.ShowingAd);
                Assert.Contains(servers.Requests, r => r.StartsWith("/soma?pub=1&adspace=1"));
                Assert.Contains("/soma/image.png", servers.Requests);
            }
            finally
            {
                servers.Fallback.Clear();
                servers.InneractiveAppKey = "test_app_key";
                WombatLib.pubCenterAdUnitId = unit;
                typeof(WombatLib).GetField("cachedAdData", Private).SetValue(null, null);
            }
            // A Wombat ad is brought back so the tests after this one start from the usual banner.
            WombatLib.RequestAd(Banner.ShowNextAd, CustomType.Regular480x80);
            Assert.True(running.RunUntil(() => Banner.ShowingAd == DrawableWombatAd.AdShowState.WombatAdShown, 150));
        }

        [Fact]
        public void WhenTheSessionFailsTheQueuedRequestsFail()
        {
            Assert.True(running.RunUntil(() => (long)SessionId > 0, 150));
            MethodInfo startSession = typeof(WombatLib).GetMethod("SendSessionStart", Private);
            object session = SessionId;
            running.Servers.RefuseSessions = true;
            try
            {
                // With no session, RequestAd only queues the request, so the answer is still null
                // until the session start fails.
                SessionId = 0L;
                AdData answer = null;
                WombatLib.RequestAd(data => answer = data, CustomType.SideBar300x600);
                Assert.Null(answer);
                startSession.Invoke(null, null);
                Assert.True(running.RunUntil(() => answer != null, 150));
                Assert.Equal("Cannot connect to elberex", answer.ErrorMessage);
                Assert.Equal(-1L, SessionId);
            }
            finally
            {
                running.Servers.RefuseSessions = false;
            }
            // The session is started again so that later tests have one.
            startSession.Invoke(null, null);
            Assert.True(running.RunUntil(() => (long)SessionId > 0, 150));
        }
    }
}
