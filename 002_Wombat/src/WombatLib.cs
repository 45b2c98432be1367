using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Advertising.Mobile.Xna;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Wombat.SOMAWP7;

namespace Wombat
{
	/// <summary>
	/// Ad capability, such as "can display wombat ads", or "can pull pubcenter ads"
	/// </summary>
	class Capability
	{
		internal string Code;
		
		static Dictionary<string, Capability> CapabilityMap = new Dictionary<string, Capability>();
		
		internal static Capability Wombat = new Capability("wombat");
		internal static Capability Pubcenter = new Capability("pubcenter");
		internal static Capability AOL = new Capability("aol");
		internal static Capability Inneractive = new Capability("ia");
		internal static Capability Smaato = new Capability("soma");
		
		/// <summary>
		/// Disallow subclasses
		/// </summary>
		/// <param name="code">capability code</param>
		private Capability(string code)
		{
			Code = code;
			// Each static instance registers itself under its code. If two instances used the same
			// code, the later one would replace the earlier in parsing.
			CapabilityMap[code] = this;
		}
		
		public override string ToString ()
		{
			return Code;
		}
		
		/// <summary>
		/// Parses a list of capabilities from a comma-separated string
		/// </summary>
		/// <returns>The capability string.</returns>
		/// <param name="str">String.</param>
		public static List<Capability> ParseCapabilityString (string str)
		{
			List<Capability> list = new List<Capability>();
			// Split keeps empty entries and does not trim spaces. Codes that are unknown, empty or
			// padded with spaces are dropped, and duplicates are kept.
			string[] strParts = str.Split(',');
			foreach (string capString in strParts)
			{
				if (CapabilityMap.ContainsKey(capString))
				{
					list.Add(CapabilityMap[capString]);
				}
			}
			return list;
		}
	}
	
	class AdData
	{
		internal string ClickUrl;
		
		internal string ImageUrl;
		internal Texture2D Image;
		
		internal AdType Type;
		internal string ErrorMessage;
		
		internal Action<AdData> Requestor;
		
		internal HttpWebRequest WebRequest;
		
		internal List<Capability> Fallback;
		
		internal AdData(string error)
		{
			ErrorMessage = error;
			Type = AdType.Fallback;
		}
		
		internal AdData(Action<AdData> requestor, HttpWebRequest webRequest)
		{
			Requestor = requestor;
			WebRequest = webRequest;
			
			Type = AdType.Unknown;
		}
		
		internal void Finish()
		{
			Requestor(this);
		}
		
		internal void FinishAndFallback()
		{
			FinishAndFallback("Could not retrieve ad");
		}
		
		internal void FinishAndFallback(string error)
		{
			ErrorMessage = error;
			Type = AdType.Fallback;
			Requestor(this);
		}
	}
	
	/// <summary>
	/// Ad to display in the corner of a game
	/// </summary>
	public sealed class DrawableWombatAd
	{
		/// <summary>
		/// Ad image type
		/// </summary>
		public enum AdShowState
		{
			NoAdShown = 0,
			WombatAdShown = 1,
			PubCenterAdShown = 2,
			InneractiveAdShown = 3,
			SmaatoAdShown = 4,
		}
		
		/// <summary>
		/// State of the ad tapping interaction, used to ignore user
		/// dragging across ad
		/// </summary>
		enum TapState
		{
			NotTapping,
			StartedTapOutside,
			TappingAndInsideAd,
			TappingAndOutsideAd,
		}
		
		/// <summary>
		/// State of animation for cycling between the two ad pages.
		/// Lots of options for making the state transition of an ad
		/// during animation.
		/// </summary>
		enum AnimationState
		{
			FadingToPage1,
			ShowingPage1,
			FadingToPage2,
			ShowingPage2,
			FadingToNewAdFromPage1,
			FadingToNewAdFromPage2,
		}
		
		/// <summary>
		/// Amount of time between automatic ad refreshes
		/// </summary>
		static readonly TimeSpan AUTO_REFRESH_TIME = TimeSpan.FromSeconds(30);
		
