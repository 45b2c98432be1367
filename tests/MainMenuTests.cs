/*
 * Drives the main menu of the one shared RunningApp through the sound and review buttons, the
 * review prompt that follows TriPeaks visits, and the Back key. Settings live in static
 * AppSettingsManager state shared by every test in the "app" collection, so each test first sets
 * the flags it depends on. VisitTriPeaks enters TriPeaks, optionally starts a game, then presses
 * Back until the menu takes input again. Console output captured by RunningApp.Printed is how the
 * opening of the review page is detected.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Microsoft.Xna.Framework.Audio;
using Salad;
using SolitaireCollection;
using Xunit;

namespace Tests
{
    /// <summary>The main menu's sound and review buttons, the review prompt, and Back.</summary>
    [Collection("app")]
    public class MainMenuTests
    {
        /// <summary>
        /// The single RunningApp that xUnit gives every test in the "app" collection; screens and
        /// settings carry over from earlier tests.
        /// </summary>
        readonly RunningApp running;

        public MainMenuTests(RunningApp running)
        {
            this.running = running;
        }

        MainMenu Menu { get { return running.Screen<MainMenu>("mainMenu"); } }

        [Fact]
        public void TheSoundButtonTurnsEffectsOffAndOnAndTheChoiceIsKept()
        {
            running.Open("mainMenu");
            // The button toggles rather than sets, so effects are forced on first; an earlier test
            // may have left them off.
            AppSettingsManager.SaladSettings.SFXEnabled = true;
            SoundEffectInstance click = AssetHelper.GetSoundEffectInstance("sounds/button");
            // The click instance is stopped so the Stopped assertion below shows that turning
            // sound off played no click.
            click.Stop();

            running.TapButton(Menu, MainMenu.SOUND_BUTTON);
            Assert.False(AppSettingsManager.SaladSettings.SFXEnabled);
            Assert.Equal(SoundState.Stopped, click.State);
            // Effects other than the button click must stay silent too; the cardselect instance is
            // read right after it is asked to play.
            running.Game.SoundsEngine.PlaySoundEffect("sounds/cardselect");
            Assert.Equal(SoundState.Stopped, AssetHelper.GetSoundEffectInstance("sounds/cardselect").State);

            // Deactivating and then reloading settings shows that the off choice was written out
            // and read back, not only held in memory.
            running.Game.OnDeactivated(this, EventArgs.Empty);
            AppSettingsManager.LoadSettings();
            Assert.False(AppSettingsManager.SaladSettings.SFXEnabled);

            // TapButton runs two frames after the lift; here only one frame passes before the
            // click's state is read.
            running.Phone.Touch(Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed, Menu.DrawMode.Buttons[MainMenu.SOUND_BUTTON].Center);
            running.Frames(1);
            running.Phone.Touch(Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Released, Menu.DrawMode.Buttons[MainMenu.SOUND_BUTTON].Center);
            running.Frames(1);
            Assert.True(AppSettingsManager.SaladSettings.SFXEnabled);
            Assert.Equal(SoundState.Playing, click.State);
        }

        [Fact]
        public void TheReviewButtonOpensTheReviewPageOnceWhileItShowsAndEndsThePrompt()
        {
            running.Open("mainMenu");
            // Cleared first because settings are shared between tests and the tap must visibly set
            // it.
            AppSettingsManager.AppSettings.ReviewedGameAlready = false;

            // The review page opening shows up as console text containing "review", captured while
            // the tap runs.
            string printed = RunningApp.Printed(() => running.TapButton(Menu, MainMenu.REVIEW_BUTTON));
            Assert.Contains("review", printed);
            Assert.True(AppSettingsManager.AppSettings.ReviewedGameAlready);
            // Two frames after the tap, the prompt flag is off again.
            running.Frames(2);
            Assert.False(Menu.ShowingRateTask);

            // With the flag forced on, as if the review task were still showing, a second tap must
            // print nothing.
            Menu.ShowingRateTask = true;
            Assert.DoesNotContain("review", RunningApp.Printed(() => running.TapButton(Menu, MainMenu.REVIEW_BUTTON)));
            // Activation clears the flag, so the same tap opens the review page again.
            running.Game.OnActivated(this, EventArgs.Empty);
            Assert.Contains("review", RunningApp.Printed(() => running.TapButton(Menu, MainMenu.REVIEW_BUTTON)));
        }

        /// <summary>Goes into TriPeaks (starting a game there if asked) and comes back with Back.</summary>
        void VisitTriPeaks(bool startAGame = false)
        {
            SaladGameComponent tripeaks = running.Game["triPeaksModel"];
            running.Game.StartTransition("triPeaksModel");
            // Fails the test if TriPeaks is not taking input with its transition finished within
            // 600 frames.
            Assert.True(running.RunUntil(() => tripeaks.Enabled && !running.Game.IsTransitioning));
            running.Frames(2);
            if (startAGame)
            {
                // Entering may already show the new-game dialog; if not, application bar index 2,
                // the New Game item, opens it.
                if (!(tripeaks.ActiveChild is TripeaksNewGame))
                    running.AppBar(2);
                running.TapButton(tripeaks.ActiveChild, ((TripeaksNewGame)tripeaks.ActiveChild).START_BUTTON);
                running.Frames(10);
            }
            // One Back may close only a dialog, so Back is repeated, waiting out each transition,
            // until the menu is enabled.
            while (!Menu.Enabled)
            {
                running.Back();
                running.RunUntil(() => !running.Game.IsTransitioning);
            }
        }

        [Fact]
        public void EveryFifthGamePlayedTheMenuAsksForAReviewUntilThePlayerHasReviewed()
        {
            AppSettings settings = AppSettingsManager.AppSettings;
            settings.ReviewedGameAlready = false;
            running.Open("mainMenu");
            // Brings GamesPlayed % 5 to 4. For example, with GamesPlayed at 7, 7 % 5 = 2, so 4 - 2
            // = 2 is added, giving 9; the next game started makes the count a multiple of five.
            settings.TriPeaksGamesPlayed += 4 - settings.GamesPlayed % 5;
            VisitTriPeaks();
            // A visit without starting a game leaves the count unchanged, so no prompt appears.
            Assert.Null(Menu.ActiveChild);

            VisitTriPeaks(startAGame: true);
            Assert.Equal(0, settings.GamesPlayed % 5);
            var prompt = Assert.IsType<ReviewDialog>(Menu.ActiveChild);
            running.TapButton(prompt, ReviewDialog.CLOSE_BUTTON);
            Assert.Null(Menu.ActiveChild);
            // Closing only dismisses the prompt; it does not count as having reviewed.
            Assert.False(settings.ReviewedGameAlready);

            // The count is unchanged and still a multiple of five, so the prompt shows on every
            // return until the player reviews.
            VisitTriPeaks();
            Assert.IsType<ReviewDialog>(Menu.ActiveChild);
            running.Back();
            Assert.Null(Menu.ActiveChild);

            VisitTriPeaks();
            prompt = Assert.IsType<ReviewDialog>(Menu.ActiveChild);
            // Yes opens the review page and records the review, after which later visits show no
            // prompt.
            Assert.Contains("review", RunningApp.Printed(() => running.TapButton(prompt, ReviewDialog.YES_BUTTON)));
            Assert.True(settings.ReviewedGameAlready);
            Assert.Null(Menu.ActiveChild);
            VisitTriPeaks();
            Assert.Null(Menu.ActiveChild);
        }

        [Fact]
        public void BackOnTheMenuClosesTheAppUnlessADialogIsOpen()
        {
            running.Open("mainMenu");
            // OnBackKeyPress is non-public, so it is called through reflection, as the phone would
            // call it; Cancel left false lets the app close.
            MethodInfo backKey = typeof(GamePage).GetMethod("OnBackKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
            var args = new CancelEventArgs();
            backKey.Invoke(GamePage.Current, new object[] { args });
            Assert.False(args.Cancel);

            AppSettingsManager.AppSettings.ReviewedGameAlready = false;
            // With the review dialog faded in, Back is cancelled so the app stays open, and within
            // two frames the dialog is closed instead.
            Menu.reviewDialog.ChildFadeIn();
            args = new CancelEventArgs();
            backKey.Invoke(GamePage.Current, new object[] { args });
            Assert.True(args.Cancel);
            running.Frames(2);
            Assert.Null(Menu.ActiveChild);
        }
    }
}