		/// <summary>
		/// Minimum amount of time to refresh ads - kind of a failsafe in case there are
		/// multiple calls to Refresh in the same frame, for example.
		/// </summary>
		static readonly TimeSpan MIN_REFRESH_TIME = TimeSpan.FromSeconds(10);
		
		/// <summary>
		/// Amount of time to fade between two ad pages
		/// </summary>
		static readonly TimeSpan FADE_TIME = TimeSpan.FromMilliseconds(500);
		
		/// <summary>
		/// Amount of time to show each ad page for
		/// </summary>
		static readonly TimeSpan SHOW_TIME = TimeSpan.FromMilliseconds(4500);
		
		/// <summary>
		/// Custom ad that this drawable ad is positioned to agree with.
		/// If this corresponds to the ad type for the built-in ad,
		/// this will probably end up being ignored and we'll just show
		/// the built-in ad. But if it's a custom ad, then this matters.
		/// We only bother with supporting standard ad unit sizes and animation
		/// for custom ads.
		/// </summary>
		CustomType customType;
		
		/// <summary>
		/// Lock for synchronizing between UI thread and thread pulling ads
		/// </summary>
		object dataLock;
		
		/// <summary>
		/// Ad data to show
		/// </summary>
		AdData data;
		
		/// <summary>
		/// Next ad data to fade to, if not null.
		/// </summary>
		AdData nextData;
		
		/// <summary>
		/// Rectangle on the screen to display the ad in
		/// </summary>
		Rectangle rect;
		
		bool _visible;
		
		/// <summary>
		/// Whether the ad is visible or not. We don't actually
		/// draw the ad when it's off, but this gives us visibility
		/// control about whether the ad shows up.
		/// </summary>
		/// <value>
		/// <c>true</c> if visible; otherwise, <c>false</c>.
		/// </value>
		public bool Visible
		{
			get
			{
				return _visible;
			}
			set
			{
				_visible = value;
				if (showingPubcenter && pubcenterAd != null)
				{
					pubcenterAd.Visible = value;	
				}
				if (showingInneractive && inneractiveAd != null)
				{
					updateInneractive();
				}
				if (showingSoma && somaAd != null)
				{
					updateSoma();
				}
			}
		}
		
		/// <summary>
		/// State of tapping for this ad (to ignore user grags
		/// across ad)
		/// </summary>
		TapState tapState;
		
		/// <summary>
		/// Whether or not we should automatically refresh the ad every 30 seconds
		/// for Wombat ads.
		/// </summary>
		bool autoRefresh;
		
		/// <summary>
		/// Which page of the fading ad is currently showing,
		/// or which page is the ad currently fading to.
		/// </summary>
		AnimationState animState;
		
		/// <summary>
		/// Time currently in animation state
		/// </summary>
		TimeSpan animTime;
		
		/// <summary>
		/// Last time the built-in ad refreshed
		/// </summary>
		DateTime lastRefreshTime = DateTime.MinValue;
		
		/// <summary>
		/// Display rectangle on the screen to display ad in
		/// </summary>
		/// <value>The display rect angle.</value>
		public Rectangle DisplayRectangle
		{
			get
			{
				return rect;
			}
			set
			{
				rect = value;
				if (pubcenterAd != null)
				{
					pubcenterAd.DisplayRectangle = value;
				}
				updateInneractive();
				updateSoma();
			}
		}
		
		/// <summary>
		/// Reports which ad is currently being displayed
		/// </summary>
		/// <value>The showing ad.</value>
		public AdShowState ShowingAd
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Source rectangle of the first page in the ad image
		/// </summary>
		Rectangle PAGE_1_RECT
		{
			get
			{
				return new Rectangle(0, 0, DisplayRectangle.Width, DisplayRectangle.Height);
			}
		}
		
		/// <summary>
		/// Source rectangle of the second page in the ad image
		/// </summary>
		Rectangle PAGE_2_RECT
		{
			get
			{
				// The second page sits directly below the first in the same texture. The image is
				// therefore expected to be rect.Width wide and 2 * rect.Height tall.
				return new Rectangle(0, DisplayRectangle.Height, DisplayRectangle.Width, DisplayRectangle.Height);
			}
		}
		
		/// <summary>
		/// Pubcenter ad that if present should be displayed instead
		/// </summary>
		DrawableAd pubcenterAd = null;
		
		/// <summary>
		/// Current PubCenter ad state (in case it's loading
		/// </summary>
		bool showingPubcenter = false;
		
		/// <summary>
		/// Inneractive ad that if present should be displayed instead.
		/// </summary>
		Inneractive.Nokia.Ad.InneractiveAd inneractiveAd = null;
		
		/// <summary>
		/// Indicates whether the inneractive ad should be displayed
		/// </summary>
		bool showingInneractive = false;
		
		/// <summary>
		/// Smaato ad that if present hsould be displayed instead.
		/// </summary>
		SomaAdViewer somaAd = null;
		
		/// <summary>
		/// Indicates whether the Smaato ad should be displayed.
		/// </summary>
		bool showingSoma = false;
		
		internal DrawableWombatAd(CustomType type, Vector2 position)
		{
			
			if (type == CustomType.TopLeftCorner200x200 ||
				type == CustomType.TopRightCorner200x200 ||
				type == CustomType.BottomLeftCorner200x200 ||
				type == CustomType.BottomRightCorner200x200 ||
				type == CustomType.AnimatedCorner200x200)
				
			{
				// Corner ads always use a 200x200 rect at the origin, and the position argument is
				// not used. For any other type, rect stays empty.
				rect = new Rectangle(0, 0, 200, 200);
			}
			this.customType = type;
			this.autoRefresh = true;
			this.tapState = TapState.NotTapping;
			this.dataLock = new object();
		}
		
		internal DrawableWombatAd(Rectangle rect, bool autoRefresh)
		{
			// Default custom type of standard
			this.customType = CustomType.Regular480x80;
			this.rect = rect;
			this.autoRefresh = autoRefresh;
			this.tapState = TapState.NotTapping;
			this.dataLock = new object();
		}
		
		internal void ShowNextAd(AdData newData)
		{
			// First we decide what to show
			Capability showType = Capability.Wombat;
			lock (dataLock)
			{
				if (newData == null)
				{
					return;
				}
				
				if (newData.Fallback != null && newData.Fallback.Count > 0)
				{
					// The head of the fallback list picks the network to try. It is removed here
					// so that the next error handler, which calls ShowNextAd(data) again, moves on
					// to the next entry. With an empty or null list, showType stays Wombat.
					showType = newData.Fallback[0];
					
					// Setup for next fallback
					newData.Fallback.RemoveAt(0);
				}
			}
			
			// Now turn off the "other" ad first. If we're fallingback, then we need to keep
			// whatever ad is up.
			if (showType != Capability.Pubcenter)
			{
				hidePubcenter();
			}
			if (showType != Capability.Inneractive)
			{
				hideInneractive();	
			}
			if (showType != Capability.Smaato)
			{
				hideSoma();
			}
			
			// Now show the ad we're supposed to be showing
			if (showType == Capability.Pubcenter)
			{
				lock (dataLock)
				{
					// AOL falls back to pubcenter by putting us into the fallback queue, and the Pubcenter
					// fallback is then taken out and acted on.
					data = newData;
				}
				showPubcenter();
			}
			else if (showType == Capability.Inneractive)
			{
				lock(dataLock)
				{
					data = newData;
				}
				showInneractive();
			}
			else if (showType == Capability.Smaato)
			{
				lock (dataLock)
				{
					data = newData;
				}
				showSoma();
			}
			else
			{
				showWombat(newData);
			}
		}
		
		/// <summary>
		/// Enables a pubcenter ad to be shown
		/// </summary>
		void showPubcenter()
		{
			// Pubcenter is used only for the standard 480x80 banner. For corner types this returns
			// without showing anything, and no further fallback is triggered.
			if (customType != CustomType.Regular480x80)
			{
				return;
			}
			
			if (pubcenterAd != null)
			{
				showingPubcenter = true;
				pubcenterAd.Visible = Visible;
				pubcenterAd.Refresh();
			}
			else
			{
				// The control is made once and reused afterwards. Later fallbacks only call
				// Refresh on it.
				pubcenterAd = AdComponent.Current.CreateAd(WombatLib.pubCenterAdUnitId, rect, false);
				pubcenterAd.ErrorOccurred += new EventHandler<Microsoft.Advertising.AdErrorEventArgs>(pubcenterAd_ErrorOccurred);
				showingPubcenter = true;
				pubcenterAd.Visible = Visible;
			}
		}
		
		void pubcenterAd_ErrorOccurred(object sender, Microsoft.Advertising.AdErrorEventArgs e)
		{
			// Retries with the same AdData, whose fallback list has already been shortened. Each
			// error therefore advances one step along the list.
			ShowNextAd(data);
		}
		
		/// <summary>
		/// Hides the pubcenter ad
		/// </summary>
		void hidePubcenter()
		{
			if (pubcenterAd != null)
			{
				showingPubcenter = false;
				pubcenterAd.Visible = false;
			}
		}
		
		void showWombat(AdData newData)
		{
			AdData fallbackData = null;
			lock (dataLock)
			{
				// What happens when ads are retrieved depends on the type.
				// If it's a wombat banner then we can go ahead and display it.
				// If it's a fallback then it needs more data before we can
				// do anything.
				if (newData.Type == AdType.StandardWPBanner)
				{
					// The first banner is shown at once, starting on page 1. Later banners are
					// queued in nextData and are picked up by Update when the current page's
					// SHOW_TIME ends.
					if (data == null)
					{
						// There was no ad before, so this can be simply shown
						data = newData;
						animState = AnimationState.ShowingPage1;
						animTime = TimeSpan.Zero;
					}
					else
					{
						// Setup animation to cycle to the new banner
						nextData = newData;
					}
				}
				else if (newData.Type == AdType.FallbackToStandardWPBanner)
				{
					fallbackData = newData;
				}
			}
			if (fallbackData != null)
			{
				// A fallback banner needs more data before it can be shown. The fill call is made
				// outside the lock and comes back into showWombat.
				WombatLib.FillFallbackAdData(fallbackData, showWombat);
			}
		}
		
		void showSoma()
		{
			// Need to create the Control on the UI thread
			if (!showingSoma)
			{
				showingSoma = true;
				WombatLib.ApplicationPage.Dispatcher.BeginInvoke(delegate () {
					try
					{
						// Build the right margins for the ad when it gets placed
						// on the page
						Grid control = WombatLib.ApplicationPage.Content as Grid;
						
						// Set up the ad
						somaAd = new SomaAdViewer();
						somaAd.AdError += somaAd_AdError;
						// int.Parse throws on a non-numeric id. The catch below then moves on to the
						// next fallback, as an ad error does.
						somaAd.Adspace = int.Parse(WombatLib.SomaAdSpaceId);
						somaAd.Pub = int.Parse(WombatLib.SomaPublisherId);
						
						// Now show it
						updateGridControlVisibility(somaAd);
						control.Children.Add(somaAd);
						
						// This goes last when it must be called on the UI thread
						somaAd.StartAds();
					}
					catch (Exception)
					{
						ShowNextAd(data);
					}
				});
			}
		}
		
		void somaAd_AdError(object sender, string ErrorCode, string ErrorDescription)
		{
			ShowNextAd(data);
		}
		
		void hideSoma()
		{
			if (showingSoma)
			{
				showingSoma = false;
				try
				{	
					// The field is cleared before the queued removal runs. A later showSoma can
					// then create a new viewer without being affected by the removal of the old
					// one.
					SomaAdViewer adToRemove = somaAd;
					somaAd = null;
					if (adToRemove != null)
					{
						// Detaching first means a late error from the removed viewer cannot push
						// the fallback chain forward.
						adToRemove.AdError -= somaAd_AdError;
						WombatLib.ApplicationPage.Dispatcher.BeginInvoke(delegate () {
							try
							{
								adToRemove.StopAds();
								Grid control = WombatLib.ApplicationPage.Content as Grid;
								control.Children.Remove(adToRemove);
								adToRemove.Dispose();
							}
							catch (Exception)
							{
								
							}
						});
					}
				}
				catch (Exception)
				{
					
				}
			}
		}
		
		void updateSoma()
		{
			if (showingSoma)
			{
				WombatLib.ApplicationPage.Dispatcher.BeginInvoke(delegate() {
					try
					{
						updateGridControlVisibility(somaAd);
					}
					catch
					{
						
					}
				});
			}
		}
		
		/// <summary>
		/// Enables an inneractive ad to be shown
		/// </summary>
		void showInneractive()
		{
			// Need to create the Control on the UI thread
			if (!showingInneractive)
			{
				showingInneractive = true;
				WombatLib.ApplicationPage.Dispatcher.BeginInvoke(delegate () {
					try
					{
						// Build the right margins for the ad when it gets placed
						// on the page
						Grid control = WombatLib.ApplicationPage.Content as Grid;
						
						var iaOptionalParams = new Dictionary<Inneractive.Ad.InneractiveAd.IaOptionalParams, string>();
						// Alignment
						iaOptionalParams.Add(Inneractive.Ad.InneractiveAd.IaOptionalParams.Key_Align, Inneractive.Ad.InneractiveAd.IaAdAlignment.Top.ToString());
						// Width
						iaOptionalParams.Add(Inneractive.Ad.InneractiveAd.IaOptionalParams.Key_Width, "480");
						// Height
						iaOptionalParams.Add(Inneractive.Ad.InneractiveAd.IaOptionalParams.Key_Height, "80");
						
						// Set up the ad
						inneractiveAd = new Inneractive.Nokia.Ad.InneractiveAd(WombatLib.InneractiveAppKey, Inneractive.Ad.InneractiveAd.IaAdType.IA_SMART_BANNER, 30, iaOptionalParams);
						
						// Has to happen before "FetchAdAndWait"
						inneractiveAd.AdFailed += inneractiveAd_AdFailed;
						inneractiveAd.DefaultAdReceived += inneractiveAd_DefaultAdReceived;
						
						// Now show it
						updateGridControlVisibility(inneractiveAd);
						control.Children.Add(inneractiveAd);
					}
					catch (Exception)
					{
						ShowNextAd(data);
					}
				});
			}
		}
		
		void inneractiveAd_DefaultAdReceived(object sender)
		{
			ShowNextAd(data);
		}
		
		void inneractiveAd_AdFailed(object sender)
		{
			ShowNextAd(data);
		}
		
		/// <summary>
		/// Hides any inneractive ad that is currently showing
		/// </summary>
		void hideInneractive()
		{
			if (showingInneractive)
			{
				showingInneractive = false;
				Inneractive.Nokia.Ad.InneractiveAd adToRemove = inneractiveAd;
				inneractiveAd = null;
				
				if (adToRemove != null)
				{
					adToRemove.AdFailed -= inneractiveAd_AdFailed;
					adToRemove.DefaultAdReceived -= inneractiveAd_DefaultAdReceived;
					
					WombatLib.ApplicationPage.Dispatcher.BeginInvoke(delegate () {
						try
						{
							Grid control = WombatLib.ApplicationPage.Content as Grid;
							
							// Now remove it
							control.Children.Remove(adToRemove);
						}
						catch
						{
							
						}
					});
				}
			}
		}
		
		/// <summary>
		/// Updates the inneractive ad after any change to ad state or MediaElement Margin
		/// </summary>
		void updateInneractive()
		{
			if (showingInneractive)
			{
				WombatLib.ApplicationPage.Dispatcher.BeginInvoke(delegate() {
					try
					{
						updateGridControlVisibility(inneractiveAd);
					}
					catch {}
				});
			}
		}
		
		/// <summary>
		/// Sets the display rectangle for the ad based on the current viewport size.
		/// May only be called on the GUI thread.
		/// </summary>
		void updateGridControlVisibility(FrameworkElement control)
		{
			if (control != null)
			{
				int width = SharedGraphicsDeviceManager.Current.GraphicsDevice.Viewport.Width;
				int height = SharedGraphicsDeviceManager.Current.GraphicsDevice.Viewport.Height;
				
				// Converts the top-left ad rectangle into a margin for a control that the grid
				// centres by default. The centred control's left edge is at (width - rect.Width) /
				// 2, and the margin needed is double the offset from that point. Example: on a
				// 480x800 viewport with a 480x80 rect at (0, 720), the margin is (0 - 0, 1440 -
				// 720) = (0, 720).
				control.SetValue(MediaElement.MarginProperty, new Thickness(2 * rect.Left - (width - rect.Width), 2 * rect.Top - (height - rect.Height), 0, 0));
				// Sets actual size of the ad
				control.Width = rect.Width;
				control.Height = rect.Height;
				// Sets visibility of the ad
				if (Visible)
				{
					control.Visibility = Visibility.Visible;
				}
				else
				{
					control.Visibility = Visibility.Collapsed;
				}
			}
		}
		
		/// <summary>
		/// For regular ads - refreshes the built-in ads.
		/// For corner ads - does nothing, because we don't support refreshing custom ads.
		///
		/// Added as a public method so we control what happens in code.
		/// </summary>
		public void Refresh()
		{
			if (autoRefresh)
			{
				// Manual refresh is allowed only when autoRefresh is false. Corner ads made by the
				// corner constructor always set autoRefresh, so this call throws for them.
				throw new Exception("Cannot call ad refresh on an automatically refreshed ad");
			}
			
			// A throttle: calls made within MIN_REFRESH_TIME of the last request are ignored
			// silently.
			if (DateTime.Now > lastRefreshTime + MIN_REFRESH_TIME)
			{
				WombatLib.RequestAd(ShowNextAd, customType);
				lastRefreshTime = DateTime.Now;
			}
		}
		
		internal bool pointInAdspace(int x, int y)
		{
			// Regular ads can be anywhere on the screen, but custom
			// ads have a specific shape.
			if (customType == CustomType.Regular480x80)
			{
				return rect.Contains(x, y);
			}
			else if (customType == CustomType.TopLeftCorner200x200 || customType == CustomType.AnimatedCorner200x200)
			{
				// A diagonal test that keeps only the triangle above the line x + y = rect.Width.
				// It uses raw screen x and y, so it matches the shape only while rect sits at the
				// origin, which the 200x200 constructor sets.
				return rect.Contains(x, y) && x < rect.Width - y;
			}
			else if (customType == CustomType.TopRightCorner200x200)
			{
				return rect.Contains(x, y) && x > y;
			}
			else if (customType == CustomType.BottomLeftCorner200x200)
			{
				return rect.Contains(x, y) && x < y;
			}
			else if (customType == CustomType.BottomRightCorner200x200)
			{
				return rect.Contains(x, y) && x > rect.Width - y;
			}
			return false;
		}
		
		internal void Update(GameTime gameTime, Microsoft.Xna.Framework.Input.MouseState mouseState)
		{
			lock (dataLock)
			{
				// Each ad state has it's logic processed separately.
				ShowingAd = AdShowState.NoAdShown;
				// A built-in ad is handled only while no third-party network is shown. Otherwise
				// taps and animation would act on an image that is hidden.
				if (Visible && data != null && !showingPubcenter && !showingInneractive && !showingSoma)
				{
					ShowingAd = AdShowState.WombatAdShown;
					
					// First process mouse state to determine if we've tapped on the ad
					if (tapState == TapState.NotTapping)
					{
						if (mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
						{
							if (pointInAdspace(mouseState.X, mouseState.Y))
							{
								tapState = TapState.TappingAndInsideAd;
							}
							else
							{
								tapState = TapState.StartedTapOutside;
							}
						}
					}
					else if (tapState == TapState.TappingAndInsideAd)
					{
						if (!pointInAdspace(mouseState.X, mouseState.Y))
						{
							// Dragged off the ad, so set state
							tapState = TapState.TappingAndOutsideAd;
						}
					}
					else if (tapState == TapState.TappingAndOutsideAd)
					{
						if (pointInAdspace(mouseState.X, mouseState.Y))
						{
							tapState = TapState.TappingAndInsideAd;
						}
					}
					
					// Release resets the tap state. A click counts only when the press both
					// started inside the ad and ended inside it, so drags that leave the ad and
					// drags that start outside are ignored.
					if (mouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released)
					{
						if (tapState == TapState.TappingAndInsideAd)
						{
							// This is when we've released and it's still in the ad (EA doesn't not
							// count releasing with a mouse button pressed as clicking)
							clickedOnAd();
						}
						tapState = TapState.NotTapping;
					}
					
					// After completed tap logic, then process animation logic
					animTime += gameTime.ElapsedGameTime;
					if (animState == AnimationState.FadingToNewAdFromPage1 ||
						animState == AnimationState.FadingToNewAdFromPage2)
					{
						// The swap to the new ad happens only once the fade has finished. Until
						// then, data and nextData are both drawn.
						if (animTime > FADE_TIME)
						{
							// Finish a new animation
							animTime = TimeSpan.Zero;
							animState = AnimationState.ShowingPage1;
							// The old texture is disposed only when the new ad has a different
							// image, so a shared texture stays alive. The fade state is entered
							// only when nextData is set, so nextData is not null here.
							if (data != null && data.Image != null && nextData.Image != data.Image)
							{
								data.Image.Dispose();
							}
							data = nextData;
							nextData = null;
						}
					}
					else if (animState == AnimationState.ShowingPage1 && animTime > SHOW_TIME)
					{
						animTime = TimeSpan.Zero;
						if (nextData != null)
						{
							// Setup for fading to new ad
							animState = AnimationState.FadingToNewAdFromPage1;
						}
						else
						{
							// Nothing queued up, just show next page
							animState = AnimationState.FadingToPage2;
						}
					}
					else if (animState == AnimationState.FadingToPage2 && animTime > FADE_TIME)
					{
						animTime = TimeSpan.Zero;
						animState = AnimationState.ShowingPage2;
					}
					else if (animState == AnimationState.ShowingPage2 && animTime > SHOW_TIME)
					{
						animTime = TimeSpan.Zero;
						if (nextData != null)
						{
							// Setup for fading to new ad
							animState = AnimationState.FadingToNewAdFromPage2;
						}
						else
						{
							// Nothing queued up, just show next page
							animState = AnimationState.FadingToPage1;
						}
					}
					else if (animState == AnimationState.FadingToPage1 && animTime > FADE_TIME)
					{
						animTime = TimeSpan.Zero;
						animState = AnimationState.ShowingPage1;
					}
				}
			}
			
			// Now tell the ad to refresh
			if (Visible)
			{
				if (customType == CustomType.Regular480x80 || customType == CustomType.AnimatedCorner200x200)
				{
					// We understand animation, so refresh
					if (lastRefreshTime == DateTime.MinValue)
					{
						WombatLib.RequestAd(ShowNextAd, customType);
						lastRefreshTime = DateTime.Now;
					}
					else if (autoRefresh && DateTime.Now > lastRefreshTime + AUTO_REFRESH_TIME)
					{
						WombatLib.RequestAd(ShowNextAd, customType);
						lastRefreshTime = DateTime.Now;
					}
				}
				else
				{
					// Just request ad once
					if (lastRefreshTime == DateTime.MinValue)
					{
						WombatLib.RequestAd(ShowNextAd, customType);
						lastRefreshTime = DateTime.Now;
					}
				}
			}
			
			// If nothing else is showing, then set which ad is showing based on available state
			if (ShowingAd == AdShowState.NoAdShown)
			{
				if (showingPubcenter)
				{
					ShowingAd = AdShowState.PubCenterAdShown;
				}
				else if (showingInneractive)
				{
					ShowingAd = AdShowState.InneractiveAdShown;
				}
				else if (showingSoma)
				{
					ShowingAd = AdShowState.SmaatoAdShown;
				}
			}
		}
		
		void clickedOnAd()
		{
			try
			{
				lock (dataLock)
				{
					WebBrowserTask browserTask = new WebBrowserTask();
					// A null or malformed ClickUrl throws here and is swallowed, so the tap does
					// nothing.
					browserTask.Uri = new Uri(data.ClickUrl);
					browserTask.Show();
				}
			}
			catch
			{
			}
		}
		
		internal void Draw(GameTime gameTime, SpriteBatch batch)
		{
			Texture2D image = null;
			Texture2D nextImage = null;
			bool texturesReady = false;
			
			lock (dataLock)
			{
				// Need to check whether we're drawing the image or not
				texturesReady = data != null;
				if (texturesReady)
				{
					image = data.Image;
					// Both checks lead to the same result. Any null or disposed texture, in the
					// current ad or the queued ad, stops the whole frame from being drawn.
					if (image != null && image.IsDisposed)
					{
						texturesReady = false;
					}
					
					if (image == null || image.IsDisposed)
					{
						texturesReady = false;
					}
				}
				if (texturesReady && nextData != null)
				{
					nextImage = nextData.Image;
					if (nextImage == null || nextImage.IsDisposed)
					{
						texturesReady = false;
					}
				}
			}
			
			if (Visible)
			{
				if (texturesReady && !showingPubcenter && !showingInneractive && !showingSoma)
				{
					Color colorToDraw = Color.White;
					
					// If the ad is down being tapped on, then show a shadow
					// Helps check if ad is active.
					if (tapState == TapState.TappingAndInsideAd)
					{
						colorToDraw = new Color(200, 200, 200, 255);
					}
					
					// Corner ads have special drawing code
					if (customType == CustomType.TopLeftCorner200x200 ||
						customType == CustomType.BottomLeftCorner200x200 ||
						customType == CustomType.TopRightCorner200x200 ||
						customType == CustomType.BottomRightCorner200x200)
					{
						// Corner ads are drawn as the whole image scaled into rect, with no pages
						// and no fade.
						batch.Draw(image, rect, colorToDraw);
					}
					else
					{
						// Now draw based on the animation state
						if (animState == AnimationState.ShowingPage1)
						{
							batch.Draw(image, rect, PAGE_1_RECT, colorToDraw);
						}
						else if (animState == AnimationState.ShowingPage2)
						{
							batch.Draw(image, rect, PAGE_2_RECT, colorToDraw);
						}
						else if (animState == AnimationState.FadingToPage1 || animState == AnimationState.FadingToPage2 ||
						        animState == AnimationState.FadingToNewAdFromPage1 || animState == AnimationState.FadingToNewAdFromPage2)
						{
							// Do some fancy fading
							float percent = MathHelper.Lerp(0f, 1f, (float)(animTime.TotalMilliseconds / FADE_TIME.TotalMilliseconds));
							// Scales every channel, alpha included, so the incoming page is drawn
							// premultiplied. It goes from invisible at the start of the fade to
							// full strength after FADE_TIME. Example: 250 ms into a 500 ms fade
							// gives percent 0.5 and a colour of (0.5, 0.5, 0.5, 0.5) when
							// untapped.
							Color fadeColorToDraw = new Color(colorToDraw.ToVector4() * percent);
							
							// Use seperate if statements here to catch any garbage values of AnimationState
							if (animState == AnimationState.FadingToPage1)
							{
								// Fade from page 2 to page 1
								batch.Draw(image, rect, PAGE_2_RECT, colorToDraw);
								batch.Draw(image, rect, PAGE_1_RECT, fadeColorToDraw);
							}
							else if (animState == AnimationState.FadingToPage2)
							{
								// Fade from page 1 to page 2
								batch.Draw(image, rect, PAGE_1_RECT, colorToDraw);
								batch.Draw(image, rect, PAGE_2_RECT, fadeColorToDraw);
							}
							else if (nextImage != null)
							{
								if (animState == AnimationState.FadingToNewAdFromPage1)
								{
									// Fade from page 1 to page 1 of new ad
									batch.Draw(image, rect, PAGE_1_RECT, colorToDraw);
									batch.Draw(nextImage, rect, PAGE_1_RECT, fadeColorToDraw);
								}
								else if (animState == AnimationState.FadingToNewAdFromPage2)
								{
									// Fade from page 2 to page 1 of new ad
									batch.Draw(image, rect, PAGE_2_RECT, colorToDraw);
									batch.Draw(nextImage, rect, PAGE_1_RECT, fadeColorToDraw);
								}
							}
							else
							{
								// Shouldn't happen but just to be safe, draw page 1
								animState = AnimationState.ShowingPage1;
								animTime = TimeSpan.Zero;
							}
						}
					}
				}
			}
		}
	}
}
